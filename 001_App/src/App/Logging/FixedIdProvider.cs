/*
 * Returns the string given at construction on every call, with no lookup or caching.
 */
using App.Configuration;

namespace App.Logging;

/// <summary>返回构造时给定的固定 id。</summary>
public sealed class FixedIdProvider : IVersionSource
{
    private readonly string id;

    public FixedIdProvider(string id)
    {
        this.id = id;
    }

    public string GetVersion()
    {
        return id;
    }
}
