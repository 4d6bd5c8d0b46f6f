using System.Text;
using App.Clocks;
using App.Configuration;
using App.Matches;
using App.Services;
using App.Windowing;
using Stubs;
using TorveNo.Shell.Core.Rules;

namespace TorveNo.Tests;

/// <summary>An ILogSink that keeps every line, for tests that check what was logged.</summary>
internal sealed class ListLog : ILogSink
{
    public List<string> Lines { get; } = [];

    public void WriteInfo(string message) => Add("INFO " + message);

    public void WriteWarning(string message) => Add("WARN " + message);

    public void WriteError(string message, Exception? exception = null) => Add("ERROR " + message + (exception is null ? "" : " " + exception.Message));

    private void Add(string line)
    {
        lock (Lines)
        {
            Lines.Add(line);
        }
    }
}

internal static class Tokens
{
    /// <summary>An unsigned JWT carrying the user ("sub") and, optionally, the session ("sid").</summary>
    public static string Make(Guid user, Guid? session = null)
    {
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        string claims = session is null ? $"{{\"sub\":\"{user}\"}}" : $"{{\"sub\":\"{user}\",\"sid\":\"{session}\"}}";
        return Part("{\"alg\":\"none\"}") + "." + Part(claims) + ".sig";
    }
}

/// <summary>
/// What a match needs, joined as App.cs joins it: the stand-in platform server, the stand-in game in
/// root/game with the map and the files the install check looks for, the token, the API client
/// signed in with it, the launcher, the map composer and housekeeping.
/// </summary>
internal sealed record GameRig(StandInPlatformServer Server, SessionTokenProvider Tokens, ShellApiClient Api, GameInstall Install, GameLauncher Launcher, MapComposer Composer, HousekeepingService Housekeeping)
{
    public static async Task<GameRig> StartAsync(string root, string map, string token, ILogSink log)
    {
        var server = await StandInPlatformServer.StartAsync(Path.Combine(root, "server"));
        string game = Path.Combine(root, "game");
        Directory.CreateDirectory(Path.Combine(game, "Maps"));
        string exe = Path.Combine(game, Localization.Messages.j());
        File.WriteAllText(exe, $"#!/bin/sh\nexec dotnet \"{Path.Combine(AppContext.BaseDirectory, "StandInGame.dll")}\" \"$@\"\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(game, "Maps", "arena.map"), map);
        foreach (string file in new[] { "spawner.xdp", "langmd.mix", "RA2MD.ini", "ddraw.ini", "language.mix" })
        {
            File.WriteAllText(Path.Combine(game, file), file + " content");
        }

        var tokens = new SessionTokenProvider();
        tokens.SetToken(token);
        var api = new ShellApiClient(new HttpClient { BaseAddress = new Uri(server.Url), Timeout = TimeSpan.FromSeconds(10) }, tokens, log, false);
        var install = new GameInstall(game);
        HousekeepingService? housekeeping = null;
        var launcher = new GameLauncher(install, log, () => housekeeping?.OnGameExited());
        var composer = new MapComposer(install, new RulesetManifest(), log, RulesetCatalog.Open(Path.Combine(root, "rulesets"), log));
        housekeeping = new HousekeepingService(install, log, false, null);
        return new GameRig(server, tokens, api, install, launcher, composer, housekeeping);
    }
}

/// <summary>A temporary folder, removed with the test.</summary>
public abstract class TempFolderTest : IDisposable
{
    protected string Root { get; } = Directory.CreateTempSubdirectory("torveno-").FullName;

    public virtual void Dispose()
    {
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
