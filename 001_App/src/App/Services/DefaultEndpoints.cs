namespace App.Services;

/// <summary>
/// The built-in STUN endpoints, used when the platform's tunnel options list none.
/// </summary>
public static class DefaultEndpoints
{
    private static readonly HostEndpoint[] Endpoints =
    {
        new("stun1.platform.example", HostEndpoint.DefaultPort),
        new("stun2.platform.example", HostEndpoint.DefaultPort),
    };

    public static IReadOnlyList<HostEndpoint> Get() => Endpoints;
}
