namespace App.Windowing;

/// <summary>
/// The outcome of one sync of the payload into the install: the files that failed to apply.
/// </summary>
public sealed class ReplayRecord
{
    private readonly IReadOnlyList<InstalledFile> failures;

    public ReplayRecord(IReadOnlyList<InstalledFile> failures)
    {
        this.failures = failures;
    }

    public IReadOnlyList<InstalledFile> GetFailures() => failures;
}
