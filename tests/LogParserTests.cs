using System.Buffers.Binary;
using App.Matches;
using App.Windowing;
using TorveNo.Shell.Core.Results;
using Xunit;

namespace TorveNo.Tests;

/// <summary>The game log read by LogParser, and the outcome ResultContext infers from it and the results file.</summary>
public sealed class LogParserTests
{
    private static readonly Guid Ace = Guid.NewGuid();
    private static readonly Guid Bravo = Guid.NewGuid();

    /// <summary>
    /// Frame 250 comes after 300, so the maximum frame is 300, not the last one. Stat lines
    /// indented under a player belong to that player.
    /// </summary>
    private const string WinnerLog = """
        FRAMESYNC packet from Bravo. Frame = 300
        FRAMESYNC packet from Bravo. Frame = 250
        MPlayer_Defeated: frame 310, house id 1
        Game loop finished. Average FPS = 45
        Ace: Winner
          Kills: 9
          Lost: 2
        Bravo: Loser
          Kills: 2
        Game over
          Score: 50
        """;

    private static MatchReport Report(string log, byte[]? results = null)
    {
        var context = new ResultContext { PlayerName = "Ace", Side = 1, Participants = new Dictionary<string, Guid> { ["Ace"] = Ace, ["bravo"] = Bravo } };
        var now = DateTimeOffset.UtcNow;
        // The session lasts 95 seconds, which becomes DurationSeconds.
        return context.BuildReport(new RemoteSession(0, null, now.AddSeconds(-95), now), LogParser.ParseText(log), results);
    }

    /// <summary>
    /// The tag, then little-endian Int32 fields: a fixed 2 at offset 4, the local slot at 8, the
    /// winner slot at 12, the frame count at 16; the other bytes stay zero.
    /// </summary>
    private static byte[] Results(int localSlot, int winnerSlot, int frames)
    {
        byte[] bytes = new byte[80];
        "ICRS"u8.CopyTo(bytes);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), 2);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), localSlot);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(12), winnerSlot);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), frames);
        return bytes;
    }

    [Theory]
    [InlineData(WinnerLog, ReportedOutcome.Win, "game log")]
    [InlineData("FRAMESYNC packet from Bravo. Frame = 120\nMPlayer_Defeated() - Player Ace has been defeated\n", ReportedOutcome.Loss, "defeat in the game log")]
    [InlineData("FRAMESYNC packet from Bravo. Frame = 90\nConnection lost to Bravo\n", ReportedOutcome.IDisconnected, "connection lost")]
    [InlineData("FRAMESYNC packet from Bravo. Frame = 90\nBravo has left the game\n", ReportedOutcome.OpponentDisconnected, "opponent left")]
    [InlineData(WinnerLog + "Out of sync at frame 320\n", ReportedOutcome.Desync, "desync in the game log")]
    [InlineData("Connection lost to Bravo\n", ReportedOutcome.NeverStarted, "no frame played")]
    [InlineData("FRAMESYNC packet from Bravo. Frame = 90\n", ReportedOutcome.Crash, "no result for the local player")]
    public void The_outcome_follows_the_log(string log, ReportedOutcome outcome, string inference)
    {
        var report = Report(log);

        Assert.Equal((outcome, inference), (report.Outcome, report.ShellInference));
    }

    [Fact]
    public void A_winners_log_gives_its_players_defeats_frames_and_an_order_free_digest()
    {
        var parse = LogParser.ParseText(WinnerLog);
        var report = Report(WinnerLog);

        Assert.Equal(
            [new PlayerResult("Ace", true, 0, 2, 9, 0, 0), new PlayerResult("Bravo", false, 0, 0, 2, 0, 0)],
            parse.Players);
        Assert.Equal([new DefeatRecord(310, 1, null)], parse.Defeats);
        Assert.Equal((300, (int?)45), (parse.MaxFrame, parse.AverageFps));
        Assert.Equal([Ace], report.WinnerParticipantIds);
        // The final frame comes from the log, kills and losses from Ace's lines, the side from the
        // context.
        Assert.Equal((300, 95, 9, 2, 1), (report.FinalFrame, report.DurationSeconds, report.UnitsKilled, report.UnitsLost, report.SelfReportedSide));
        // Moving Ace's block after Bravo's leaves the digest unchanged; changing one count changes
        // it.
        string swapped = WinnerLog.Replace("Ace: Winner\n  Kills: 9\n  Lost: 2\n", "").Replace("Game over", "Ace: Winner\n  Kills: 9\n  Lost: 2\nGame over");
        Assert.Equal(report.LogDigest, Report(swapped).LogDigest);
        Assert.NotEqual(report.LogDigest, Report(WinnerLog.Replace("Kills: 9", "Kills: 8")).LogDigest);
    }

    [Fact]
    public void The_results_file_decides_over_the_log_unless_it_holds_no_frame()
    {
        // Local slot 0 and winner 1 give a loss, with 640 frames, despite the log's win.
        var lost = Report(WinnerLog, Results(0, 1, 640));
        var noFrame = Report(WinnerLog, Results(0, 1, 0));

        Assert.Equal((ReportedOutcome.Loss, "results file", (int?)640), (lost.Outcome, lost.ShellInference, lost.FinalFrame));
        // A winner slot of -1 gives a draw.
        Assert.Equal(ReportedOutcome.Draw, Report(WinnerLog, Results(0, -1, 640)).Outcome);
        // With zero frames the results file is ignored and the log decides.
        Assert.Equal((ReportedOutcome.Win, "game log"), (noFrame.Outcome, noFrame.ShellInference));
    }
}
