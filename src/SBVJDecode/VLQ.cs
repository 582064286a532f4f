using System;
using System.IO;

namespace Dalrenor.Json
{
	public static class Extensions
	{
		/// <summary>
		/// Writes 7-bit groups, most significant first, with 0x80 set on every byte but the last.
		/// Example: 300 gives 0x82 0x2C, and anything below 128 is one byte.
		/// </summary>
		public static void WriteVLQ(this BinaryWriter stream, ulong x)
		{
			int n = 0;

			/* An excerpt from wiki.vg: "some documentation claims the maximum length to be 10 bytes, but 9 bytes is sufficient to represent the full signed 64-bit range." */
			n = 9;

			/* Try to see if n makes sense by detecting where data actually is. */
			for (; n > 0; n--)
				if ((x & (0x7fUL << (n * 7))) != 0)
					break;

			// n is the index of the highest non-zero group, or 0 when x fits in 7 bits. Group 9
			// holds only bit 63, so at most 10 bytes are written.
			for (int i = 0; i < n; i++)
			{
				// & binds tighter than |, so the continuation bit is added after masking.
				ulong xN = (x >> (((n - i) * 7))) & 0x7f | 0x80;
				stream.Write((byte)xN);
			}

			/* The least significant 7 bits are always present, which allows for the fun reading later. */
			stream.Write((byte)(x & 0x7f));
		}

		/// <summary>
		/// Reads at most 10 bytes and throws if the tenth still has 0x80 set.
		/// </summary>
		public static ulong ReadVLQUnsigned(this BinaryReader stream)
		{
			ulong ret = 0;

			/* Only accept 10x 7 bits of data, even though that's overkill. */
			for (int i = 0; i < 10; i++)
			{
				byte byt = stream.ReadByte();

				/* Shift the data we got a little and mask in the 7 bits. */
				ret = (ret << 7) | ((ulong)byt & 0x7f);
				
				/* Check if we're done, being that the 8th bit (0x80) is inactive. */
				if ((byt & 0x80) == 0)
					return ret;
			}

			throw new Exception("fucked up");
		}

		public static void WriteVLQ(this BinaryWriter stream, long v)
		{
			// Negatives map to odd numbers: 3 becomes 6, -1 becomes 1, -3 becomes 5. Taking -(v+1)
			// avoids overflow on long.MinValue.
			ulong value = 0;

			/* If the value is negative, reverse-xor it and shift left by one. */
			/* The least significant bit indicates negative. */
			if (v < 0) value = (((ulong)-(v + 1) << 1) | 0x01);
			else value = ((ulong)v << 1);

			WriteVLQ(stream, value);
		}

		public static long ReadVLQSigned(this BinaryReader stream)
		{
			// This undoes WriteVLQ(long): 5 is odd, so it gives -(2)-1 = -3.
			ulong ret = ReadVLQUnsigned(stream);

			/* That negative bit I talked about last time is useful now. */
			bool negative = ((ret & 0x01) == 0x01);

			if (negative)
				return -((long)(ret >> 1)) - 1;
			else
				return ((long)(ret >> 1));
		}
	}
}
