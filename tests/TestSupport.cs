using System.Text;
using App.Configuration;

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

internal static class StandInGameInstall
{
    /// <summary>Installs the stand-in game (stubs/Game) in a game folder under the executable name GameInstall expects.</summary>
    public static void Into(string gameFolder)
    {
        Directory.CreateDirectory(gameFolder);
        string exe = Path.Combine(gameFolder, Localization.Messages.j());
        File.WriteAllText(exe, $"#!/bin/sh\nexec dotnet \"{Path.Combine(AppContext.BaseDirectory, "StandInGame.dll")}\" \"$@\"\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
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
