/*
 * Maps a session client state to its localized display text by picking one message accessor per
 * state in a switch, with a fallback for anything unmatched. The method keeps no state, so it can
 * be called from any status display.
 */
using Localization;

namespace App.Matches;

/// <summary>
/// Extension methods that translate <see cref="TorveNo.Shell.Core.Session.ClientState"/>
/// values into their display strings.
/// </summary>
public static class ClientStateExtensions
{
    /// <summary>
    /// Returns the display text for the supplied state.
    /// </summary>
    public static string ToDisplayText(this TorveNo.Shell.Core.Session.ClientState state)
    {
        string result;
        // Each of the ten named states has its own message accessor. Adding a new state to the
        // enum without adding a case here sends it to the default message.
        switch (state)
        {
            case TorveNo.Shell.Core.Session.ClientState.MapDownloadStarted:
                result = Messages.CM();
                break;
            case TorveNo.Shell.Core.Session.ClientState.MapDownloadFinished:
                result = Messages.Cm();
                break;
            case TorveNo.Shell.Core.Session.ClientState.MatchupFound:
                result = Messages.CN();
                break;
            case TorveNo.Shell.Core.Session.ClientState.GameSpawned:
                result = Messages.Cn();
                break;
            case TorveNo.Shell.Core.Session.ClientState.GameFinished:
                result = Messages.CO();
                break;
            case TorveNo.Shell.Core.Session.ClientState.ResultUploading:
                result = Messages.Co();
                break;
            case TorveNo.Shell.Core.Session.ClientState.ResultPosted:
                result = Messages.CP();
                break;
            case TorveNo.Shell.Core.Session.ClientState.Aborted:
                result = Messages.Cp();
                break;
            case TorveNo.Shell.Core.Session.ClientState.ResultMissing:
                result = Messages.CQ();
                break;
            case TorveNo.Shell.Core.Session.ClientState.ResultAbandoned:
                result = Messages.Cq();
                break;
            // Any value with no case lands here, including an integer cast to the enum that names
            // no member. Such values still get fallback text instead of reaching the return
            // unassigned.
            default:
                result = Messages.CR();
                break;
        }

        return result;
    }
}
