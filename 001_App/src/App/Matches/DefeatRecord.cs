/*
 * Holds one parsed defeat: its frame, house id and an optional player name.
 */
namespace App.Matches;

public sealed record DefeatRecord(int Frame, int HouseId, string? PlayerName);
