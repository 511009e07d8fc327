/*
 * Pairs a checksum kind with its text value and compares two pairs by content through the == and
 * != operators. It also supplies the four supported kinds as a list.
 */
namespace Pairs
{
    public class FileChecksum
    {
        public readonly Checksums.Kinds.ChecksumKind Key;
        public readonly string Value;
        public static bool operator ==(FileChecksum a, FileChecksum b)
        {
            // Casting to object makes the checks below compare references, so they don't call this
            // operator again and recurse.
            System.Object left = a;
            System.Object right = b;
            if (left == right)
            {
                return true;
            }
            if (left == null || right == null)
            {
                return false;
            }
            // String == is ordinal and case-sensitive, so "AB" and "ab" count as different values.
            return a.Key == b.Key && a.Value == b.Value;
        }
        public static bool operator !=(FileChecksum a, FileChecksum b)
        {
            return !(a == b);
        }
        public FileChecksum(Checksums.Kinds.ChecksumKind kind, string value)
        {
            Key = kind;
            Value = value;
        }
        /// <summary>
        /// Each call builds a new list, so a caller may change it without affecting other callers.
        /// </summary>
        public static System.Collections.Generic.List<Checksums.Kinds.ChecksumKind> GetKinds()
        {
            return new System.Collections.Generic.List<Checksums.Kinds.ChecksumKind>
            {
                Checksums.Kinds.ChecksumKind.Md5,
                Checksums.Kinds.ChecksumKind.Sha1,
                Checksums.Kinds.ChecksumKind.Sha256,
                Checksums.Kinds.ChecksumKind.Sha512
            };
        }
    }
}
