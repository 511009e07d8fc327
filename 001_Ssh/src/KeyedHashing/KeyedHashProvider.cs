/*
 * Builds a hash factory that converts each supplied key to a byte length derived from KeySize
 * before passing it to the caller's hash constructor.
 */
using System;
using System.Security.Cryptography;

namespace KeyedHashing
{
    public class KeyedHashProvider
    {
        int keySize;
        Func<byte[], HashAlgorithm> hashFactory;

        public int KeySize
        {
            get { return keySize; }
            private set { keySize = value; }
        }

        public Func<byte[], HashAlgorithm> HashFactory
        {
            get { return hashFactory; }
            private set { hashFactory = value; }
        }

        public KeyedHashProvider(int keySize, Func<byte[], HashAlgorithm> hash)
        {
            KeySize = keySize;
            HashFactory = key =>
            {
                Func<byte[], int, byte[]> resizeKey = sx5e6ZnBYpueqLDbw7m.NJACO7n4F7V0LuYU4ji.q4ReVCIOVN;
                int bitsPerByte = 8;
                // KeySize is in bits, and integer division truncates, so 256 gives 32 bytes and 12
                // gives 1.
                int keyBytes = KeySize / bitsPerByte;
                return hash(resizeKey(key, keyBytes));
            };
        }
    }
}
