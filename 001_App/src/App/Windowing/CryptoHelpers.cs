/*
 * Supports reading resource archives whose index is keyed by name hashes and may be encrypted. The
 * static constructor parses an embedded modulus once. ExpandKeyMaterial uses that modulus to turn
 * an archive's key block into a 56-byte cipher key, and ComputeNameHash maps names to index keys
 * through a table-driven CRC.
 */
using System.Numerics;
using System.Text;

namespace App.Windowing;

internal static class CryptoHelpers
{
	private const string KeyData = "AihRvNoIbTn85FZRYNZRcT+i6KpU+maCsEqr3Q5q+LDB5tH7Tz2qQ38V";

	private static readonly BigInteger Modulus;

	private static readonly int BlockLength;

	private static readonly uint[] CrcTable;

	static CryptoHelpers()
	{
		CrcTable = BuildCrcTable();
		byte[] keyBytes = Convert.FromBase64String(KeyData);
		// The data is a marker byte that must be 2, a length byte, then that many modulus bytes,
		// most significant first. They are reversed and given a trailing zero byte so BigInteger
		// reads a positive little-endian value.
		if (keyBytes[0] != 2)
		{
			throw new InvalidDataException("Invalid xdelta config");
		}
		int length = keyBytes[1];
		byte[] modulusBytes = new byte[length];
		Array.Copy(keyBytes, 2, modulusBytes, 0, length);
		Array.Reverse(modulusBytes);
		byte[] unsignedBytes = new byte[length + 1];
		Array.Copy(modulusBytes, unsignedBytes, length);
		Modulus = new BigInteger(unsignedBytes);
		// Counts the whole bytes that always fit below the modulus; a 320-bit modulus gives 319 /
		// 8 = 39.
		BlockLength = (int)(Modulus.GetBitLength() - 1) / 8;
	}

	public static byte[] ExpandKeyMaterial(ReadOnlySpan<byte> source)
	{
		int chunkLength = BlockLength + 1;
		byte[] buffer = new byte[64];
		int written = 0;
		// Each chunk gets a zero top byte to stay positive, is raised to 65537 modulo Modulus, and
		// contributes its low BlockLength result bytes, zero-filled if shorter. With BlockLength
		// 39, an 80-byte source gives two chunks writing 39 + 25 bytes (capped at 64), and the
		// first 56 are returned.
		for (int offset = 0; offset + chunkLength <= source.Length && written < 56; offset += chunkLength)
		{
			byte[] chunk = new byte[chunkLength + 1];
			source.Slice(offset, chunkLength).CopyTo(chunk);
			BigInteger decoded = BigInteger.ModPow(new BigInteger(chunk), 65537, Modulus);
			byte[] decodedBytes = decoded.ToByteArray();
			for (int j = 0; j < BlockLength; j++)
			{
				if (written >= 64)
				{
					break;
				}
				buffer[written++] = ((j < decodedBytes.Length) ? decodedBytes[j] : ((byte)0));
			}
		}
		byte[] key = new byte[56];
		Array.Copy(buffer, key, 56);
		return key;
	}

	public static uint ComputeNameHash(string name)
	{
		byte[] bytes = Encoding.ASCII.GetBytes(name.ToUpperInvariant());
		int length = bytes.Length;
		// Pads to a multiple of four: the first pad byte is the remainder and the rest repeat the
		// first byte of the last partial block, so "ABCDEF" ends 'E','F',2,'E'. An empty name
		// hashes to 0.
		if ((length & 3) != 0)
		{
			int lastBlockStart = length & -4;
			byte[] padded = new byte[length + (4 - (length & 3))];
			Array.Copy(bytes, padded, length);
			padded[length] = (byte)(length & 3);
			for (int i = length + 1; i < padded.Length; i++)
			{
				padded[i] = bytes[lastBlockStart];
			}
			bytes = padded;
		}
		return ComputeCrc(bytes);
	}

	private static uint[] BuildCrcTable()
	{
		uint[] table = new uint[256];
		for (uint index = 0u; index < 256; index++)
		{
			uint value = index;
			for (int i = 0; i < 8; i++)
			{
				value = ((value & 1) != 0) ? (3988292384u ^ (value >> 1)) : (value >> 1);
			}
			table[index] = value;
		}
		return table;
	}

	private static uint ComputeCrc(ReadOnlySpan<byte> data)
	{
		uint crc = uint.MaxValue;
		foreach (byte b in data)
		{
			crc = CrcTable[(int)(crc ^ b) & 0xFF] ^ (crc >> 8);
		}
		return crc ^ uint.MaxValue;
	}
}
