namespace App.Services;

/// <summary>
/// One step of a spawn as the shell shows it: the step, its message and a value (0 when the step
/// has none).
/// </summary>
public sealed record SpawnProgress(SpawnStep Step, string Message, uint Value);
