namespace Ssh.Proxy{using Checksums.Kinds;using Pairs;internal interface IContentSource{FileChecksum Lookup(ChecksumKind p0);}}
