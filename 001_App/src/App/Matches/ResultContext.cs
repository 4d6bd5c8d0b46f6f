using System.Security.Cryptography;
using System.Text;
using App.Services;
using App.Windowing;
using TorveNo.Shell.Core.Results;

namespace App.Matches;

/// <summary>
/// What the shell knows of the local player when a match ends: its name and side from the spawn
/// payload, and every participant's id by name. Builds the match report from the game's run, its
/// log and its results file.
/// </summary>
public sealed class ResultContext
{
    public string PlayerName = string.Empty;

    public int Side;

    public IReadOnlyDictionary<string, Guid> Participants = new Dictionary<string, Guid>();

    /// <summary>
    /// The outcome is the first that applies: a desync in the log; the results file's winner
    /// against the local slot (no winner is a draw); the local player's block in the log; a
    /// defeat of the local player by name; no frame played at all (never started); an opponent
    /// who left, or a lost connection; otherwise the game ended without a result (crash).
    /// </summary>
    public MatchReport BuildReport(RemoteSession session, ParseResult parse, byte[]? resultBytes)
    {
        GameResultFile? results = resultBytes != null && GameResultFile.TryRead(resultBytes, out var read) && read.FrameCount() > 0 ? read : null;
        PlayerResult? self = parse.FindPlayer(PlayerName);
        (ReportedOutcome outcome, string inference) =
            parse.HasDesync ? (ReportedOutcome.Desync, "desync in the game log")
            : results != null && results.LocalSlot() >= 0 ? (results.WinnerSlot() < 0 ? ReportedOutcome.Draw : results.WinnerSlot() == results.LocalSlot() ? ReportedOutcome.Win : ReportedOutcome.Loss, "results file")
            : self != null ? (self.IsWinner ? ReportedOutcome.Win : ReportedOutcome.Loss, "game log")
            : parse.Defeats.Any(d => string.Equals(d.PlayerName, PlayerName, StringComparison.OrdinalIgnoreCase)) ? (ReportedOutcome.Loss, "defeat in the game log")
            : results == null && parse.MaxFrame == 0 ? (ReportedOutcome.NeverStarted, "no frame played")
            : parse.HasOpponentLeft ? (ReportedOutcome.OpponentDisconnected, "opponent left")
            : parse.HasDisconnect ? (ReportedOutcome.IDisconnected, "connection lost")
            : (ReportedOutcome.Crash, "no result for the local player");

        string summary = parse.Summary();
        return new MatchReport
        {
            Outcome = outcome,
            WinnerParticipantIds = parse.Winners
                .Where(winner => Participants.ContainsKey(winner.Name))
                .Select(winner => Participants[winner.Name])
                .ToList(),
            DurationSeconds = (int)(session.EndedAt() - session.StartedAt()).TotalSeconds,
            FinalFrame = results?.FrameCount() ?? (parse.MaxFrame > 0 ? parse.MaxFrame : null),
            SelfReportedSide = Side,
            LogDigest = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(summary))).ToLowerInvariant(),
            ReportedAt = DateTimeOffset.UtcNow,
            ShellInference = inference,
            UnitsKilled = self?.Kills,
            UnitsLost = self?.Lost,
            UnitsBuilt = self?.Built,
            GameScore = self?.Score,
            Stats = summary,
        };
    }
}
