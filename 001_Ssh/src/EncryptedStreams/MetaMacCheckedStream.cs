/*
 * Decrypts a stream through the base class in decrypt mode, then in OnStreamRead checks an 8-byte
 * expected value against the inherited K1QyDomOufB bytes and throws on any mismatch.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace EncryptedStreams
{
  internal class MetaMacCheckedStream : XMVFjCbHJEVVr5tqr41.CryptoStreamBase
  {
    private readonly byte[] expectedMetaMac;
    public MetaMacCheckedStream(Stream stream, long streamLength, byte[] key, byte[] iv, byte[] expectedMetaMac) : base(stream, streamLength, Mode.Decrypt, key, iv)
    {
      // A null value or one not exactly 8 bytes long is refused before any reading starts.
      if (expectedMetaMac == null || expectedMetaMac.Length != 8)
        throw new ArgumentException("Invalid expectedMetaMac");
      this.expectedMetaMac = expectedMetaMac;
    }

    protected override void OnStreamRead()
    {
      // SequenceEqual also fails on a length difference.
      if (!expectedMetaMac.SequenceEqual<byte>(K1QyDomOufB))
        throw new Exception("Encryption error");
    }
  }
}
