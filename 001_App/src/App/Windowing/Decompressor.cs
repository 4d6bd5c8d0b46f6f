/*
 * Turns keyed text fragments back into bytes and expands block-compressed payloads.
 * DecodeBase64Pairs orders the fragments, joins them and decodes the result as Base64.
 * UnpackChunks walks a sequence of blocks, each behind a 4-byte header, and hands each block to
 * one of two decoders. DecompressLzo1x is a state machine over LZO1X tokens. DecompressPackets
 * reads a token format with literals, fills and back-references, and uses CopyMatch for its
 * bounded back-reference copies. Both decoders write into a buffer sized from the block header and
 * signal failure by returning false.
 */
using System.Text;
using App.Services;

namespace App.Windowing;

/// <summary>
/// Holds no state; every method works only on its arguments.
/// </summary>
internal static class Decompressor
{
    /// <summary>
    /// States of the loop in DecompressLzo1x. TopLoop reads a token that may start a literal run.
    /// FirstLiteralRun reads the token right after a literal run. Match decodes a back-reference
    /// token. MatchDone takes the trailing-literal count from the low two bits of the byte two
    /// positions back. MatchNext copies those literals and reads the next token.
    /// </summary>
    private const int TopLoop = 0;
    private const int FirstLiteralRun = 1;
    private const int Match = 2;
    private const int MatchDone = 3;
    private const int MatchNext = 4;

    /// <summary>
    /// Returns an empty array both when there are no fragments and when the joined text is not
    /// valid Base64, so callers cannot tell either case from an empty payload.
    /// </summary>
    public static byte[] DecodeBase64Pairs(IFragmentReader reporter, string firstFragment)
    {
        var fragments = reporter.ReadFragments(firstFragment);
        if (fragments.Count == 0)
        {
            return Array.Empty<byte>();
        }

        // Kind 0 holds fragments whose key parses as an integer, ordered by that number. Kind 1
        // holds the rest, ordered by their position in the list. Example: keys "2", "x", "1" give
        // bodies in the order 1, 2, x.
        var ordered = new List<(int Kind, int Index, string Body)>();
        for (var index = 0; index < fragments.Count; index++)
        {
            var numeric = int.TryParse(fragments[index].Key, out var number);
            ordered.Add(numeric ? (0, number, fragments[index].Value) : (1, index, fragments[index].Value));
        }

        ordered.Sort((a, b) => a.Kind != b.Kind ? a.Kind.CompareTo(b.Kind) : a.Index.CompareTo(b.Index));
        var builder = new StringBuilder();
        foreach (var fragment in ordered)
        {
            // Whitespace at either end of each body is dropped before joining.
            builder.Append(fragment.Body.Trim());
        }

        var joined = builder.ToString();
        // Pads the text with '=' up to a multiple of four: a 10-character string gets 2, an
        // 11-character one gets 1, and a 12-character one gets none.
        var padding = (4 - joined.Length % 4) % 4;
        if (padding > 0)
        {
            joined += new string('=', padding);
        }

        try
        {
            // Malformed text lands in the catch below and yields an empty array rather than an
            // exception.
            return Convert.FromBase64String(joined);
        }
        catch (FormatException)
        {
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Each block is a header of two little-endian 16-bit values, compressed size then raw size,
    /// followed by that many compressed bytes. With rawSize above zero the output is preallocated
    /// and must come out exactly that long; otherwise blocks are collected and joined at the end.
    /// Returns null on any bad header, overrun or failed block.
    /// </summary>
    public static byte[]? UnpackChunks(ReadOnlySpan<byte> payload, int rawSize, bool useLzo1x)
    {
        byte[]? assembled = rawSize > 0 ? new byte[rawSize] : null;
        var parts = rawSize > 0 ? null : new List<byte[]>();
        var sourceOffset = 0;
        var decodedSize = 0;
        // A tail shorter than a header is ignored. An empty payload gives null when rawSize is
        // positive, or an empty array otherwise.
        while (sourceOffset + 4 <= payload.Length)
        {
            // Example: header bytes 0x10 0x00 0x00 0x01 mean 16 compressed bytes that expand to
            // 256.
            var compressedSize = payload[sourceOffset] | (payload[sourceOffset + 1] << 8);
            var rawBlockSize = payload[sourceOffset + 2] | (payload[sourceOffset + 3] << 8);
            sourceOffset += 4;

            // A zero in either size field counts as corrupt, so an all-zero header ends decoding
            // with null.
            if (compressedSize <= 0 || rawBlockSize <= 0)
            {
                return null;
            }

            if (sourceOffset + compressedSize > payload.Length)
            {
                return null;
            }

            // Rejects a block that would run past the expected total, before the block is decoded.
            if (rawSize > 0 && decodedSize + rawBlockSize > rawSize)
            {
                return null;
            }

            // Each decoder succeeds only if it fills this block exactly, so the header's raw size
            // is checked against the real output.
            var block = new byte[rawBlockSize];
            var decoded = useLzo1x
                ? DecompressLzo1x(payload.Slice(sourceOffset, compressedSize), block)
                : DecompressPackets(payload.Slice(sourceOffset, compressedSize), block);
            if (!decoded)
            {
                return null;
            }

            if (assembled is not null)
            {
                Array.Copy(block, 0, assembled, decodedSize, rawBlockSize);
            }
            else
            {
                parts!.Add(block);
            }

            sourceOffset += compressedSize;
            decodedSize += rawBlockSize;
            // Any bytes after the block that completes rawSize are left unread.
            if (rawSize > 0 && decodedSize == rawSize)
            {
                break;
            }
        }

        if (rawSize > 0)
        {
            // Running out of blocks before reaching rawSize is a failure.
            return decodedSize == rawSize ? assembled : null;
        }

        var result = new byte[decodedSize];
        var cursor = 0;
        foreach (var part in parts!)
        {
            Array.Copy(part, 0, result, cursor, part.Length);
            cursor += part.Length;
        }

        return result;
    }

    /// <summary>
    /// Destination must be exactly the decoded length. Success comes only from the end-of-stream
    /// match with zero distance, and only if destination is full at that point. Running out of
    /// input before that marker returns false.
    /// </summary>
    public static bool DecompressLzo1x(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        var sourceOffset = 0;
        var destinationOffset = 0;
        var copiedLength = 0;
        var matchOffset = 0;

        if (source.Length == 0)
        {
            return false;
        }

        var state = TopLoop;
        // A first byte above 17 encodes an initial literal run of that byte minus 17. Values 18 to
        // 20 give 1 to 3 literals, which are handled as trailing literals; larger values give a
        // full literal run. Example: 0x16 (22) copies 5 literals.
        if (source[sourceOffset] > 17)
        {
            copiedLength = source[sourceOffset++] - 17;
            if (copiedLength < 4)
            {
                state = MatchNext;
            }
            else
            {
                if (sourceOffset + copiedLength > source.Length || destinationOffset + copiedLength > destination.Length)
                {
                    return false;
                }

                do
                {
                    destination[destinationOffset++] = source[sourceOffset++];
                }
                while (--copiedLength > 0);

                state = FirstLiteralRun;
            }
        }

        while (true)
        {
            switch (state)
            {
                case TopLoop:
                    if (sourceOffset >= source.Length)
                    {
                        return false;
                    }

                    // Here a token below 16 starts a literal run of token plus 3 bytes; a token of
                    // 16 or more is a match.
                    copiedLength = source[sourceOffset++];
                    if (copiedLength >= 16)
                    {
                        state = Match;
                        break;
                    }

                    // Token 0 means an extended length: each following zero byte adds 255, then 15
                    // plus the next byte is added. Example: 0x00 0x00 0x02 gives 272, so 275
                    // literals are copied.
                    if (copiedLength == 0)
                    {
                        while (sourceOffset < source.Length && source[sourceOffset] == 0)
                        {
                            copiedLength += 255;
                            sourceOffset++;
                        }

                        if (sourceOffset >= source.Length)
                        {
                            return false;
                        }

                        copiedLength += 15 + source[sourceOffset++];
                    }

                    // The plus 3 covers the three bytes copied before the loop; together with the
                    // loop they make the length-plus-3 total.
                    if (sourceOffset + copiedLength + 3 > source.Length || destinationOffset + copiedLength + 3 > destination.Length)
                    {
                        return false;
                    }

                    destination[destinationOffset++] = source[sourceOffset++];
                    destination[destinationOffset++] = source[sourceOffset++];
                    destination[destinationOffset++] = source[sourceOffset++];
                    do
                    {
                        destination[destinationOffset++] = source[sourceOffset++];
                    }
                    while (--copiedLength > 0);

                    state = FirstLiteralRun;
                    break;

                case FirstLiteralRun:
                    if (sourceOffset >= source.Length)
                    {
                        return false;
                    }

                    copiedLength = source[sourceOffset++];
                    if (copiedLength >= 16)
                    {
                        state = Match;
                        break;
                    }

                    if (sourceOffset >= source.Length)
                    {
                        return false;
                    }

                    // After a literal run, a token below 16 is a 3-byte match reaching back 0x801
                    // plus (token >> 2) plus (next byte << 2). Example: token 4 with next byte 1
                    // reaches back 0x806 bytes.
                    matchOffset = destinationOffset - 0x0801 - (copiedLength >> 2) - (source[sourceOffset++] << 2);
                    if (matchOffset < 0 || destinationOffset + 3 > destination.Length)
                    {
                        return false;
                    }

                    destination[destinationOffset++] = destination[matchOffset++];
                    destination[destinationOffset++] = destination[matchOffset++];
                    destination[destinationOffset++] = destination[matchOffset];
                    state = MatchDone;
                    break;

                case Match:
                    // Tokens 64 and above are short matches. The distance is 1 plus bits 2 to 4 of
                    // the token plus the next byte times 8. The length is (token >> 5) + 1,
                    // because two bytes are copied before the loop. Example: token 0xE0 copies 8
                    // bytes.
                    if (copiedLength >= 64)
                    {
                        if (sourceOffset >= source.Length)
                        {
                            return false;
                        }

                        matchOffset = destinationOffset - 1 - ((copiedLength >> 2) & 7) - (source[sourceOffset++] << 3);
                        copiedLength = (copiedLength >> 5) - 1;
                    }
                    else if (copiedLength >= 32)
                    {
                        // Tokens 32 to 63 take their length from the low 5 bits, extended like
                        // literal lengths but with a base of 31. The distance comes from the next
                        // two bytes: 1 plus (first >> 2) plus (second << 6). The total copied is
                        // length plus 2.
                        copiedLength &= 31;
                        if (copiedLength == 0)
                        {
                            while (sourceOffset < source.Length && source[sourceOffset] == 0)
                            {
                                copiedLength += 255;
                                sourceOffset++;
                            }

                            if (sourceOffset >= source.Length)
                            {
                                return false;
                            }

                            copiedLength += 31 + source[sourceOffset++];
                        }

                        if (sourceOffset + 2 > source.Length)
                        {
                            return false;
                        }

                        matchOffset = destinationOffset - 1 - ((source[sourceOffset] >> 2) + (source[sourceOffset + 1] << 6));
                        sourceOffset += 2;
                    }
                    else if (copiedLength >= 16)
                    {
                        // Tokens 16 to 31 reach farther. Bit 3 adds 0x4000 to the distance, and a
                        // further 0x4000 is added below. The low 3 bits hold the length, extended
                        // with a base of 7.
                        matchOffset = destinationOffset - ((copiedLength & 8) << 11);
                        copiedLength &= 7;
                        if (copiedLength == 0)
                        {
                            while (sourceOffset < source.Length && source[sourceOffset] == 0)
                            {
                                copiedLength += 255;
                                sourceOffset++;
                            }

                            if (sourceOffset >= source.Length)
                            {
                                return false;
                            }

                            copiedLength += 7 + source[sourceOffset++];
                        }

                        if (sourceOffset + 2 > source.Length)
                        {
                            return false;
                        }

                        matchOffset -= (source[sourceOffset] >> 2) + (source[sourceOffset + 1] << 6);
                        sourceOffset += 2;
                        // A zero distance here is the end-of-stream marker, as in the bytes 0x11
                        // 0x00 0x00. It succeeds only if the output is exactly full.
                        if (matchOffset == destinationOffset)
                        {
                            return destinationOffset == destination.Length;
                        }

                        matchOffset -= 0x4000;
                    }
                    else
                    {
                        // A token below 16 that does not follow a literal run is a 2-byte match
                        // reaching back 1 plus (token >> 2) plus (next byte << 2).
                        if (sourceOffset >= source.Length)
                        {
                            return false;
                        }

                        matchOffset = destinationOffset - 1 - (copiedLength >> 2) - (source[sourceOffset++] << 2);
                        if (matchOffset < 0 || destinationOffset + 2 > destination.Length)
                        {
                            return false;
                        }

                        destination[destinationOffset++] = destination[matchOffset++];
                        destination[destinationOffset++] = destination[matchOffset];
                        state = MatchDone;
                        break;
                    }

                    // The match start must not fall before the output's start. Copying one byte at
                    // a time lets an overlapping match, such as distance 1, repeat the byte just
                    // written.
                    if (matchOffset < 0 || destinationOffset + copiedLength + 2 > destination.Length)
                    {
                        return false;
                    }

                    destination[destinationOffset++] = destination[matchOffset++];
                    destination[destinationOffset++] = destination[matchOffset++];
                    do
                    {
                        destination[destinationOffset++] = destination[matchOffset++];
                    }
                    while (--copiedLength > 0);

                    state = MatchDone;
                    break;

                case MatchDone:
                    if (sourceOffset < 2)
                    {
                        return false;
                    }

                    // The byte two positions back is the token for matches with a one-byte
                    // distance field, and the first distance byte otherwise. Its low two bits give
                    // 0 to 3 literals to copy before the next token.
                    copiedLength = source[sourceOffset - 2] & 3;
                    state = copiedLength == 0 ? TopLoop : MatchNext;
                    break;

                case MatchNext:
                    if (sourceOffset + copiedLength > source.Length || destinationOffset + copiedLength > destination.Length)
                    {
                        return false;
                    }

                    do
                    {
                        destination[destinationOffset++] = source[sourceOffset++];
                    }
                    while (--copiedLength > 0);

                    if (sourceOffset >= source.Length)
                    {
                        return false;
                    }

                    // The token after these literals goes straight into Match, so a token below 16
                    // here means a 2-byte match rather than a literal run.
                    copiedLength = source[sourceOffset++];
                    state = Match;
                    break;
            }
        }
    }

    /// <summary>
    /// Succeeds only if the output ends exactly full, either at an 0x80 token or at the end of the
    /// source. Back-references with the high bit clear count back from the write position. The
    /// forms from 0xC0 to 0xFF use absolute positions from the start of destination.
    /// </summary>
    public static bool DecompressPackets(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        var sourceOffset = 0;
        var destinationOffset = 0;
        var end = source.Length;

        while (sourceOffset < end)
        {
            var token = source[sourceOffset++];
            if (token == 0x80)
            {
                break;
            }

            // High bit clear: a match of 3 to 10 bytes whose 12-bit distance back comes from the
            // token's low nibble and the next byte. Example: 0x25 then 0x10 copies 5 bytes from
            // 0x510 back. CopyMatch rejects a distance of 0.
            if ((token & 0x80) == 0)
            {
                if (sourceOffset >= end)
                {
                    return false;
                }

                var matchLength = ((token & 0x70) >> 4) + 3;
                var distance = ((token & 0x0f) << 8) | source[sourceOffset++];
                if (!CopyMatch(destination, ref destinationOffset, destinationOffset - distance, matchLength))
                {
                    return false;
                }

                continue;
            }

            // Tokens 10xxxxxx are followed by 0 to 63 literal bytes. Token 0x80 never reaches here
            // because it ends the stream above.
            if ((token & 0x40) == 0)
            {
                var literalLength = token & 0x3f;
                if (sourceOffset + literalLength > end || destinationOffset + literalLength > destination.Length)
                {
                    return false;
                }

                for (var index = 0; index < literalLength; index++)
                {
                    destination[destinationOffset++] = source[sourceOffset++];
                }

                continue;
            }

            // Token 0xFE is a fill: one byte repeated a little-endian 16-bit number of times.
            if (token == 0xfe)
            {
                if (sourceOffset + 3 > end)
                {
                    return false;
                }

                var repeatedLength = source[sourceOffset] | (source[sourceOffset + 1] << 8);
                var repeatedByte = source[sourceOffset + 2];
                sourceOffset += 3;
                if (destinationOffset + repeatedLength > destination.Length)
                {
                    return false;
                }

                for (var index = 0; index < repeatedLength; index++)
                {
                    destination[destinationOffset++] = repeatedByte;
                }

                continue;
            }

            // Token 0xFF is a match with a 16-bit length and a 16-bit absolute source position.
            if (token == 0xff)
            {
                if (sourceOffset + 4 > end)
                {
                    return false;
                }

                var matchLength = source[sourceOffset] | (source[sourceOffset + 1] << 8);
                var matchPosition = source[sourceOffset + 2] | (source[sourceOffset + 3] << 8);
                sourceOffset += 4;
                if (!CopyMatch(destination, ref destinationOffset, matchPosition, matchLength))
                {
                    return false;
                }

                continue;
            }

            if (sourceOffset + 2 > end)
            {
                return false;
            }

            // The remaining tokens, 0xC0 to 0xFD, are matches of 3 to 64 bytes from a 16-bit
            // absolute position. Example: 0xC5 copies 8 bytes.
            var longMatchLength = (token & 0x3f) + 3;
            var longMatchPosition = source[sourceOffset] | (source[sourceOffset + 1] << 8);
            sourceOffset += 2;
            if (!CopyMatch(destination, ref destinationOffset, longMatchPosition, longMatchLength))
            {
                return false;
            }
        }

        return destinationOffset == destination.Length;
    }

    /// <summary>
    /// Copies byte by byte so an overlapping source repeats freshly written bytes. The source start
    /// must not be negative and must lie in the bytes already written, and the write must fit in
    /// the destination.
    /// </summary>
    private static bool CopyMatch(Span<byte> destination, ref int destinationOffset, int match, int length)
    {
        if (match < 0 || match >= destinationOffset || destinationOffset + length > destination.Length)
        {
            return false;
        }

        // Example: with 3 bytes written, match 2 and length 4 copy the third byte four times.
        for (var index = 0; index < length; index++)
        {
            destination[destinationOffset + index] = destination[match + index];
        }

        destinationOffset += length;
        return true;
    }
}
