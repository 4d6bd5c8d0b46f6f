namespace App.Services;

/// <summary>
/// Reads a recorded UDP feed: frames back to back, each a little-endian uint32 time in
/// milliseconds from the start of the recording, a little-endian uint16 payload length, then the
/// payload.
/// </summary>
public sealed class ReplayReader : IDisposable
{
    private readonly BinaryReader _reader;

    public ReplayReader(string path)
    {
        _reader = new BinaryReader(File.OpenRead(path));
    }

    /// <summary>
    /// Frames in file order, read as they are enumerated; a frame cut off by the end of the file
    /// (a recording still being written) ends the sequence.
    /// </summary>
    public IEnumerable<ReplayFrame> ReadFrames()
    {
        var stream = _reader.BaseStream;
        while (stream.Length - stream.Position >= 6)
        {
            uint timestamp = _reader.ReadUInt32();
            ushort length = _reader.ReadUInt16();
            byte[] payload = _reader.ReadBytes(length);
            if (payload.Length < length)
            {
                yield break;
            }

            yield return new ReplayFrame(timestamp, payload);
        }
    }

    public void Dispose() => _reader.Dispose();
}

/// <summary>One recorded datagram and its time in milliseconds from the start of the recording.</summary>
public readonly record struct ReplayFrame(uint Timestamp, byte[] Payload);
