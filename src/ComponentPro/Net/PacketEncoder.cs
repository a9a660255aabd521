/*
 * Builds outgoing packets in place in output. The payload, compressed or not, is placed at offset
 * 5. The length header and random padding are added, the MAC is computed over the plaintext, and
 * then the padded region is encrypted. output must hold header, payload, padding and MAC together.
 */
namespace ComponentPro.Net
{
	using System;
	using System.Security.Cryptography;

	internal class PacketEncoder : CipherPacketCodec
	{
		private readonly ICryptoTransform encryptor;
		private readonly int cipherBlockSize;
		private readonly int macLength;
		private bool compressing;
		private readonly ZlibCompressor compressor;
		private bool headerWritten;

		public PacketEncoder(PacketCodec previous, KeyedHashAlgorithm mac, SymmetricAlgorithm cipher, bool compression)
			: base(previous, mac, cipher)
		{
			encryptor = cipher.CreateEncryptor();
			macLength = mac.HashSize / 8;
			cipherBlockSize = Math.Max(encryptor.InputBlockSize, 8);
			if (compression)
			{
				compressor = new ZlibCompressor();
				var encoder = previous as PacketEncoder;
				if (encoder != null)
					compressing = encoder.compressing;
			}
		}

		public override void EnableCompression()
		{
			if (compressor != null)
				compressing = true;
		}

		public override int DecodeHeader(byte[] packet)
		{
			throw new NotSupportedException();
		}

		public override int DecodePayload(byte[] packet, out byte[] output)
		{
			throw new NotSupportedException();
		}

		public override int Encode(byte[] packet, int count, byte[] output)
		{
			if (compressing)
			{
				try
				{
					compressor.Write(packet, 0, count, FlushMode.Partial);
					if (headerWritten == false)
					{
						// Only the first compressed packet gets these two fixed bytes ahead of the
						// compressor output, and count includes them.
						output[5] = 120;
						output[6] = 156;
						count = compressor.Read(output, 7, output.Length - 7) + 2;
						headerWritten = true;
					}
					else
					{
						count = compressor.Read(output, 5, output.Length - 5);
					}
					// A non-idle compressor means compressed data did not fit into output.
					if (compressor.State != CodecState.Idle)
						throw new SshException(DisconnectReason.CompressionError, "Error while compressing data.", new InvalidOperationException("Compressed block size too long."));
				}
				catch (Exception ex)
				{
					throw new SshException(DisconnectReason.CompressionError, "Error while compressing data.", ex);
				}
			}
			else
			{
				Array.Copy(packet, 0, output, 5, count);
			}
			// Rounds header plus payload up to whole cipher blocks; count 17 with 16-byte blocks
			// gives 32 bytes and 10 padding bytes.
			int paddedLength = ((count + 5 - 1) / cipherBlockSize + 1) * cipherBlockSize;
			int paddingLength = paddedLength - count - 5;
			// Padding must be at least 4 bytes; count 10 first gives 16 bytes with 1 padding byte,
			// so this raises it to 32 bytes with 17.
			if (paddingLength < 4)
			{
				paddedLength += cipherBlockSize;
				paddingLength += cipherBlockSize;
			}
			int packetLength = count + paddingLength + 1;
			// Bytes 0 and 1 are always written as zero, so lengths above 0xFFFF cannot be encoded.
			if (packetLength > 0xFFFF)
				throw new SshException(DisconnectReason.ProtocolError, String.Format("Attempt to send a packet that is too long - {0} bytes.", packetLength));
			output[0] = 0;
			output[1] = 0;
			output[2] = (byte)(packetLength >> 8);
			output[3] = (byte)(packetLength & 0xFF);
			output[4] = (byte)paddingLength;
			RandomGenerator.GetBytes(output, count + 5, paddingLength);
			var mac = ComputeMac(output, 0, paddedLength);
			// The MAC is written after the padded data and is not encrypted, since encryption
			// stops at paddedLength.
			mac.CopyTo(output, paddedLength);
			encryptor.TransformBlock(output, 0, paddedLength, output, 0);
			return paddedLength + macLength;
		}

		public override void Close()
		{
			encryptor.Dispose();
			base.Close();
		}
	}
}
