using System.Buffers.Binary;
using System.IO.Compression;

namespace App.Matches;

/// <summary>
/// Opens a downloaded replay. A packed replay (.icpk) holds a 24-byte header ("ICPKT", a version
/// byte, two reserved bytes, the entry count as a little-endian uint32, twelve reserved bytes)
/// and then its entries, each a little-endian uint32 length and that many bytes. An unpacked
/// replay is a .icx file (see <see cref="ReplayParser"/>) whose records are each a little-endian
/// uint32 length and that many bytes of deflated data.
/// </summary>
public static class ReplayArchive
{
    public const int PackedHeaderLength = 24;

    public static ReadOnlySpan<byte> PackedMagic => "ICPKT"u8;

    public static bool IsPacked(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> start = stackalloc byte[PackedMagic.Length];
        return stream.ReadAtLeast(start, start.Length, throwOnEndOfStream: false) == start.Length && start.SequenceEqual(PackedMagic);
    }

    /// <summary>The packed replay's entries, each checked to lie within the file.</summary>
    public static PackedReplay ReadPacked(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length < PackedHeaderLength || !bytes.AsSpan(0, PackedMagic.Length).SequenceEqual(PackedMagic))
        {
            throw new InvalidDataException($"Not a packed replay: {bytes.Length} bytes without the packed header.");
        }

        uint count = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(8));
        long offset = PackedHeaderLength;
        for (uint i = 0; i < count; i++)
        {
            offset = Skip(bytes, offset);
        }
        return new PackedReplay((int)count);
    }

    /// <summary>Inflates every record of the replay, which must hold as many as its header says.</summary>
    public static UnpackedReplay Unpack(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        var info = ReplayParser.Parse(bytes);
        int entries = 0;
        long unpacked = 0;
        long stored = 0;
        long offset = ReplayParser.HeaderLength;
        while (offset < bytes.Length)
        {
            long next = Skip(bytes, offset);
            using var inflater = new DeflateStream(new MemoryStream(bytes, (int)offset + 4, (int)(next - offset - 4)), CompressionMode.Decompress);
            unpacked += CountBytes(inflater);
            stored += next - offset - 4;
            entries++;
            offset = next;
        }
        if (entries != info.RecordCount())
        {
            throw new InvalidDataException($"The replay holds {entries} records, its header says {info.RecordCount()}.");
        }
        return new UnpackedReplay(entries, info.PlayerCount(), unpacked, stored);
    }

    /// <summary>The offset after the length-prefixed entry at <paramref name="offset"/>.</summary>
    private static long Skip(byte[] bytes, long offset)
    {
        long next = offset + 4 > bytes.Length ? long.MaxValue : offset + 4 + BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan((int)offset));
        if (next > bytes.Length)
        {
            throw new InvalidDataException($"The replay is cut off at byte {offset}.");
        }
        return next;
    }

    private static long CountBytes(Stream stream)
    {
        byte[] buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = stream.Read(buffer)) > 0)
        {
            total += read;
        }
        return total;
    }
}

public sealed class PackedReplay(int entryCount)
{
    public int EntryCount() => entryCount;
}

/// <summary>An unpacked replay's records: their number, the players, and their size inflated and as stored.</summary>
public sealed class UnpackedReplay(int entryCount, int playerCount, long byteCount, long compressedByteCount)
{
    public int EntryCount() => entryCount;

    public int PlayerCount() => playerCount;

    public long ByteCount() => byteCount;

    public long CompressedByteCount() => compressedByteCount;
}
