/*
 * Decides whether a URI or host may receive the shell's session credentials, and exposes fixed API
 * and CDN host lists and base URLs. IsTrustedUri refuses null or relative URIs, accepts a host
 * equal to or ending with two Messages-supplied values, and otherwise defers to IsTrustedHost.
 * That method checks further Messages-supplied names, then parses the host as an IP literal:
 * loopback and the IPv4 10/8, 172.16/12, 192.168/16 and 169.254/16 ranges pass, and everything
 * else fails.
 */
using Localization;

namespace App.Configuration;

/// <summary>Central place for platform base hosts referenced from shell code.</summary>
public static class TrustedHosts
{
    public static System.Collections.Generic.IReadOnlyList<string> ApiHosts()
    {
        return ApiHostList;
    }

    public static System.Collections.Generic.IReadOnlyList<string> CdnHosts()
    {
        return CdnHostList;
    }
    /// <summary>Apex domain.</summary>
    public const string Domain = "platform.example";

    /// <summary>Platform control plane (<c>api.<see cref="Domain"/></c>).</summary>
    public const string ApiBaseUrl = "https://api.platform.example";

    /// <summary>Object storage / map download CDN.</summary>
    public const string CdnBaseUrl = "https://cdn.platform.example";

    /// <summary>
    /// Platform-owned hosts the shell may call with its session credentials.
    /// </summary>
    public static bool IsTrustedUri(System.Uri uri)
    {
        // A relative Uri has no Host, and reading it throws, so null and relative inputs are
        // refused before the host is examined.
        if (uri == null || !uri.IsAbsoluteUri)
        {
            return false;
        }

        string host = uri.Host;
        // Both checks compare ordinally ignoring case, so host casing does not matter; a match
        // here skips the IsTrustedHost checks.
        if (host.Equals(Messages.Nx(), System.StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(Messages.NY(), System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return IsTrustedHost(host);
    }

    /// <summary>
    /// False for public downloads; true for platform hosts and private address literals.
    /// </summary>
    public static bool IsTrustedHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        if (host.Equals(Messages.Ny(), System.StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(Messages.NZ(), System.StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(Messages.Nz(), System.StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(Messages.nA(), System.StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(Messages.na(), System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any host that is neither a listed name nor an IP literal ends here as untrusted.
        if (!System.Net.IPAddress.TryParse(host, out System.Net.IPAddress? address) || address == null)
        {
            return false;
        }

        if (System.Net.IPAddress.IsLoopback(address))
        {
            return true;
        }

        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return false;
        }

        byte[] bytes = address.GetAddressBytes();
        return bytes[0] switch
        {
            10 => true,
            172 => bytes[1] is >= 16 and <= 31,
            192 => bytes[1] == 168,
            169 => bytes[1] == 254,
            _ => false,
        };
    }

    private static readonly System.Collections.Generic.IReadOnlyList<string> ApiHostList = new[]
    {
        Messages.nB(),
        Messages.nb(),
    };

    private static readonly System.Collections.Generic.IReadOnlyList<string> CdnHostList = new[]
    {
        Messages.nC(),
        Messages.nc(),
    };
}
