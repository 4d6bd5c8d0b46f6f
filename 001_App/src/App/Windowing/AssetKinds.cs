/*
 * Defines five partition name constants. IsAssetKind compares a kind string with ordinal equality
 * against five values from Messages, not against these constants.
 */
using Localization;

namespace App.Windowing;

/// <summary>
/// 远端游戏文件分区名: rules / terrain / art / engine / none。
/// </summary>
public static class AssetKinds
{
    public const string RulesKind = "rules";
    public const string TerrainKind = "terrain";
    public const string ArtKind = "art";
    public const string EngineKind = "engine";
    public const string NoneKind = "none";

    /// <summary>判定给定的 kind 值是否属于需要单独处理的资源分区。</summary>
    public static bool IsAssetKind(string kind) =>
        kind == Messages.AssetKindRules() || kind == Messages.AssetKindTerrain()
        || kind == Messages.AssetKindArt() || kind == Messages.AssetKindEngine() || kind == Messages.AssetKindNone();
}
