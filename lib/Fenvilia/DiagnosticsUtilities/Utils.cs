using System.Collections.Generic;

namespace Fenvilia.DiagnosticsUtilities
{
	public static class Utils
	{
		/// <summary>
		/// Copies src[srcStart..srcEnd) into dst[dstStart..dstEnd) (ends excluded), as many bytes as both ranges hold
		/// </summary>
		public static void bufferCopy(byte[] src, uint srcStart, uint srcEnd, byte[] dst, uint dstStart, uint dstEnd)
		{
			uint count = srcEnd - srcStart;
			if (dstEnd - dstStart < count)
				count = dstEnd - dstStart;
			System.Array.Copy(src, srcStart, dst, dstStart, count);
		}

		/// <summary>
		/// Checksum of a Patch message: the XOR of all its bytes
		/// </summary>
		public static byte calculateChecksum(byte[] data)
		{
			byte checksum = 0;
			foreach (byte b in data)
				checksum ^= b;
			return checksum;
		}

		public static bool verifyChecksum(byte[] data, byte checksum)
		{
			return calculateChecksum(data) == checksum;
		}

		public static bool ByteListCompare(List<byte> first, List<byte> second)
		{
			if (first.Count != second.Count)
				return false;
			for (int i = 0; i < first.Count; i++)
				if (first[i] != second[i])
					return false;
			return true;
		}
	}
}
