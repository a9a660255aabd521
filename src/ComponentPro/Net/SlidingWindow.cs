/*
 * Keeps a circular history of the most recent 2^windowBits bytes for back-references. Position is
 * the next write index and may equal Size, in which case Put wraps it to 0. Put records literal
 * bytes. Copy replays earlier bytes both into an output array and back into the history. Repeat
 * replays them only into the history, and GetLast reads back the newest bytes.
 */
namespace ComponentPro.Net
{
	using System;

	internal class SlidingWindow
	{
		public readonly int Size;
		public readonly byte[] Buffer;
		public int Position;

		public SlidingWindow(int windowBits)
		{
			// For example, windowBits 15 gives a 32768-byte window.
			Size = 1 << windowBits;
			Buffer = new byte[Size];
		}

		public void Put(byte value)
		{
			if (Position == Size)
				Position = 0;
			Buffer[Position++] = value;
		}

		public void Put(byte[] data, int offset, int count)
		{
			// A run at least as long as the window replaces it entirely, keeping only its last
			// Size bytes and restarting at 0.
			if (count >= Size)
			{
				Position = 0;
				Array.Copy(data, offset + count - Size, Buffer, 0, Size);
				return;
			}
			Append(data, offset, count);
		}

		/// <summary>
		/// Returns true when the write wrapped past the end. For example, with Size 8, Position 6
		/// and count 5, two bytes go at 6 and 7, three go at 0, and Position ends at 3.
		/// </summary>
		private bool Append(byte[] data, int offset, int count)
		{
			int e = Size - Position;
			if (count <= e)
			{
				Array.Copy(data, offset, Buffer, Position, count);
				Position += count;
				return false;
			}
			Array.Copy(data, offset, Buffer, Position, e);
			Position = count - e;
			Array.Copy(data, offset + e, Buffer, 0, Position);
			return true;
		}

		public void Copy(int distance, int count, byte[] output, int outputOffset)
		{
			// Turns the backward distance into a start index, wrapping below zero to the end of
			// the buffer.
			distance = Position - distance;
			if (distance < 0)
				distance += Size;
			while (count > 0)
			{
				if (distance >= Position)
				{
					int e = Size - distance;
					if (count <= e)
					{
						Array.Copy(Buffer, distance, output, outputOffset, count);
						// Copied bytes are also appended to the window, so later references see
						// them as history.
						Array.Copy(output, outputOffset, Buffer, Position, count);
						Position += count;
						return;
					}
					Array.Copy(Buffer, distance, output, outputOffset, e);
					Array.Copy(output, outputOffset, Buffer, Position, e);
					Position += e;
					outputOffset += e;
					count -= e;
					// After wrapping, the remaining source bytes may include ones written in this
					// same call, so overlapping runs repeat correctly.
					if (count <= Position)
					{
						Array.Copy(Buffer, 0, output, outputOffset, count);
						Append(output, outputOffset, count);
						return;
					}
					distance = 0;
					Array.Copy(Buffer, 0, output, outputOffset, Position);
					outputOffset += Position;
					count -= Position;
					Append(Buffer, 0, Position);
				}
				else
				{
					int al = Position - distance;
					if (count <= al)
					{
						Array.Copy(Buffer, distance, output, outputOffset, count);
						Append(output, outputOffset, count);
						return;
					}
					Array.Copy(Buffer, distance, output, outputOffset, al);
					if (Append(output, outputOffset, al))
						distance += al;
					outputOffset += al;
					count -= al;
				}
			}
		}

		/// <summary>
		/// Duplicates count bytes from distance back onto the window's end. When the run overlaps
		/// its own source, each pass copies distance bytes and then doubles distance. For example,
		/// distance 3 and count 9 copy 3 bytes and then 6.
		/// </summary>
		public void Repeat(int distance, int count)
		{
			int e = Position - distance;
			// Short distances or counts copy the first two bytes one at a time, then widen
			// distance by 2 to match the two bytes written.
			if (distance < 3 || count < 3)
			{
				if (count == 1)
				{
					if (e >= 0)
						Buffer[Position++] = Buffer[e];
					else
						Buffer[Position++] = Buffer[e + Size];
					return;
				}
				if (e >= 0)
				{
					Buffer[Position++] = Buffer[e];
					Buffer[Position++] = Buffer[e + 1];
				}
				else
				{
					Buffer[Position++] = Buffer[e + Size];
					if (e == -1)
						Buffer[Position++] = Buffer[0];
					else
						Buffer[Position++] = Buffer[e + 1 + Size];
				}
				if (count == 2)
					return;
				distance += 2;
				count -= 2;
			}
			do
			{
				if (e >= 0)
				{
					if (count <= distance)
					{
						Array.Copy(Buffer, e, Buffer, Position, count);
						Position += count;
						return;
					}
					Array.Copy(Buffer, e, Buffer, Position, distance);
					Position += distance;
					count -= distance;
					distance <<= 1;
				}
				else
				{
					// A negative e means the source lies at the end of the buffer; its tail is
					// copied first, and then e becomes 0 to continue from the start.
					if (e + count <= 0)
					{
						Array.Copy(Buffer, e + Size, Buffer, Position, count);
						Position += count;
						return;
					}
					Array.Copy(Buffer, e + Size, Buffer, Position, -e);
					Position -= e;
					count += e;
					e = 0;
				}
			} while (true);
		}

		public void GetLast(byte[] output, int offset, int count)
		{
			if (count == 0)
				return;
			// A negative e means the newest count bytes wrap, so the older part is taken from the
			// end of the buffer and the rest from its start.
			int e = Position - count;
			if (e >= 0)
				Array.Copy(Buffer, e, output, offset, count);
			else
			{
				Array.Copy(Buffer, Size + e, output, offset, -e);
				Array.Copy(Buffer, 0, output, offset - e, Position);
			}
		}
	}
}
