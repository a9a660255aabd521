/*
 * Checks ZlibDecompressor against framework DeflateStream output for stored, fixed and dynamic
 * blocks, including input split at every byte. It then checks packet codecs with compression on,
 * where later packets reuse earlier history and a corrupt stream fails DecodePayload. A live
 * session through TestHost with compression negotiated in both directions is checked last. The
 * codec pairs here use zero AES and HMAC keys, so any encoder and decoder built by Codec match.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;
using Xunit;

namespace SecureShell.Tests
{
    public class CompressionTests
    {
        /// <summary>
        /// DeflateStream writes raw deflate, so byte 0 holds the first block header. Disposing it
        /// flushes the final block before ToArray.
        /// </summary>
        private static byte[] Deflate(byte[] data, CompressionLevel level)
        {
            var output = new MemoryStream();
            using (var deflater = new DeflateStream(output, level))
                deflater.Write(data, 0, data.Length);
            return output.ToArray();
        }

        /// <summary>
        /// Repeated words and recurring numbers give the compressor matches to find. The text is
        /// cut to exactly length characters.
        /// </summary>
        private static byte[] Text(int length)
        {
            var text = new StringBuilder();
            for (int i = 0; text.Length < length; i++)
                text.Append("line ").Append(i * 7919 % 1000).Append(i % 3 == 0 ? " fox\n" : " dog\n");
            return Encoding.ASCII.GetBytes(text.ToString(0, length));
        }

        /// <summary>
        /// Feeds the compressed stream to the inflater in the given pieces and reads all output.
        /// </summary>
        private static byte[] Inflate(byte[] compressed, params int[] cuts)
        {
            var inflater = new ZlibDecompressor();
            var output = new MemoryStream();
            var buffer = new byte[1000];
            int start = 0;
            foreach (int end in cuts)
            {
                inflater.Write(compressed, start, end - start, FlushMode.None);
                start = end;
                do
                {
                    output.Write(buffer, 0, inflater.Read(buffer, 0, buffer.Length));
                } while (inflater.State != CodecState.Idle);
            }
            return output.ToArray();
        }

        [Theory]
        [InlineData(CompressionLevel.NoCompression, 3000, 0)]
        [InlineData(CompressionLevel.Optimal, 20, 1)]
        [InlineData(CompressionLevel.Optimal, 5000, 2)]
        public void InflatesStoredFixedAndDynamicBlocks(CompressionLevel level, int length, int blockType)
        {
            byte[] data = Text(length);
            byte[] compressed = Deflate(data, level);
            // Bits 1-2 of the first deflate byte are the block type: 0 stored, 1 fixed Huffman, 2
            // dynamic Huffman. The inline data pairs each level and length with the type it
            // produces.
            Assert.Equal(blockType, (compressed[0] >> 1) & 3);
            Assert.Equal(data, Inflate(compressed, compressed.Length));
        }

        [Fact]
        public void InflatesAStreamCutAtEveryByte()
        {
            byte[] data = Text(3000);
            byte[] compressed = Deflate(data, CompressionLevel.Optimal);
            // Cut runs from 0 to the full length inclusive, so both an empty first piece and an
            // empty second piece are covered.
            for (int cut = 0; cut <= compressed.Length; cut++)
                Assert.Equal(data, Inflate(compressed, cut, compressed.Length));
        }

        private static PacketCodec Codec(bool encoder, bool compression)
        {
            var cipher = Aes.Create();
            cipher.Key = new byte[16];
            cipher.IV = new byte[16];
            cipher.Mode = CipherMode.CBC;
            cipher.Padding = PaddingMode.None;
            var mac = new HMACSHA1(new byte[20]);
            // The constructor flag decides whether this codec compresses. EnableCompression is
            // then called whatever the flag.
            PacketCodec codec = encoder ? (PacketCodec)new PacketEncoder(new PlainPacketCodec(), mac, cipher, compression) : new PacketDecoder(new PlainPacketCodec(), mac, cipher, compression);
            codec.EnableCompression();
            return codec;
        }

        [Fact]
        public void PacketsReferToEarlierPacketsAcrossTheWindowWrap()
        {
            PacketCodec encoder = Codec(true, true), decoder = Codec(false, true);
            // Random bytes barely compress alone. Each payload is the same block with one byte
            // changed, so only references to earlier packets can shrink it.
            var block = new byte[20000];
            new Random(1).NextBytes(block);
            int wireTotal = 0;
            for (int i = 0; i < 6; i++)
            {
                byte[] payload = new byte[20000];
                Array.Copy(block, payload, payload.Length);
                payload[i] = (byte)i;
                // The buffer leaves room for an incompressible 20000-byte payload plus framing.
                var wire = new byte[49000];
                int length = encoder.Encode(payload, payload.Length, wire);
                wireTotal += length;
                Assert.Equal(length, decoder.DecodeHeader(wire));
                byte[] output;
                Assert.Equal(20000, decoder.DecodePayload(wire, out output));
                Assert.Equal(payload, output.AsSpan(0, 20000).ToArray());
            }
            // Six 20000-byte payloads total 120000 bytes. Deflate's window is 32 KiB, so from the
            // third packet the history has wrapped, yet matches into the previous packet must
            // still resolve.
            Assert.True(wireTotal < 40000, "later packets refer back to earlier ones");
        }

        [Fact]
        public void CorruptInputFailsTheSession()
        {
            // The encoder does not compress, so the bytes below reach the decoder's decompressor
            // unchanged.
            PacketCodec encoder = Codec(true, false), decoder = Codec(false, true);
            var wire = new byte[256];
            // After the zlib header, 0xFF as a block header selects block type 3, which deflate
            // reserves.
            byte[] corrupt = { 0x78, 0x9C, 0xFF, 0xFF, 0xFF };
            encoder.Encode(corrupt, corrupt.Length, wire);
            decoder.DecodeHeader(wire);
            byte[] output;
            var error = Assert.Throws<SshException>(() => decoder.DecodePayload(wire, out output));
            Assert.Equal("Error while decompressing data.", error.Message);
        }

        [Fact]
        public void CompressedSessionCarriesCommandOutputAndTunnels()
        {
            var parameters = new SshParameters();
            parameters.Compression = true;
            var session = TestHost.ConnectAndLogin(parameters);
            // The algorithm summary must end with zlib for both directions.
            Assert.EndsWith(", ZLIB/ZLIB", session.Algorithms.ToString());

            SshChannel channel = session.OpenSession();
            // About 350 KB of repetitive text must come back intact through compressed packets.
            channel.Request("exec", "seq 1 60000");
            var expected = new StringBuilder();
            for (int i = 1; i <= 60000; i++)
                expected.Append(i).Append('\n');
            Assert.Equal(expected.ToString(), Encoding.ASCII.GetString(ReadAll(channel)));

            byte[] random = new byte[300 * 1024];
            new Random(2).NextBytes(random);
            channel = session.OpenSession();
            channel.Request("exec", "cat");
            channel.Send(random, 0, random.Length);
            // End of file lets cat exit, so ReadAll stops when the channel closes.
            channel.SendEndOfFile();
            Assert.Equal(random, ReadAll(channel));

            // The direct-tcpip channel runs the same random data through a tunnel to a local echo
            // server.
            channel = session.OpenDirectTcpIp("127.0.0.1", ChannelTests.StartEchoServer());
            channel.Send(random, 0, 100000);
            Assert.Equal(random.AsSpan(0, 100000).ToArray(), ChannelTests.ReadExactly(channel, 100000));
            session.Close();
        }

        private static byte[] ReadAll(SshChannel channel)
        {
            var output = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            // Receive returning 0 marks the end of the channel's data.
            while ((read = channel.Receive(buffer, 0, buffer.Length)) > 0)
                output.Write(buffer, 0, read);
            return output.ToArray();
        }
    }
}
