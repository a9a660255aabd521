/*
 * Checks the Blowfish, Twofish and Arcfour ciphers against fixed vectors, CBC chaining and the
 * arcfour drop variant. It then runs SSH packets through each cipher name and checks which names a
 * KEXINIT message offers for each encryption choice. Deterministic payloads, keyed codec pairs and
 * the encode-then-decode round trip come from CodecTests, so a packet test fails if either the
 * cipher or the codec plumbing is off.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using ComponentPro.Net;
using Xunit;

namespace SecureShell.Tests
{
    public class CipherTests
    {
        private static byte[] Hex(string hex)
        {
            return Convert.FromHexString(hex);
        }

        /// <summary>
        /// Switches the cipher to ECB with no padding so that one TransformBlock call yields raw
        /// block output. The plain length must therefore be a whole number of blocks. The IV is a
        /// zeroed array of one block, which ECB ignores.
        /// </summary>
        private static byte[] Encrypt(SymmetricAlgorithm cipher, byte[] key, byte[] plain)
        {
            cipher.Mode = CipherMode.ECB;
            cipher.Padding = PaddingMode.None;
            var output = new byte[plain.Length];
            cipher.CreateEncryptor(key, new byte[cipher.BlockSize / 8]).TransformBlock(plain, 0, plain.Length, output, 0);
            return output;
        }

        [Fact]
        public void PublishedTestVectors()
        {
            // Blowfish: Schneier's first vector; Twofish: the all-zero 128-bit key of ECB_TBL.
            Assert.Equal(Hex("4EF997456198DD78"), Encrypt(new BlowfishAlgorithm(), new byte[8], new byte[8]));
            Assert.Equal(Hex("9F589F5CF6122C32B6BFEC2F2AE8C35A"), Encrypt(new TwofishAlgorithm(), new byte[16], new byte[16]));
            // Arcfour is a stream cipher, so no IV is passed. The 9 bytes are transformed in
            // place.
            var rc4 = new ArcfourAlgorithm().CreateEncryptor(Encoding.ASCII.GetBytes("Key"), null);
            byte[] text = Encoding.ASCII.GetBytes("Plaintext");
            rc4.TransformBlock(text, 0, text.Length, text, 0);
            Assert.Equal(Hex("BBF316E8D940AF0AD3"), text);
        }

        [Fact]
        public void CbcChainsBlocksAndDecrypts()
        {
            var cipher = new TwofishAlgorithm();
            byte[] key = CodecTests.Payload(32), iv = CodecTests.Payload(16), plain = new byte[32];
            var encrypted = cipher.CreateEncryptor(key, iv).TransformFinalBlock(plain, 0, 32);
            // The plaintext is all zeros, so under ECB both ciphertext blocks would be equal. They
            // differ only because CBC feeds the first ciphertext block into the second.
            Assert.NotEqual(encrypted.AsSpan(0, 16).ToArray(), encrypted.AsSpan(16, 16).ToArray());
            Assert.Equal(plain, cipher.CreateDecryptor(key, iv).TransformFinalBlock(encrypted, 0, 32));
        }

        [Fact]
        public void ArcfourDropSkipsTheFirst1536Bytes()
        {
            byte[] key = CodecTests.Payload(16);
            // Encrypting zeros yields the raw keystream, so bytes from 1536 on are the keystream
            // after the first 1536 bytes. The drop variant applied to zeros must give exactly
            // those 64 bytes.
            var full = new byte[1536 + 64];
            new ArcfourAlgorithm().CreateEncryptor(key, null).TransformBlock(full, 0, full.Length, full, 0);
            var dropped = new byte[64];
            new ArcfourDropAlgorithm().CreateDecryptor(key, null).TransformBlock(dropped, 0, 64, dropped, 0);
            Assert.Equal(full.AsSpan(1536).ToArray(), dropped);
        }

        [Theory]
        [InlineData("blowfish-cbc")]
        [InlineData("blowfish-ctr")]
        [InlineData("twofish-cbc")]
        [InlineData("twofish128-cbc")]
        [InlineData("twofish192-ctr")]
        [InlineData("twofish256-ctr")]
        [InlineData("arcfour")]
        [InlineData("arcfour128")]
        [InlineData("arcfour256")]
        public void PacketsRoundTripThroughEachCipher(string name)
        {
            PacketCodec encoder = CodecTests.Codec(name, true, new PlainPacketCodec());
            PacketCodec decoder = CodecTests.Codec(name, false, new PlainPacketCodec());
            // Lengths 1, 998, 1995 and 2992 go through the same encoder and decoder, so cipher
            // state and sequence numbers carry from packet to packet.
            for (int length = 1; length < 3000; length += 997)
                Assert.Equal(CodecTests.Payload(length), CodecTests.RoundTrip(encoder, decoder, CodecTests.Payload(length)));
        }

        [Theory]
        [InlineData(SshEncryptionAlgorithm.Blowfish, "blowfish-ctr,blowfish-cbc")]
        [InlineData(SshEncryptionAlgorithm.Twofish, "twofish256-ctr,twofish192-ctr,twofish128-ctr,twofish256-cbc,twofish192-cbc,twofish128-cbc,twofish-cbc")]
        [InlineData(SshEncryptionAlgorithm.RC4, "arcfour256,arcfour128,arcfour")]
        public void EncryptionAlgorithmChoosesTheOfferedNames(SshEncryptionAlgorithm algorithm, string names)
        {
            var parameters = new SshParameters();
            parameters.EncryptionAlgorithm = algorithm;
            byte[] data = new KexInitMessage(parameters, "SSH-2.0-Test").GetBytes(Encoding.ASCII);
            // Offset 17 skips the message number byte and the 16-byte cookie. The name-lists then
            // follow in SSH order: key exchange, host key, then encryption for each direction.
            var reader = new PacketReader(data, 17, data.Length - 17, Encoding.ASCII);
            reader.ReadString();
            reader.ReadString();
            // Both encryption lists, one per direction, must equal the expected names in
            // preference order.
            Assert.Equal(names, reader.ReadString());
            Assert.Equal(names, reader.ReadString());
        }
    }
}
