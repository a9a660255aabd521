/*
 * Exercises the SSH packet layer: the plain codec's padding and sequence numbers, encrypted
 * encoder/decoder pairs that continue from a plain codec, MAC rejection of a tampered packet, HMAC
 * against the framework's, writer/reader wire types, Diffie-Hellman agreement and key derivation.
 * Codec keys every cipher and MAC from one fixed SshKeyDerivation, so any encoder and decoder
 * built for the same cipher name match. Payload, Codec and RoundTrip are shared with the other
 * test classes.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using ComponentPro.Net;
using Xunit;

namespace SecureShell.Tests
{
    public class CodecTests
    {
        /// <summary>
        /// Byte i is i*7+1 truncated to a byte, so the output is deterministic and starts 1, 8, 15,
        /// 22. A length of 0 gives an empty array.
        /// </summary>
        internal static byte[] Payload(int length)
        {
            var payload = new byte[length];
            for (int i = 0; i < length; i++)
                payload[i] = (byte)(i * 7 + 1);
            return payload;
        }

        /// <summary>
        /// Encodes with one codec and decodes with the other, as the session's receive path does.
        /// </summary>
        internal static byte[] RoundTrip(PacketCodec encoder, PacketCodec decoder, byte[] payload)
        {
            // The 256 spare bytes leave room for the length field, padding and MAC around the
            // payload.
            var wire = new byte[payload.Length + 256];
            int length = encoder.Encode(payload, payload.Length, wire);
            // Only the encoded bytes are handed over, so the decoder sees exactly one packet.
            var received = new byte[length];
            Array.Copy(wire, received, length);
            // DecodeHeader must report the full packet length that the encoder produced.
            Assert.Equal(length, decoder.DecodeHeader(received));
            byte[] output;
            // The output buffer can be longer than the payload, so only the returned count is
            // kept.
            int count = decoder.DecodePayload(received, out output);
            var result = new byte[count];
            Array.Copy(output, result, count);
            return result;
        }

        [Fact]
        public void PlainCodecPadsAndCountsPackets()
        {
            var encoder = new PlainPacketCodec();
            var decoder = new PlainPacketCodec();
            var wire = new byte[64];
            // 4 length bytes plus 1 padding-length byte plus 3 payload bytes make 8. Padding must
            // be at least 4 bytes and round the total to a multiple of 8, so 8 padding bytes give
            // 16.
            int length = encoder.Encode(Payload(3), 3, wire);
            Assert.Equal(16, length);
            // The packet length field excludes itself: 16 - 4 = 12, and that value sits in the low
            // byte.
            Assert.Equal(12, wire[3]);
            Assert.Equal(8, wire[4]);
            Assert.Equal(Payload(3), RoundTrip(new PlainPacketCodec(), decoder, Payload(3)));
            // After one packet each codec reports 0. The decoder's second packet moves it to 1, so
            // the property is the number of the last packet handled.
            Assert.Equal(0u, encoder.SequenceNumber);
            Assert.Equal(0u, decoder.SequenceNumber);
            Assert.Equal(Payload(4), RoundTrip(encoder, decoder, Payload(4)));
            Assert.Equal(1u, decoder.SequenceNumber);
            // This header declares packet length 8 with padding length 3. That gives fewer than 4
            // padding bytes and a 12-byte packet that is not a multiple of 8, and the decoder must
            // refuse it.
            Assert.Throws<SshException>(() => decoder.DecodeHeader(new byte[] { 0, 0, 0, 8, 3, 0, 0, 0 }));
        }

        /// <summary>
        /// In SSH key derivation, 'A', 'C' and 'E' select the IV, encryption key and integrity key.
        /// Sizes come from the block, key and hash sizes. The inputs are fixed, so every call
        /// yields the same keys.
        /// </summary>
        private static void Key(SymmetricAlgorithm cipher, KeyedHashAlgorithm mac)
        {
            var derivation = new SshKeyDerivation(SHA1.Create(), Payload(20), Payload(20), Payload(20));
            cipher.IV = derivation.DeriveKey('A', cipher.BlockSize / 8);
            cipher.Key = derivation.DeriveKey('C', cipher.KeySize / 8);
            mac.Key = derivation.DeriveKey('E', mac.HashSize / 8);
        }

        internal static PacketCodec Codec(string cipherName, bool encoder, PacketCodec previous)
        {
            SshEncryptionAlgorithm algorithm;
            int bits;
            // The algorithm and bits outputs are not needed here. Only the keyed cipher is used.
            SymmetricAlgorithm cipher = SshCipherFactory.CreateAlgorithm(cipherName, out algorithm, out bits);
            KeyedHashAlgorithm mac = new HmacAlgorithm(typeof(SHA1CryptoServiceProvider));
            Key(cipher, mac);
            if (encoder)
                return new PacketEncoder(previous, mac, cipher, false);
            return new PacketDecoder(previous, mac, cipher, false);
        }

        [Theory]
        [InlineData("aes128-ctr")]
        [InlineData("aes256-cbc")]
        [InlineData("3des-cbc")]
        public void EncryptedPacketsRoundTripAndContinueTheSequence(string cipherName)
        {
            var plain = new PlainPacketCodec();
            // One plain packet (number 0) goes first. The encrypted codecs, built on the same
            // plain codec, then number their four packets 1 to 4, which gives the 4u below.
            plain.Encode(Payload(1), 1, new byte[64]);
            PacketCodec encoder = Codec(cipherName, true, plain);
            PacketCodec decoder = Codec(cipherName, false, plain);
            for (int length = 1; length < 3000; length += 997)
                Assert.Equal(Payload(length), RoundTrip(encoder, decoder, Payload(length)));
            Assert.Equal(4u, encoder.SequenceNumber);
            Assert.Equal(4u, decoder.SequenceNumber);
        }

        [Fact]
        public void TamperedPacketFailsTheMac()
        {
            PacketCodec encoder = Codec("aes128-cbc", true, new PlainPacketCodec());
            PacketCodec decoder = Codec("aes128-cbc", false, new PlainPacketCodec());
            var wire = new byte[256];
            int length = encoder.Encode(Payload(40), 40, wire);
            // The last byte belongs to the MAC trailer. The header still decodes, and only the MAC
            // comparison in DecodePayload fails.
            wire[length - 1] ^= 1;
            decoder.DecodeHeader(wire);
            byte[] output;
            var error = Assert.Throws<SshException>(() => decoder.DecodePayload(wire, out output));
            Assert.Equal("Message authentication code is invalid.", error.Message);
        }

        [Fact]
        public void HmacMatchesTheFramework()
        {
            var key = Payload(80);
            var mac = new HmacAlgorithm(typeof(MD5CryptoServiceProvider));
            // A 16-byte key is shorter than MD5's 64-byte block, so it is padded directly.
            mac.Key = Payload(16);
            Assert.Equal(new HMACMD5(Payload(16)).ComputeHash(key), mac.ComputeHash(key));
            var longKey = new HmacAlgorithm(typeof(SHA1CryptoServiceProvider));
            // An 80-byte key exceeds SHA-1's 64-byte block, so HMAC must hash the key first. This
            // checks that path.
            longKey.Key = key;
            Assert.Equal(new HMACSHA1(key).ComputeHash(Payload(5)), longKey.ComputeHash(Payload(5)));
        }

        [Fact]
        public void WritersAreReadBackByPacketReader()
        {
            var writer = new PacketWriter(Encoding.UTF8);
            SshMessage.Write(writer, (byte)7);
            SshMessage.Write(writer, 0x01020304u);
            SshMessage.Write(writer, true);
            SshMessage.Write(writer, "h\u00e9");
            SshMessage.Write(writer, new[] { "a", "b" });
            SshMessage.Write(writer, new object[] { "x", 5u, false, (byte)9, new byte[] { 1 } });
            // Writes bytes 1 and 2 of the array. They are read back as two bare bytes with no
            // length prefix.
            SshMessage.Write(writer, new byte[] { 1, 2, 3 }, 1, 2, true);
            // Mpint encoding strips surplus leading zeros but keeps one before 0x80 so the value
            // stays positive. It reads back as {0, 0x80, 1}.
            SshMessage.WriteMpint(writer, new byte[] { 0, 0, 0x80, 1 });
            SshMessage.WriteMpint(writer, new byte[] { 0, 0x7F });
            // Zero is encoded as an empty string.
            SshMessage.WriteMpint(writer, new byte[] { 0 });
            byte[] data = writer.ToArray();
            var reader = new PacketReader(data, 0, data.Length, Encoding.UTF8);
            Assert.Equal(7, reader.ReadByte());
            Assert.Equal(0x01020304u, reader.ReadUInt32());
            Assert.True(reader.ReadBoolean());
            Assert.Equal("h\u00e9", reader.ReadString());
            Assert.Equal(new[] { "a", "b" }, reader.ReadNameList());
            Assert.Equal("x", reader.ReadString());
            Assert.Equal(5u, reader.ReadUInt32());
            Assert.False(reader.ReadBoolean());
            Assert.Equal(9, reader.ReadByte());
            Assert.Equal(new byte[] { 1 }, reader.ReadBlob());
            Assert.Equal(new byte[] { 2, 3 }, reader.ReadBytes(2));
            Assert.Equal(new byte[] { 0, 0x80, 1 }, reader.ReadBlob());
            Assert.Equal(new byte[] { 0x7F }, reader.ReadBlob());
            Assert.Equal(new byte[0], reader.ReadBlob());
            // Nothing beyond the written values may remain.
            Assert.Equal(0, reader.Remaining);
        }

        [Fact]
        public void DiffieHellmanSidesAgree()
        {
            // Reads the private _prime field through reflection because the group prime has no
            // public accessor.
            byte[] prime = (byte[])typeof(SshDiffieHellmanKeyExchange).GetField("_prime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(new SshDiffieHellmanKeyExchange(2, SshHostKeyAlgorithm.RSA));
            // A 1024-bit prime has its top bit set, so in mpint form it needs one leading zero
            // byte, which gives 129 bytes.
            Assert.Equal(129, prime.Length);
            byte[] x1, e1, x2, e2;
            SshCrypto.CreateDhKeyPair(new byte[] { 2 }, prime, out x1, out e1);
            SshCrypto.CreateDhKeyPair(new byte[] { 2 }, prime, out x2, out e2);
            Assert.NotEqual(e1, e2);
            byte[] k1 = SshCrypto.ComputeDhSharedSecret(prime, x1, e2);
            Assert.Equal(k1, SshCrypto.ComputeDhSharedSecret(prime, x2, e1));
            // The shared secret must be a minimal positive mpint. The first byte is below 0x80,
            // and a leading zero appears only when the next byte has its top bit set.
            Assert.True(k1[0] < 0x80 && (k1[0] != 0 || k1[1] >= 0x80));
        }

        [Fact]
        public void KeyDerivationChainsHashBlocks()
        {
            // The secret {0, 0x80} is already in mpint form. The prefix is its SSH string
            // encoding: a 4-byte length of 2, then the two bytes.
            byte[] secret = { 0, 0x80 }, exchangeHash = Payload(20), sessionId = Payload(7);
            var derivation = new SshKeyDerivation(SHA1.Create(), secret, exchangeHash, sessionId);
            // SHA-1 gives 20 bytes per block, so 32 bytes need K1 and K2.
            byte[] key = derivation.DeriveKey('C', 32);
            var sha = SHA1.Create();
            byte[] prefix = { 0, 0, 0, 2, 0, 0x80 };
            // K1 = HASH(K || H || 'C' || session id). Each later block hashes K, H and all earlier
            // blocks, without the letter or session id.
            byte[] k1 = sha.ComputeHash(Concat(prefix, exchangeHash, new byte[] { (byte)'C' }, sessionId));
            byte[] k2 = sha.ComputeHash(Concat(prefix, exchangeHash, k1));
            Assert.Equal(Concat(k1, k2).AsSpan(0, 32).ToArray(), key);
            // Asking for 20 bytes needs only K1.
            Assert.Equal(k1, derivation.DeriveKey('C', 20));
            // K3 = HASH(K || H || K1 || K2)
            byte[] k3 = sha.ComputeHash(Concat(prefix, exchangeHash, k1, k2));
            // 50 bytes need three blocks, and the 60 bytes are cut to 50.
            Assert.Equal(Concat(k1, k2, k3).AsSpan(0, 50).ToArray(), derivation.DeriveKey('C', 50));
        }

        private static byte[] Concat(params byte[][] parts)
        {
            var result = new System.Collections.Generic.List<byte>();
            foreach (var part in parts)
                result.AddRange(part);
            return result.ToArray();
        }
    }
}
