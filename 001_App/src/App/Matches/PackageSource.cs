/*
 * Verifies signed update manifests. Parse turns raw JSON into an UpdatePackage, and Validate
 * checks the package's ECDSA SHA-256 signature over its canonical payload, using a public key
 * looked up by the package's key id. IsSafeRelativePath screens relative paths independently of
 * the signature checks. Keys come from an injected map of id to base64 SPKI or, when none is
 * given, from a single built-in entry. Most failures are logged as "[AutoUpdate]" errors and
 * reported through out strings and null or false return values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Configuration;
using TorveNo.Shell.Core.Contracts;

namespace App.Matches;

/// <summary>
/// 校验已签名的客户端更新清单。
/// </summary>
public sealed class PackageSource
{
    /// <summary>内建公钥 id。</summary>
    public const string KeySetId = "ic-2026-a";

    /// <summary>
    /// ic-2026-a SPKI P-256 公钥（base64 DER）。
    /// </summary>
    private const string DefaultPublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEECJqzW7J6O0wLAQUxxXIH29HTgxkZv+/Vsq+dLLkyCRbvg7ww3oiz30V7BbTn1ztBSkK3bLji2hDoTw7Dz5pnw==";

    private readonly IReadOnlyDictionary<string, string> _keys;
    private readonly ILogSink _log;

    public PackageSource(ILogSink logSink, IReadOnlyDictionary<string, string>? keys = null)
    {
        _log = logSink;
        // Passing a dictionary replaces the built-in key entirely; lookups then use that
        // dictionary's own comparer, while the default map matches ids case-sensitively.
        _keys = keys ?? new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [KeySetId] = DefaultPublicKeyBase64,
        };
    }

    /// <summary>是否至少配置了一个非空公钥。</summary>
    public bool HasAnyKey =>
        _keys.Values.Any(p => !string.IsNullOrWhiteSpace(p));

    /// <summary>
    /// 反序列化、签名验证并校验已签名的清单字符串。失败时写入日志并返回 null，而不是抛出异常。
    /// </summary>
    public UpdatePackage? Parse(string rawJson, out string failure)
    {
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            failure = "Auto-update manifest payload was empty.";
            Log(failure);
            return null;
        }

        UpdatePackage? signed;
        try
        {
            // Only JsonException is caught here, so any other exception from deserialization
            // propagates to the caller.
            signed = JsonSerializer.Deserialize<UpdatePackage>(rawJson, PlatformJson.Options);
        }
        catch (JsonException ex)
        {
            failure = "Auto-update manifest was not valid JSON.";
            Log(failure + " " + ex.Message);
            return null;
        }

        // Deserialize yields null for the JSON literal "null", which is reported the same way as a
        // blank payload.
        if (signed is null)
        {
            failure = "Auto-update manifest payload was empty.";
            Log(failure);
            return null;
        }

        if (!Validate(signed, out failure))
        {
            return null;
        }

        return signed;
    }

    public bool Validate(UpdatePackage package, out string failure)
    {
        ArgumentNullException.ThrowIfNull(package, nameof(package));
        // The signature is checked against the exact string CanonicalPayload returns, encoded as
        // UTF-8, so that string must match byte for byte what the signer signed.
        if (!VerifySignature(package.KeyId, package.CanonicalPayload(), package.Signature,
                out var code, out var reason))
        {
            failure = "Auto-update manifest didn't pass signature verification: " + code;
            var detail = reason is null ? failure : $"{failure} {reason}";
            // For an unknown key, the logged detail names the key id, while failure still carries
            // the code, e.g. "...verification: manifest_signature_key_unknown".
            if (code == "manifest_signature_key_unknown")
            {
                detail = "Auto-update manifest is signed with an unknown key "
                    + package.KeyId + ".";
            }

            // Log always returns false, so this reports the failure.
            return Log(detail);
        }

        _log.WriteInfo("Using signed update manifest " + package.Version + ", key=" + package.KeyId);
        failure = string.Empty;
        return true;
    }

    public bool VerifySignature(
        string keyId,
        string canonical,
        string signature,
        out string failure,
        out string? reason)
    {
        ArgumentNullException.ThrowIfNull(canonical, nameof(canonical));
        reason = null;
        if (string.IsNullOrWhiteSpace(signature))
        {
            failure = "manifest_signature_missing";
            return false;
        }

        // A null keyId is looked up as the empty string, and a configured but blank key is treated
        // the same as a missing one.
        if (_keys.TryGetValue(keyId ?? string.Empty, out var publicBase64) == false
            || string.IsNullOrWhiteSpace(publicBase64))
        {
            failure = "manifest_signature_key_unknown";
            return false;
        }

        byte[] sigBytes;
        byte[] spki;
        try
        {
            // Both decodes share one try block, so a malformed configured key is also reported as
            // manifest_signature_corrupt.
            sigBytes = Convert.FromBase64String(signature);
            spki = Convert.FromBase64String(publicBase64);
        }
        catch (FormatException)
        {
            failure = "manifest_signature_corrupt";
            return false;
        }

        var canonicalBytes = Encoding.UTF8.GetBytes(canonical);

        try
        {
            using var ecdsa = ECDsa.Create();
            // Bad DER here throws CryptographicException, which is caught below as invalid with
            // its message as reason. This VerifyData overload expects the IEEE P1363 r||s form,
            // which is 64 bytes for P-256, not DER.
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            if (!ecdsa.VerifyData(canonicalBytes, sigBytes, HashAlgorithmName.SHA256))
            {
                failure = "manifest_signature_invalid";
                return false;
            }
        }
        catch (CryptographicException ex)
        {
            failure = "manifest_signature_invalid";
            reason = ex.Message;
            return false;
        }

        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// 路径安全：带有 .. 段或绝对路径的相对路径被拒绝，而不是钳位。
    /// </summary>
    public static bool IsSafeRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        if (relativePath.StartsWith('/') || relativePath.StartsWith('\\'))
        {
            return false;
        }

        // 反斜杠和正斜杠都作为分隔符处理。
        if (relativePath.Length >= 2 && relativePath[1] == ':')
        {
            return false; // C:other-file 之类的根形式
        }

        // Splitting on both separators makes "a//b", "a/" and "./a" produce empty or "." segments,
        // which are rejected.
        var segments = relativePath.Split('/', '\\');
        foreach (var segment in segments)
        {
            if (segment.Length == 0 || segment == ".." || segment == ".")
            {
                return false;
            }

            // The invalid characters depend on the platform; on Unix, for example, ':' is allowed.
            if (segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }
        }

        return true;
    }

    private bool Log(string message)
    {
        _log.WriteError("[AutoUpdate] " + message, null);
        return false;
    }
}
