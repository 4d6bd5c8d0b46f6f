namespace App.Matches;

/// <summary>
/// Returns false when the merge did not happen; cancellation flows through the token.
/// </summary>
public interface IMerger
{
    Task<bool> TryMergeAsync(PackageEntry entry, string targetPath, CancellationToken cancellationToken);
}
