/*
 * Holds one player's final block from a log: name, winner flag and five stats.
 */
namespace App.Matches;

public sealed record PlayerResult(string Name, bool IsWinner, int Scheme, int Lost, int Kills, int Built, int Score);
