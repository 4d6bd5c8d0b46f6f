using System.Buffers.Binary;

namespace App.Services;

/// <summary>
/// The results file the game writes when a run ends: an 80-byte header, "ICRS" then little-endian
/// int32s for the player count, the local player's slot, the winner's slot (-1 for none), the
/// frame count and the game's final checksum, then reserved bytes.
/// </summary>
public sealed class GameResultFile(int playerCount, int localSlot, int winnerSlot, int frameCount, uint checksum)
{
    public const int HeaderLength = 80;

    public static ReadOnlySpan<byte> Magic => "ICRS"u8;

    /// <summary>False when the file is missing, cannot be read or holds no results header.</summary>
    public static bool TryRead(string path, out GameResultFile results)
    {
        results = null!;
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        return TryRead(bytes, out results);
    }

    /// <summary>False when the bytes hold no results header.</summary>
    public static bool TryRead(byte[] bytes, out GameResultFile results)
    {
        results = null!;
        if (bytes.Length < HeaderLength || !bytes.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            return false;
        }

        int Int(int offset) => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset));
        results = new GameResultFile(Int(4), Int(8), Int(12), Int(16), BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(20)));
        return true;
    }

    public int PlayerCount() => playerCount;

    public int LocalSlot() => localSlot;

    public int WinnerSlot() => winnerSlot;

    public int FrameCount() => frameCount;

    public uint Checksum() => checksum;

    /// <summary>
    /// A run that ended before its first frame did not take place and fails; otherwise the outcome
    /// tells whether the local player won or lost, or that no one won or the run was watched.
    /// </summary>
    public SpawnOutcome ApplyTo(SpawnOutcome outcome) => frameCount <= 0
        ? outcome with { Succeeded = false, Error = "The game ended before its first frame." }
        : outcome with { Detail = winnerSlot < 0 ? "no winner" : localSlot < 0 ? "watched" : winnerSlot == localSlot ? "won" : "lost" };
}
