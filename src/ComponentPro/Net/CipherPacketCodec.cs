/*
 * Base for codecs that apply a symmetric cipher and a keyed MAC to packets, and that carry a
 * 32-bit packet sequence number across codec replacements. The constructor seeds the counter from
 * the previous codec. Each ComputeMac call increments the counter before hashing, so the sending
 * and receiving sides must call it exactly once per packet, in the same order.
 */
namespace ComponentPro.Net
{
	using System;
	using System.Security.Cryptography;

	internal abstract class CipherPacketCodec : PacketCodec
	{
		private uint sequenceNumber;
		private readonly SymmetricAlgorithm cipher;
		private readonly KeyedHashAlgorithm mac;
		private readonly int macSize;
		private readonly int blockSize;

		public override uint SequenceNumber
		{
			get { return sequenceNumber; }
		}

		private readonly byte[] sequenceBytes = new byte[4];

		protected CipherPacketCodec(PacketCodec previous, KeyedHashAlgorithm mac, SymmetricAlgorithm cipher)
		{
			this.cipher = cipher;
			sequenceNumber = previous.SequenceNumber;
			this.mac = mac;
			// HashSize is in bits, so a 160-bit MAC gives 20 bytes appended to each packet.
			macSize = this.mac.HashSize / 8;
			// A cipher reporting 128 bits gives 16; anything below 64 bits is raised to 8 bytes.
			blockSize = Math.Max(8, cipher.BlockSize / 8);
		}

		public override int BlockSize
		{
			get { return blockSize; }
		}

		public override int MacSize
		{
			get { return macSize; }
		}

		public byte[] ComputeMac(byte[] data, int offset, int count)
		{
			// The counter is incremented before use, so the first packet after seeding from value
			// n is authenticated with n+1.
			sequenceNumber++;
			sequenceBytes[0] = (byte)(sequenceNumber >> 24 & 0xFF);
			sequenceBytes[1] = (byte)(sequenceNumber >> 16 & 0xFF);
			sequenceBytes[2] = (byte)(sequenceNumber >> 8 & 0xFF);
			sequenceBytes[3] = (byte)(sequenceNumber & 0xFF);
			// Resetting the MAC state makes each result cover only this packet's sequence number
			// and data.
			mac.Initialize();
			mac.TransformBlock(sequenceBytes, 0, 4, sequenceBytes, 0);
			mac.TransformFinalBlock(data, offset, count);
			return mac.Hash;
		}

		public override void Close()
		{
			mac.Clear();
			cipher.Clear();
			base.Close();
		}
	}
}
