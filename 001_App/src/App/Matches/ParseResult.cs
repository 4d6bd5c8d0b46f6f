/*
 * Holds the immutable result of one log parse. Both lists default to empty arrays, and Empty is
 * one shared instance with no players, frame 0 and all flags false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;

namespace App.Matches;

public sealed class ParseResult
{
	private static readonly ParseResult EmptyInstance = new ParseResult();

	public static ParseResult Empty => EmptyInstance;

	public IReadOnlyList<PlayerResult> Players { get; init; } = Array.Empty<PlayerResult>();

	public IReadOnlyList<DefeatRecord> Defeats { get; init; } = Array.Empty<DefeatRecord>();

	public int MaxFrame { get; init; }

	public int? AverageFps { get; init; }

	public bool HasDesync { get; init; }

	public bool HasOpponentLeft { get; init; }

	public bool HasDisconnect { get; init; }

	public bool HasDefeat { get; init; }

	public bool HasPlayers => Players.Count > 0;

	public IEnumerable<PlayerResult> Winners => Players.Where(r => r.IsWinner);

	public PlayerResult? FindPlayer(string name)
	{
		// Returns the first player whose name matches ignoring case, or null.
		return Players.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Players are sorted by name ignoring case and joined with '|'. Each entry is name, winner
	/// marker, kills, lost, built and score, separated by one Messages string; Scheme is left out.
	/// A Messages suffix and MaxFrame end the string. Sorting makes it independent of the order
	/// players appeared in the log.
	/// </summary>
	public string Summary()
	{
		string text = string.Join('|', Players
			.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
			.Select(r => $"{r.Name}{Messages.eo()}{(r.IsWinner ? Messages.pz() : Messages.pZ())}{Messages.eo()}{r.Kills}{Messages.eo()}{r.Lost}{Messages.eo()}{r.Built}{Messages.eo()}{r.Score}"));
		return text + $"{Messages.EI()}{MaxFrame}";
	}
}
