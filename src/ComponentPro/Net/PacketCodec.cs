/*
 * Abstract contract shared by the packet encoder and decoder, where each subclass implements one
 * direction and rejects the other.
 */
namespace ComponentPro.Net
{
	using System.Security.Cryptography;

	internal abstract class PacketCodec
	{
		public abstract uint SequenceNumber { get; }
		public abstract int DecodeHeader(byte[] packet);
		public abstract int DecodePayload(byte[] packet, out byte[] output);
		public abstract int Encode(byte[] packet, int count, byte[] output);
		public abstract int BlockSize { get; }
		public abstract int MacSize { get; }

		/// <summary>
		/// Close and EnableCompression default to doing nothing.
		/// </summary>
		public virtual void Close()
		{
		}
		public virtual void EnableCompression()
		{
		}
	}
}
