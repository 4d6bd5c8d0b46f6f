namespace App.Windowing;

/// <summary>One pass of the game-environment checks: where it stopped, what passed and failed, and why.</summary>
public sealed class PreflightTrace
{
    public string? Phase { get; init; }

    public string? Verdict { get; init; }

    public int Attempt { get; init; }

    public IReadOnlyList<string> Passed { get; init; } = [];

    public IReadOnlyList<string> Failed { get; init; } = [];

    public bool ManifestVerified { get; init; }

    public string? ManifestUrl { get; init; }

    public bool CacheValid { get; init; }

    public bool Offline { get; init; }

    public IReadOnlyList<string> MissingKinds { get; init; } = [];

    public IReadOnlyList<string> SkippedKinds { get; init; } = [];

    public string? Reason { get; init; }

    public IReadOnlyList<PreflightCheck> Checks { get; init; } = [];
}

/// <summary>One check of a <see cref="PreflightTrace"/>; Status "passed" is left out of reports.</summary>
public sealed record PreflightCheck(string Name,
                                    string Status,
                                    string? Detail = null,
                                    string? Expected = null,
                                    string? Actual = null,
                                    bool Required = false,
                                    long? SizeBytes = null,
                                    long? PresentSizeBytes = null,
                                    string? ReasonCode = null);

/// <summary>Where the game files came from, and which of them are missing.</summary>
public sealed class ProvenanceSnapshot
{
    public bool RemoteFetched { get; init; }

    public string? Source { get; init; }

    public bool Verified { get; init; }

    public IReadOnlyList<string> Files { get; init; } = [];

    public IReadOnlyList<MissingFile> Missing { get; init; } = [];

    public string? Note { get; init; }
}

/// <summary>A file the snapshot expected and did not find, with why.</summary>
public sealed record MissingFile(string Path, string Reason);
