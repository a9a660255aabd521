/*
 * Passes extended data to handlers as a slice of a held buffer, with an integer type code.
 */
using System;

namespace ComponentPro.Net
{
	[Serializable]
	public class SshExtendedDataReceivedEventArgs : EventArgs
	{
		private readonly byte[] data;

		private readonly int offset;

		private readonly int count;

		private readonly int typeCode;

		/// <summary>
		/// Each call copies count bytes from offset into a new array, so changing the result never
		/// alters the held buffer.
		/// </summary>
		public byte[] GetData()
		{
			byte[] array = new byte[this.count];
			Array.Copy(this.data, this.offset, array, 0, this.count);
			return array;
		}

		public int TypeCode
		{
			get
			{
				return this.typeCode;
			}
		}

		internal SshExtendedDataReceivedEventArgs(int typeCode, byte[] data, int offset, int count)
		{
			this.typeCode = typeCode;
			this.data = data;
			this.offset = offset;
			this.count = count;
		}
	}
}
