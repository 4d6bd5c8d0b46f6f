using App.Configuration;
namespace App.Clocks;
public sealed class SessionTokenProvider : IStringProvider
{
    /// <summary>
    /// Volatile so a token set on one thread is seen by readers on other threads without a lock.
    /// </summary>
    private volatile string? token;
    public void SetToken(string value)
    {
        this.token = value;
    }
    public Guid? UserId => JwtReader.GetUserId(this.token);
    /// <summary>The token's session ("sid"), the player a match's queued result is filed under; null without one.</summary>
    public Guid? SessionId => JwtReader.GetSessionId(this.token);
    public ValueTask<string?> ReadTextAsync(CancellationToken cancellation = default)
    {
        // Returns whatever token is current, null if SetToken was never called.
        return ValueTask.FromResult(this.token);
    }
}
