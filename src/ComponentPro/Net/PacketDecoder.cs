/*
 * Decrypts, authenticates and optionally decompresses incoming packets in two steps. DecodeHeader
 * decrypts the first cipher block and returns how many bytes the whole packet occupies.
 * DecodePayload then finishes the packet once all of it has been read. payloadLength is -1 between
 * packets, so the two calls must strictly alternate.
 */
namespace ComponentPro.Net
{
	using System;
	using System.Security.Cryptography;

	internal class PacketDecoder : CipherPacketCodec
	{
		private readonly ICryptoTransform decryptor;
		private readonly int macLength;
		private readonly int cipherBlockSize;
		private bool decompressing;
		private readonly ZlibDecompressor decompressor;
		private int paddingLength;
		private bool headerSkipped;
		private int payloadLength = -1;
		private byte[] payload = new byte[0];

		public PacketDecoder(PacketCodec previous, KeyedHashAlgorithm mac, SymmetricAlgorithm cipher, bool compression)
			: base(previous, mac, cipher)
		{
			decryptor = cipher.CreateDecryptor();
			macLength = mac.HashSize / 8;
			// This many bytes are decrypted by DecodeHeader; DecodePayload decrypts the rest
			// starting here.
			cipherBlockSize = Math.Max(decryptor.InputBlockSize, 8);
			if (compression)
			{
				decompressor = new ZlibDecompressor();
				var decoder = previous as PacketDecoder;
				// Compression state is copied from the previous decoder, so that once compression
				// is active it stays on after a codec replacement.
				if (decoder != null)
					decompressing = decoder.decompressing;
			}
		}

		public override void EnableCompression()
		{
			if (decompressor != null)
				decompressing = true;
		}

		public override int DecodeHeader(byte[] packet)
		{
			if (payloadLength >= 0)
				throw new InvalidOperationException("Invalid decoder state.");
			decryptor.TransformBlock(packet, 0, cipherBlockSize, packet, 0);
			// The first length byte must be zero, which limits packet length to 24 bits.
			if (packet[0] != 0)
				throw new SshException(DisconnectReason.ProtocolError, "Received invalid packet.");
			int packetLength = packet[1] * 0x10000 + packet[2] * 0x100 + packet[3];
			paddingLength = packet[4];
			if (paddingLength < 4)
				throw new SshException(DisconnectReason.ProtocolError, "Received invalid packet.");
			// For example, packetLength 28 and padding 10 leave a 17-byte payload after the one
			// padding-length byte.
			payloadLength = packetLength - paddingLength - 1;
			if (payloadLength < 1)
				throw new SshException(DisconnectReason.ProtocolError, "Received invalid packet.");
			// With a 20-byte MAC, 28 + 4 length bytes + 20 asks the caller for 52 bytes in total.
			return packetLength + 4 + macLength;
		}

		public override int DecodePayload(byte[] packet, out byte[] output)
		{
			if (payloadLength < 0)
				throw new InvalidOperationException("Invalid decoder state.");
			// The packet body is packetLength + 4 bytes, minus the block already decrypted; for
			// example, 17 + 10 + 5 - 16 = 16.
			int remaining = payloadLength + paddingLength + 5 - cipherBlockSize;
			if (remaining > 0)
				decryptor.TransformBlock(packet, cipherBlockSize, remaining, packet, cipherBlockSize);
			// The MAC covers the whole decrypted packet including the length fields, and the
			// received MAC starts right after it.
			var mac = ComputeMac(packet, 0, remaining + cipherBlockSize);
			int i = 0;
			for (; i < macLength; i++)
			{
				if (mac[i] != packet[remaining + cipherBlockSize + i])
					throw new SshException(DisconnectReason.MacError, "Message authentication code is invalid.");
			}
			int length;
			if (decompressing == false)
			{
				if (payload.Length < payloadLength)
					payload = new byte[(payloadLength + 8191) & ~4095];
				Array.Copy(packet, 5, payload, 0, payloadLength);
				length = payloadLength;
			}
			else
			{
				try
				{
					length = 0;
					if (headerSkipped == false)
					{
						// On the first compressed packet, two leading bytes are skipped before
						// data reaches the decompressor.
						decompressor.Write(packet, 7, payloadLength - 2, FlushMode.None);
						headerSkipped = true;
					}
					else
					{
						decompressor.Write(packet, 5, payloadLength, FlushMode.None);
					}
					// Output is drained until the decompressor is idle, and the buffer is enlarged
					// whenever it fills.
					for (; ; )
					{
						length += decompressor.Read(payload, length, payload.Length - length);
						if (decompressor.State == CodecState.Idle)
							break;
						if (length == payload.Length)
						{
							var oldPayload = payload;
							payload = new byte[(length + 8191) & ~4095];
							Array.Copy(oldPayload, 0, payload, 0, length);
						}
					}
				}
				catch (Exception ex)
				{
					throw new SshException(DisconnectReason.CompressionError, "Error while decompressing data.", ex);
				}
			}
			payloadLength = -1;
			// The returned array is the decoder's reused buffer, so its first length bytes are
			// only valid until the next call.
			output = payload;
			return length;
		}

		public override int Encode(byte[] packet, int count, byte[] output)
		{
			throw new NotSupportedException();
		}

		public override void Close()
		{
			decryptor.Dispose();
			base.Close();
		}
	}
}
