namespace Pairs
{
    public class FileChecksum
    {
        public readonly Checksums.Kinds.ChecksumKind Key;
        public readonly string Value;
        public static bool operator ==(FileChecksum a, FileChecksum b)
        {
            // Casting to object makes == compare references; comparing a and b directly would
            // recurse into this operator.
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
            // String == is ordinal, so checksums differing only in letter case are unequal.
            return a.Key == b.Key && a.Value == b.Value;
        }
        public static bool operator !=(FileChecksum a, FileChecksum b)
        {
            return !(a == b);
        }
        public FileChecksum(Checksums.Kinds.ChecksumKind a, string b)
        {
            Key = a;
            Value = b;
        }
        public static System.Collections.Generic.List<Checksums.Kinds.ChecksumKind> GetKinds()
        {
            // Built fresh per call, so callers may modify it; holds kinds 0 to 3.
            System.Collections.Generic.List<Checksums.Kinds.ChecksumKind>
kinds = new System.Collections.Generic.List<Checksums.Kinds.ChecksumKind>
            {
                default,
                (Checksums.Kinds.ChecksumKind)1,
                (Checksums.Kinds.ChecksumKind)2,
                (Checksums.Kinds.ChecksumKind)3
            };
            return kinds;
        }
    }
}
