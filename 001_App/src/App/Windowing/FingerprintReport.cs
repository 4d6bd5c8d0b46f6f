/*
 * Holds one fingerprint: hashes of several install files and of the running executable, a version
 * string, the operating system version and a caller label, all set once through required init
 * properties. One further hash, read and written through GetExtra and SetExtra, stays mutable
 * after construction and starts empty. IsValid checks only that selected fields have the length of
 * a hex SHA-1 digest.
 */
namespace App.Windowing;

public sealed class FingerprintReport
{
    /// <summary>
    /// Because the property is required, every object initializer must set it or the creation does
    /// not compile; the same holds for each required property below.
    /// </summary>
    public required string SourceHash
    {
        get
        {
            return sourceHash;
        }
        init
        {
            sourceHash = value;
        }
    }

    /// <summary>
    /// Returns an empty string until SetExtra is called. BuildReport fills it with the archive
    /// hash.
    /// </summary>
    public string GetExtra()
    {
        return extra;
    }

    /// <summary>
    /// Unlike the init properties, this value can be changed after construction and accepts any
    /// string.
    /// </summary>
    public void SetExtra(string value)
    {
        extra = value;
    }

    public required string ContentHash
    {
        get
        {
            return contentHash;
        }
        init
        {
            contentHash = value;
        }
    }

    public required string ExecutableHash
    {
        get
        {
            return executableHash;
        }
        init
        {
            executableHash = value;
        }
    }

    public required string GameExecutableHash
    {
        get
        {
            return gameExecutableHash;
        }
        init
        {
            gameExecutableHash = value;
        }
    }

    public required string SettingsHash
    {
        get
        {
            return settingsHash;
        }
        init
        {
            settingsHash = value;
        }
    }

    public required string ResourceHash
    {
        get
        {
            return resourceHash;
        }
        init
        {
            resourceHash = value;
        }
    }

    public required string Platform
    {
        get
        {
            return platform;
        }
        init
        {
            platform = value;
        }
    }

    public required string OsVersion
    {
        get
        {
            return osVersion;
        }
        init
        {
            osVersion = value;
        }
    }

    public required string Label
    {
        get
        {
            return label;
        }
        init
        {
            label = value;
        }
    }

    /// <summary>
    /// 40 is the length of a SHA-1 digest in hex. A missing file reported as an empty string
    /// therefore fails this check. Platform must also be exactly 40 characters. GameExecutableHash,
    /// SettingsHash, ResourceHash and Extra are not checked.
    /// </summary>
    public bool IsValid()
    {
        // Checks run left to right and stop at the first field that fails. A null value in any
        // checked property would throw here instead of returning false.
        return SourceHash.Length == 40 && ContentHash.Length == 40 && ExecutableHash.Length == 40 && Platform.Length == 40;
    }

    private readonly string sourceHash;

    private string extra = string.Empty;

    private readonly string contentHash;

    private readonly string executableHash;

    private readonly string gameExecutableHash;

    private readonly string settingsHash;

    private readonly string resourceHash;

    private readonly string platform;

    private readonly string osVersion;

    private readonly string label;
}
