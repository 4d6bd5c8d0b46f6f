/*
 * Enumerates three tunnel list origins; None is zero, so it is the default.
 */
#pragma warning disable CA1027
namespace TorveNo.Shell.Core.Net;

public enum TunnelListOrigin
{
    None,
    Api,
    Cache,
}
