namespace Checksums.Kinds
{
    /// <summary>
    /// Kinds of file checksums (values 0 to 3, FileChecksum.GetKinds).
    /// </summary>
    public enum ChecksumKind
    {
        Md5,
        Sha1,
        Sha256,
        Sha512
    }
}
