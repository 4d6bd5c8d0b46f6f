/*
 * Parses manifest text and admits it only after a fixed chain of checks: the verifier must be
 * ready, then the text must parse, the signature over the canonical text must match, the schema
 * version must be 1, every file path must be a safe relative path and no family glob may hold a
 * parent segment or a path separator. The first check that fails stops the chain. It logs an error
 * through the shared sink and returns null. A manifest that passes every check is logged as
 * accepted and returned.
 */
using System;
using App.Matches;
using App.Windowing;
using Localization;

namespace App.Configuration;

/// <summary>
/// 名册校验器: 解析名册文本,校验签名与 schema 版本,并拒绝含不安全路径的文件条目与文件族。
/// </summary>
public sealed class PackageVerifier
{
    /// <summary>
    /// Supplies the keys and the signature check, and also the static path-safety rule used on file
    /// entries.
    /// </summary>
    private readonly PackageSource source;
    private readonly ILogSink logger;

    public PackageVerifier(PackageSource source, ILogSink logger)
    {
        // Null arguments fail here, so Verify never needs to null-check its collaborators.
        this.source = source ?? throw new ArgumentNullException(Messages.SourceParamName());
        this.logger = logger ?? throw new ArgumentNullException(Messages.LoggerParamName());
    }

    /// <summary>
    /// Readiness only means at least one key is loaded, because a signature cannot be checked
    /// without one.
    /// </summary>
    public bool IsReady => source.HasAnyKey;

    /// <summary>
    /// 解析并校验名册文本;通过时返回已校验的 <see cref="Manifest"/>,否则返回 null 并给出失败原因。
    /// </summary>
    public Manifest? Verify(string text, out string failure)
    {
        if (!IsReady)
        {
            failure = Messages.VerifierNotReady();
            return Fail(failure);
        }
        // Parse sets failure itself, so that reason passes through to the caller unchanged.
        var manifest = Manifest.Parse(text, out failure);
        if (manifest == null)
        {
            return Fail(failure);
        }
        // The signature covers the canonical text rather than the raw input, so formatting
        // differences in the fetched text do not change what is verified.
        if (!source.VerifySignature(manifest.KeyId, manifest.ToCanonicalText(), manifest.Signature, out var reason, out var detail))
        {
            // The caller's failure holds only the prefix and reason. The key id or the detail text
            // goes only into the logged message built below.
            failure = Messages.SignatureInvalidPrefix() + reason;
            string message;
            // An unknown-key reason gets the manifest's key id appended, and any other reason gets
            // the source's detail when there is one.
            if (reason == Messages.UnknownKeyReason())
            {
                message = failure + Messages.OpenParen() + manifest.KeyId + Messages.CloseParen();
            }
            else if (detail != null)
            {
                message = failure + Messages.DetailSeparator() + detail;
            }
            else
            {
                message = failure;
            }
            return Fail(message);
        }
        // Only schema 1 is accepted. The log line shows the version received and the one expected.
        if (manifest.SchemaVersion != 1)
        {
            failure = Messages.UnsupportedSchema();
            return Fail(failure + Messages.SchemaGotPrefix() + manifest.SchemaVersion + Messages.ListSeparator() + Messages.SchemaExpectedPrefix() + 1 + Messages.CloseParen());
        }
        foreach (var entry in manifest.Files)
        {
            if (!PackageSource.IsSafeRelativePath(entry.Path))
            {
                failure = Messages.UnsafeFilePath();
                return Fail(failure + Messages.QuotedPathPrefix() + entry.Path + Messages.QuoteMark());
            }
        }
        foreach (var family in manifest.Families)
        {
            // Globs are checked with ordinal substring tests instead of the path-safety rule. A
            // glob may still use wildcards, but it cannot leave its folder or name a subfolder.
            if (family.Glob.Contains(Messages.ParentSegment(), StringComparison.Ordinal) || family.Glob.Contains('/', StringComparison.Ordinal) || family.Glob.Contains('\\', StringComparison.Ordinal))
            {
                failure = Messages.UnsafeFamilyGlob();
                return Fail(failure + Messages.QuotedPathPrefix() + family.Glob + Messages.QuoteMark());
            }
        }
        logger.WriteInfo(Messages.AcceptedRevisionPrefix() + manifest.Revision + Messages.AcceptedKeyLabel() + manifest.KeyId + Messages.AcceptedKeyEnd() + Messages.AcceptedFilesLabel() + manifest.Files.Count + Messages.AcceptedFamiliesLabel() + manifest.Families.Count + Messages.AcceptedSuffix());
        // On success failure is set to an empty string, never null, so callers can always read it.
        failure = string.Empty;
        return manifest;
    }

    /// <summary>
    /// Returns null so each failed check can end with a single `return Fail(...)`.
    /// </summary>
    private Manifest? Fail(string message)
    {
        logger.WriteError(Messages.RejectedPrefix() + message, null);
        return null;
    }
}
