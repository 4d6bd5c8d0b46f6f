/*
 * Reads a game log line by line and builds a ParseResult from it: match flags from marker strings,
 * the highest sync frame, the average FPS, defeat records and per-player stat blocks. ParseFile
 * and ParseText both hand their reader to ParseReader. A player block opens at a "name:
 * Winner|Loser" header, and the indented stat lines after it fill a PlayerAccumulator. The block
 * is flushed into the player list at the next header, at a non-indented non-blank line, or at end
 * of input. Name-based defeats take the highest frame seen so far, so their frame depends on line
 * order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Localization;

namespace App.Matches;

public static partial class LogParser
{
    /// <summary>
    /// A missing file yields the shared empty result rather than an exception. FileShare.ReadWrite
    /// lets the file open while another handle holds it for writing, and Latin1 maps every byte to
    /// one char.
    /// </summary>
    public static ParseResult ParseFile(string path)
    {
        if (!File.Exists(path))
        {
            return ParseResult.Empty;
        }

        using FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using StreamReader reader = new StreamReader(stream, Encoding.Latin1);

        return ParseReader(reader);
    }

    public static ParseResult ParseText(string logText)
    {
        using StringReader reader = new StringReader(logText);
        return ParseReader(reader);
    }

    public static ParseResult ParseReader(TextReader reader)
    {
        List<PlayerResult> players = new List<PlayerResult>();
        List<DefeatRecord> defeats = new List<DefeatRecord>();
        // Null outside a player block, so stat lines seen then are ignored.
        PlayerAccumulator? accumulator = null;
        int maxFrame = 0;
        // Stays null when no FPS line appears; a later FPS line overwrites an earlier one.
        int? averageFps = default(int?);
        bool hasDesync = false;
        bool hasOpponentLeft = false;
        bool hasDisconnect = false;
        bool hasDefeat = false;
        string? rawLine;
        while ((rawLine = reader.ReadLine()) != null)
        {
            // Every occurrence of this Messages string is stripped before any matching.
            string line = rawLine.Replace(Messages.dW(), string.Empty);
            // This is an else-if chain, so a line sets at most one flag, the first match in this
            // order; only the desync check ignores case. The regex checks below still run on the
            // same line.
            if (line.Contains(Messages.dw(), StringComparison.Ordinal))
            {
                hasDefeat = true;
            }
            else if (line.Contains(Messages.dX(), StringComparison.Ordinal))
            {
                hasDisconnect = true;
            }
            else if (line.Contains(Messages.dx(), StringComparison.OrdinalIgnoreCase) || line.Contains(Messages.dY(), StringComparison.OrdinalIgnoreCase))
            {
                hasDesync = true;
            }
            else if (line.Contains(Messages.dy(), StringComparison.Ordinal))
            {
                hasOpponentLeft = true;
            }

            Match frameMatch = FrameSyncRegex().Match(line);
            // Keeps the largest frame, not the last: frames 120 then 90 leave 120. TryParse skips
            // digit runs too large for int.
            if (frameMatch.Success && int.TryParse(frameMatch.Groups[1].ValueSpan, NumberStyles.Integer, CultureInfo.InvariantCulture, out int frame))
            {
                maxFrame = Math.Max(maxFrame, frame);
            }

            Match defeatFrameMatch = DefeatFrameRegex().Match(line);
            if (defeatFrameMatch.Success)
            {
                // Groups 1 and 2 are the frame and house id, and the name is null. The continue
                // means a defeat line is never tried as an FPS, header or stat line.
                defeats.Add(new DefeatRecord(int.Parse(defeatFrameMatch.Groups[1].ValueSpan, CultureInfo.InvariantCulture), int.Parse(defeatFrameMatch.Groups[2].ValueSpan, CultureInfo.InvariantCulture), null));
                continue;
            }

            Match defeatNameMatch = DefeatNameRegex().Match(line);
            if (defeatNameMatch.Success)
            {
                // The line has no frame or house id, so it gets the current maxFrame and -1. Group
                // 2 is the name after "Player" or "Opponent".
                defeats.Add(new DefeatRecord(maxFrame, -1, defeatNameMatch.Groups[2].Value.Trim()));
                continue;
            }

            Match fpsMatch = AverageFpsRegex().Match(line);
            if (fpsMatch.Success)
            {
                averageFps = int.Parse(fpsMatch.Groups[1].ValueSpan, CultureInfo.InvariantCulture);
                continue;
            }

            Match headerMatch = PlayerHeaderRegex().Match(line);
            if (headerMatch.Success)
            {
                // A new header closes the previous block first. The winner flag comes from a
                // case-insensitive compare of "Winner"/"Loser" with a Messages string.
                FlushAccumulator(accumulator, players);
                accumulator = new PlayerAccumulator(headerMatch.Groups[1].Value.Trim(), string.Equals(headerMatch.Groups[2].Value, Messages.dZ(), StringComparison.OrdinalIgnoreCase));
                continue;
            }

            // Skips lines before the first header and lines after a block has closed.
            if (accumulator == null)
            {
                continue;
            }

            Match statMatch = StatLineRegex().Match(line);
            if (statMatch.Success)
            {
                int value = int.Parse(statMatch.Groups[2].ValueSpan, CultureInfo.InvariantCulture);
                // The key is uppercased before it is compared with the Messages strings below.
                string key = statMatch.Groups[1].Value.ToUpperInvariant();
                // The first key sets Scheme through the else branch, and each other known key sets
                // its own field. An unmatched key changes nothing. A repeated stat overwrites the
                // earlier value.
                if (!(key == Messages.dz()))
                {
                    if (key == Messages.EA())
                    {
                        accumulator.Lost = value;
                        continue;
                    }

                    if (key == Messages.Ea())
                    {
                        accumulator.Kills = value;
                        continue;
                    }

                    if (key == Messages.EB())
                    {
                        accumulator.Built = value;
                        continue;
                    }

                    if (key != Messages.Eb())
                    {
                        continue;
                    }

                    accumulator.Score = value;
                }
                else
                {
                    accumulator.Scheme = value;
                }

                continue;
            }

            // A blank line keeps the block open, and so does a space-indented line that is not a
            // stat. Any other text ends it, including a tab-indented non-stat line, because only a
            // leading space counts here.
            if (line.Trim().Length > 0 && !line.StartsWith(' '))
            {
                FlushAccumulator(accumulator, players);
                accumulator = null;
            }
        }

        // Flushes the last block, which no later header or unindented line closed.
        FlushAccumulator(accumulator, players);
        return new ParseResult
        {
            Players = players,
            Defeats = defeats,
            MaxFrame = maxFrame,
            AverageFps = averageFps,
            HasDesync = hasDesync,
            HasOpponentLeft = hasOpponentLeft,
            HasDisconnect = hasDisconnect,
            HasDefeat = hasDefeat
        };
    }

    /// <summary>
    /// A null accumulator adds nothing, so callers can flush without checking whether a block is
    /// open.
    /// </summary>
    private static void FlushAccumulator(PlayerAccumulator? accumulator, List<PlayerResult> results)
    {
        if (accumulator != null)
        {
            results.Add(new PlayerResult(accumulator.PlayerName, accumulator.IsWinner, accumulator.Scheme, accumulator.Lost, accumulator.Kills, accumulator.Built, accumulator.Score));
        }
    }

    /// <summary>
    /// The name is 1 to 24 characters and is trimmed after matching.
    /// </summary>
    [GeneratedRegex("^(.{1,24}): (Winner|Loser)\\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex PlayerHeaderRegex();

    /// <summary>
    /// The value may be negative, and either ':' or '=' may separate it from the key.
    /// </summary>
    [GeneratedRegex("^\\s+(Scheme|Lost|Kills|Built|Score)\\s*[:=]\\s*(-?\\d+)\\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex StatLineRegex();

    [GeneratedRegex("MPlayer_Defeated:\\s*frame\\s*(\\d+),\\s*house id\\s*(\\d+)", RegexOptions.CultureInvariant)]
    private static partial Regex DefeatFrameRegex();

    /// <summary>
    /// The lazy name capture stops at the first " has been defeated".
    /// </summary>
    [GeneratedRegex("MPlayer_Defeated\\(\\)\\s*-\\s*(Player|Opponent)\\s+(.+?)\\s+has been defeated", RegexOptions.CultureInvariant)]
    private static partial Regex DefeatNameRegex();

    [GeneratedRegex("FRAMESYNC packet from .*?\\. Frame = (\\d+)", RegexOptions.CultureInvariant)]
    private static partial Regex FrameSyncRegex();

    [GeneratedRegex("Game loop finished\\. Average FPS = (\\d+)", RegexOptions.CultureInvariant)]
    private static partial Regex AverageFpsRegex();

    /// <summary>
    /// Mutable holder for one block's stats; any stat missing from the block stays 0 in the
    /// PlayerResult.
    /// </summary>
    private sealed class PlayerAccumulator
    {
        public PlayerAccumulator(string name, bool isWinner)
        {
            PlayerName = name;
            IsWinner = isWinner;
        }

        public string PlayerName { get; }

        public bool IsWinner { get; }

        public int Scheme { get; set; }

        public int Lost { get; set; }

        public int Kills { get; set; }

        public int Built { get; set; }

        public int Score { get; set; }
    }
}
