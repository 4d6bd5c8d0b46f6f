namespace App.Matches;

/// <summary>
/// What the game is started with: the sections of the INI file the shell writes at
/// <see cref="App.Windowing.GameInstall.LaunchPlanPath"/> for the game to read.
/// </summary>
public sealed class LaunchPlan : IniDocument;
