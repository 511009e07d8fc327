namespace Ssh.Proxy{using Checksums.Kinds;using Checksums;internal interface IContentSource{FileChecksum ResolveProxy(ChecksumKind p0);}}
