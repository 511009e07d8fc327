using System;
using System.Linq;
using System.Security.Cryptography;
using Licensing.Files;

namespace Licensing.Validation
{
    /// <summary>
    /// Verifies a licence's signature: ECDSA with SHA-256 over the licence's canonical XML without
    /// its Signature element (LicenseFile.GetSignedData). The public key is the base64 DER
    /// SubjectPublicKeyInfo of an EC key with explicit prime-field curve parameters (SEC 1); the
    /// Signature element holds the base64 DER SEQUENCE of r and s. A key, curve, signature or
    /// algorithm that cannot be read or used here fails the check.
    /// </summary>
    internal static class SignatureCheck
    {
        // 1.2.840.10045.2.1 (id-ecPublicKey) and 1.2.840.10045.1.1 (prime-field)
        private static readonly byte[] EcPublicKeyOid = { 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01 };
        private static readonly byte[] PrimeFieldOid = { 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x01, 0x01 };

        public static bool Verify(LicenseFile license, string publicKey)
        {
            try
            {
                string signature = license.GetSignature();
                if (String.IsNullOrEmpty(signature))
                {
                    return false;
                }

                ECParameters parameters = ReadPublicKey(Convert.FromBase64String(publicKey));
                byte[] rs = ReadSignature(Convert.FromBase64String(signature), parameters.Curve.Prime.Length);
                using (ECDsa ecdsa = ECDsa.Create(parameters))
                {
                    return ecdsa.VerifyData(license.GetSignedData(), rs, HashAlgorithmName.SHA256);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static ECParameters ReadPublicKey(byte[] der)
        {
            DerReader keyInfo = new DerReader(der).Sequence();
            DerReader algorithm = keyInfo.Sequence();
            if (!algorithm.Read(0x06).SequenceEqual(EcPublicKeyOid))
            {
                throw new CryptographicException("Not an EC public key.");
            }

            // ECParameters: version, fieldID, curve (a, b, optional seed), base point, order, cofactor.
            DerReader curveParameters = algorithm.Sequence();
            curveParameters.Read(0x02);
            DerReader field = curveParameters.Sequence();
            if (!field.Read(0x06).SequenceEqual(PrimeFieldOid))
            {
                throw new CryptographicException("Not a prime-field curve.");
            }
            byte[] prime = Unsigned(field.Read(0x02), 0);
            int size = prime.Length;
            DerReader curve = curveParameters.Sequence();
            byte[] a = Unsigned(curve.Read(0x04), size);
            byte[] b = Unsigned(curve.Read(0x04), size);
            ECPoint generator = ReadPoint(curveParameters.Read(0x04), 0, size);
            byte[] order = Unsigned(curveParameters.Read(0x02), 0);
            byte[] cofactor = Unsigned(curveParameters.Read(0x02), 0);

            // The key itself is a BIT STRING: a count of unused bits, then the point.
            ECPoint q = ReadPoint(keyInfo.Read(0x03), 1, size);

            ECParameters parameters = new ECParameters();
            parameters.Curve = new ECCurve
            {
                CurveType = ECCurve.ECCurveType.PrimeShortWeierstrass,
                Prime = prime,
                A = a,
                B = b,
                G = generator,
                Order = order,
                Cofactor = cofactor
            };
            parameters.Q = q;
            return parameters;
        }

        /// <summary>
        /// Turns the DER SEQUENCE of r and s into r || s, each of the curve's field size.
        /// </summary>
        private static byte[] ReadSignature(byte[] der, int size)
        {
            DerReader sequence = new DerReader(der).Sequence();
            byte[] r = Unsigned(sequence.Read(0x02), size);
            byte[] s = Unsigned(sequence.Read(0x02), size);
            return r.Concat(s).ToArray();
        }

        /// <summary>
        /// An uncompressed point (04 || X || Y) starting at offset.
        /// </summary>
        private static ECPoint ReadPoint(byte[] data, int offset, int size)
        {
            if (data.Length != offset + 1 + 2 * size || data[offset] != 0x04)
            {
                throw new CryptographicException("Not an uncompressed point of the curve.");
            }
            ECPoint point = new ECPoint();
            point.X = data.Skip(offset + 1).Take(size).ToArray();
            point.Y = data.Skip(offset + 1 + size).ToArray();
            return point;
        }

        /// <summary>
        /// A big-endian unsigned number without its leading zeros, left-padded with zeros to size
        /// when size is not 0.
        /// </summary>
        private static byte[] Unsigned(byte[] value, int size)
        {
            byte[] digits = value.SkipWhile(x => x == 0).ToArray();
            if (size == 0)
            {
                return digits.Length == 0 ? new byte[1] : digits;
            }
            if (digits.Length > size)
            {
                throw new CryptographicException("Number too long for the curve.");
            }
            return new byte[size - digits.Length].Concat(digits).ToArray();
        }

        /// <summary>
        /// Reads DER elements one after another from a part of a byte array.
        /// </summary>
        private class DerReader
        {
            private readonly byte[] data;
            private readonly int end;
            private int position;

            public DerReader(byte[] data)
                : this(data, 0, data.Length)
            {
            }

            private DerReader(byte[] data, int start, int end)
            {
                this.data = data;
                this.position = start;
                this.end = end;
            }

            /// <summary>
            /// The contents of the next element, which must have the given tag.
            /// </summary>
            public byte[] Read(byte tag)
            {
                int start = Next(tag);
                return data.Skip(start).Take(position - start).ToArray();
            }

            /// <summary>
            /// A reader over the contents of the next element, which must be a SEQUENCE.
            /// </summary>
            public DerReader Sequence()
            {
                int start = Next(0x30);
                return new DerReader(data, start, position);
            }

            /// <summary>
            /// Moves past the next element and returns where its contents start.
            /// </summary>
            private int Next(byte tag)
            {
                if (position + 2 > end || data[position] != tag)
                {
                    throw new CryptographicException("Unexpected DER element.");
                }
                int length = data[position + 1];
                position += 2;
                if (length >= 0x80)
                {
                    int count = length & 0x7F;
                    if (count == 0 || count > 3 || position + count > end)
                    {
                        throw new CryptographicException("Bad DER length.");
                    }
                    length = 0;
                    for (int i = 0; i < count; i++)
                    {
                        length = (length << 8) | data[position++];
                    }
                }
                if (position + length > end)
                {
                    throw new CryptographicException("DER element runs past its end.");
                }
                int start = position;
                position += length;
                return start;
            }
        }
    }
}
