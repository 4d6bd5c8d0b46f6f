/*
 * Maps each ReportedOutcome to a display string from Messages. Any value not listed here,
 * including an integer cast to the enum, gets the default message. Desync reuses the same Messages
 * string that LogParser searches logs for.
 */
using Localization;
using TorveNo.Shell.Core.Results;

namespace App.Matches;

public static class OutcomeText
{
	public static string ToDisplayText(this ReportedOutcome outcome)
	{
		string result;
		switch (outcome)
		{
		case ReportedOutcome.Win:
			result = Messages.Ei();
			break;
		case ReportedOutcome.Loss:
			result = Messages.EJ();
			break;
		case ReportedOutcome.Draw:
			result = Messages.Ej();
			break;
		case ReportedOutcome.Desync:
			result = Messages.dx();
			break;
		case ReportedOutcome.OpponentDisconnected:
			result = Messages.EK();
			break;
		case ReportedOutcome.IDisconnected:
			result = Messages.Ek();
			break;
		case ReportedOutcome.Quit:
			result = Messages.EL();
			break;
		case ReportedOutcome.Crash:
			result = Messages.El();
			break;
		default:
			result = Messages.EM();
			break;
		}

		return result;
	}
}
