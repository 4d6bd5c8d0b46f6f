namespace App.Configuration;

/// <summary>
/// When the rulesets are wiped; named in the wipe's log line.
/// </summary>
public enum WipeReason
{
    Startup,
    Exit,
}
