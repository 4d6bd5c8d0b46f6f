using System.Buffers.Binary;

namespace App.Matches;

/// <summary>
/// Reads the header of a replay (.icx): "ICVFY", a version byte, the player count (uint16), the
/// seed (int32) and the record count (uint32), little-endian, in 16 bytes; the records follow.
/// </summary>
public static class ReplayParser
{
    public const int HeaderLength = 16;

    public static ReadOnlySpan<byte> Magic => "ICVFY"u8;

    public static ReplayInfo Parse(string path) => Parse(File.ReadAllBytes(path));

    public static ReplayInfo Parse(byte[] bytes)
    {
        if (bytes.Length < HeaderLength || !bytes.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new InvalidDataException($"Not a replay: {bytes.Length} bytes without the replay header.");
        }
        return new ReplayInfo(
            bytes[5],
            BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(6)),
            bytes.Length - HeaderLength,
            BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8)),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(12)));
    }
}

/// <summary>A replay's header, and how many bytes of records follow it.</summary>
public sealed class ReplayInfo(int version, int playerCount, long dataLength, int seed, uint recordCount)
{
    public int Version() => version;

    public int PlayerCount() => playerCount;

    public long DataLength() => dataLength;

    public int Seed() => seed;

    public uint RecordCount() => recordCount;
}
