/*
 * Holds a host and port as a value type, parsed from host:port text with a fallback port and
 * compared field by field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Localization;

namespace App.Services;

/// <summary>
/// <c>host:port</c> endpoint.
/// </summary>
public readonly struct HostEndpoint : IEquatable<HostEndpoint>
{
public const int DefaultPort = 3478;

public HostEndpoint(string host, int port)
{
Host = host;
Port = port;
}

public string Host { get; init; }

public int Port { get; init; }

public static HostEndpoint Parse(string? text)
{
    // Null input becomes empty text, which yields an empty host with DefaultPort.
    string trimmed = (text ?? string.Empty).Trim();
    // The last colon is used, so "a:b:80" gives host "a:b" and port 80.
    int colon = trimmed.LastIndexOf(':');
    if (colon >= 0
        && int.TryParse(trimmed.AsSpan(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
    {
        return new HostEndpoint(trimmed[..colon], port);
    }

    // Also reached when the text after the colon is not an integer: "h:x" becomes host "h:x" with
    // port 3478.
    return new HostEndpoint(trimmed, DefaultPort);
}

public override string ToString() => $"{Host}{Messages.eo()}{Port}";

public static bool operator !=(HostEndpoint left, HostEndpoint right)
{
    return !(left == right);
}

public static bool operator ==(HostEndpoint left, HostEndpoint right)
{
    return left.Equals(right);
}

public override int GetHashCode()
{
    // Endpoints that are equal under Equals hash alike; a null Host hashes as zero.
    return (EqualityComparer<string>.Default.GetHashCode(Host) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(Port);
}

public override bool Equals(object? obj)
{
    return obj is HostEndpoint other && Equals(other);
}

public bool Equals(HostEndpoint p)
{
    // Default string equality is ordinal, so host names differing only in case are unequal.
    return EqualityComparer<string>.Default.Equals(Host, p.Host)
           && EqualityComparer<int>.Default.Equals(Port, p.Port);
}

public void Deconstruct(out string host, out int port)
{
    host = Host;
    port = Port;
}
}
