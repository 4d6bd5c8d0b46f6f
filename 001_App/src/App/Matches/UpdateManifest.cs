/*
 * Data model for a client update manifest, bound by System.Text.Json to snake_case property names.
 * Each property defaults to an empty string or empty list when its field is missing from the JSON,
 * so absent fields never leave nulls.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace App.Matches;

/// <summary>
/// 客户端更新清单模型。描述整包客户端文件的落位，而不是只更新一个 EXE。
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("install_root")]
    public string InstallRoot { get; init; } = string.Empty;

    [JsonPropertyName("staged_files_root")]
    public string StagedFilesRoot { get; init; } = string.Empty;

    [JsonPropertyName("files")]
    public IReadOnlyList<string> Files { get; init; } = [];

    [JsonPropertyName("delete")]
    public IReadOnlyList<string> DeletePaths { get; init; } = [];

    [JsonPropertyName("relaunch_executable")]
    public string RelaunchExecutable { get; init; } = string.Empty;
}
