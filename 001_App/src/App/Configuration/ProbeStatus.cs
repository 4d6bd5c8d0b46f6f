/*
 * Enumerates three probe statuses; Ready is zero, so it is the default.
 */
namespace App.Configuration;

public enum ProbeStatus
{
    Ready,
    Stale,
    Broken
}
