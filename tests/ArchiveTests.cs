using System.Text;
using System.Text.Json;
using App.Services;
using App.Windowing;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace TorveNo.Tests;

/// <summary>Jobs 23-25: game archives (Blowfish-keyed), decompression, and the error-report JSON.</summary>
public sealed class ArchiveTests : TempFolderTest
{
    private static byte[] Bytes(string text) => Encoding.ASCII.GetBytes(text);

    private static void U16(List<byte> to, int value) => to.AddRange(BitConverter.GetBytes((ushort)value));

    private static void U32(List<byte> to, uint value) => to.AddRange(BitConverter.GetBytes(value));

    /// <summary>The archive header (count, body size) and index, then the body, for these named entries.</summary>
    private static (List<byte> Index, List<byte> Body) Layout((string Name, byte[] Data)[] entries)
    {
        var index = new List<byte>();
        var body = new List<byte>();
        U16(index, entries.Length);
        U32(index, (uint)entries.Sum(e => e.Data.Length));
        foreach ((string name, byte[] data) in entries)
        {
            U32(index, CryptoHelpers.ComputeNameHash(name));
            U32(index, (uint)body.Count);
            U32(index, (uint)data.Length);
            body.AddRange(data);
        }

        return (index, body);
    }

    private static byte[] Plain(params (string, byte[])[] entries)
    {
        (List<byte> index, List<byte> body) = Layout(entries);
        return [.. index, .. body];
    }

    /// <summary>A keyed archive: flags, 80 bytes of key material, the index enciphered by BouncyCastle's Blowfish, the body.</summary>
    private static byte[] Keyed(params (string, byte[])[] entries)
    {
        (List<byte> index, List<byte> body) = Layout(entries);
        while (index.Count % 8 != 0)
        {
            index.Add(0);
        }

        byte[] material = new byte[80];
        new Random(7).NextBytes(material);
        var blowfish = new BlowfishEngine();
        blowfish.Init(true, new KeyParameter(CryptoHelpers.ExpandKeyMaterial(material)));
        byte[] sealedIndex = new byte[index.Count];
        for (int i = 0; i < index.Count; i += 8)
        {
            blowfish.ProcessBlock(index.ToArray(), i, sealedIndex, i);
        }

        var archive = new List<byte>();
        U32(archive, 0x20000);
        return [.. archive, .. material, .. sealedIndex, .. body];
    }

    [Fact]
    public void ResourceBundle_ReadsKeyedPlainAndNestedArchives_InLoadOrder()
    {
        File.WriteAllBytes(Path.Combine(Root, "ra2.mix"), Keyed(("rules.ini", Bytes("ra2 rules")), ("art.ini", Bytes("art"))));
        File.WriteAllBytes(Path.Combine(Root, "cache.mix"), Plain(("rules.ini", Bytes("cache rules")), ("cache.ini", Bytes("cached"))));
        File.WriteAllBytes(Path.Combine(Root, "language.dat"), Plain(("langmd01.dat", Plain(("tips.csf", Bytes("tips")))), ("langmd03.dat", Plain(("intro.csf", Bytes("intro"))))));

        var bundle = new ResourceBundle(Root);

        (string? source, byte[]? data) = bundle.FindEntry("RULES.INI");
        Assert.Equal("ra2.mix", source);
        Assert.Equal("ra2 rules", Encoding.ASCII.GetString(data!));
        Assert.Equal("art", Encoding.ASCII.GetString(bundle.GetBytes("art.ini")!));
        Assert.Equal("cached", Encoding.ASCII.GetString(bundle.GetBytes("cache.ini")!));
        Assert.Equal("language.dat/langmd01.dat", bundle.FindEntry("tips.csf").SourceFileName);
        Assert.Equal("language.dat/langmd03.dat", bundle.FindEntry("intro.csf").SourceFileName);
        Assert.Null(bundle.GetBytes("absent.ini"));
        Assert.Contains("thememd.mix", bundle.GetMissingNames());
        Assert.Contains("language.dat/langmd02.dat", bundle.GetMissingNames());
    }

    private static byte[] Chunk(int rawSize, params byte[] compressed) =>
        [(byte)compressed.Length, (byte)(compressed.Length >> 8), (byte)rawSize, (byte)(rawSize >> 8), .. compressed];

    [Fact]
    public void UnpackChunks_DecodesLzo1xAndPacketStreams_AndRefusesBadOnes()
    {
        // "abc", then a match of 6 from 3 back; "hello" as one literal run; each ends with the end marker.
        byte[] lzo = [.. Chunk(9, 20, (byte)'a', (byte)'b', (byte)'c', 0xA8, 0x00, 0x11, 0x00, 0x00),
                      .. Chunk(5, 22, (byte)'h', (byte)'e', (byte)'l', (byte)'l', (byte)'o', 0x11, 0x00, 0x00)];
        Assert.Equal("abcabcabchello", Encoding.ASCII.GetString(Decompressor.UnpackChunks(lzo, 14, true)!));
        Assert.Equal("abcabcabchello", Encoding.ASCII.GetString(Decompressor.UnpackChunks(lzo, 0, true)!));
        Assert.Null(Decompressor.UnpackChunks(lzo, 20, true));

        // Literal "xyz", 3 bytes from 3 back, "!" twice, 3 bytes from position 0, end.
        byte[] packets = Chunk(11, 0x83, (byte)'x', (byte)'y', (byte)'z', 0x00, 0x03, 0xFE, 0x02, 0x00, (byte)'!', 0xC0, 0x00, 0x00, 0x80);
        Assert.Equal("xyzxyz!!xyz", Encoding.ASCII.GetString(Decompressor.UnpackChunks(packets, 11, false)!));
        Assert.Null(Decompressor.UnpackChunks(Chunk(3, 0x00, 0x05), 3, false));
    }

    [Fact]
    public void DecodeBase64Pairs_JoinsNumberedFragmentsFirst_AndRestoresPadding()
    {
        var fragments = new Fragments([new("2", "bG8g"), new("tail", "bGQ"), new("1", "aGVs"), new("3", " d29y ")]);
        Assert.Equal("hello world", Encoding.ASCII.GetString(Decompressor.DecodeBase64Pairs(fragments, "1")));
        Assert.Empty(Decompressor.DecodeBase64Pairs(new Fragments([new("1", "a")]), "1"));
    }

    private sealed class Fragments(IReadOnlyList<KeyValuePair<string, string>> all) : IFragmentReader
    {
        public IReadOnlyList<KeyValuePair<string, string>> ReadFragments(string firstFragment) => all;
    }

    [Fact]
    public void ReportBuilder_LimitsTheReport_DroppingChecksFirst()
    {
        var trace = new PreflightTrace
        {
            Phase = "files", Verdict = "not_ready", Attempt = 2, Passed = ["clock"], Failed = ["ra2.mix"],
            Checks = [new PreflightCheck("clock", "passed"), new PreflightCheck("ra2.mix", "missing", Required: true, SizeBytes: 10)],
        };
        var snapshot = new ProvenanceSnapshot { Source = "manifest", Files = ["ra2.mix", "ra2md.mix"], Missing = [new MissingFile("game/ra2.mix", "missing")] };

        string full = ReportBuilder.BuildLimitedJson(trace, null, snapshot)!;
        JsonElement report = JsonDocument.Parse(full).RootElement.GetProperty("game_environment");
        Assert.Equal("preflight_not_ready", report.GetProperty("kind").GetString());
        Assert.Equal("ra2.mix", Assert.Single(report.GetProperty("checks").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal(2, report.GetProperty("snapshot").GetProperty("file_count").GetInt32());

        JsonElement compact = JsonDocument.Parse(ReportBuilder.BuildLimitedJson(trace, null, snapshot, null, full.Length - 1)!).RootElement.GetProperty("game_environment");
        Assert.True(compact.GetProperty("truncated").GetBoolean());
        Assert.False(compact.TryGetProperty("checks", out _));
        Assert.Null(ReportBuilder.BuildLimitedJson(trace, null, snapshot, null, 50));
        Assert.Null(ReportBuilder.BuildLimitedJson(null));
    }

    [Fact]
    public void MergeJson_KeepsTheFirstValueOfAKey_AndFallsBackWhenItCannotMerge()
    {
        Assert.Equal("""{"a":1,"b":3}""", ReportBuilder.MergeJson("""{"a":1}""", """{"a":2,"b":3}"""));
        Assert.Equal("[1]", ReportBuilder.MergeJson("[1]", """{"b":3}"""));
        Assert.Equal("""{"b":3}""", ReportBuilder.MergeJson("""{"a":"long enough"}""", """{"b":3}""", 20));
        Assert.Equal("""{"b":3}""", ReportBuilder.MergeJson("  ", """{"b":3}"""));
    }

    [Fact]
    public void BuildSummary_NamesTwelveMissingFilesAndCountsTheRest()
    {
        var snapshot = new ProvenanceSnapshot { Files = ["a"], Missing = [.. Enumerable.Range(1, 15).Select(i => new MissingFile($"game/f{i}.mix", "missing"))] };
        string summary = ReportBuilder.BuildSummary(snapshot);
        Assert.Contains("f12.mix (missing), and 3 more", summary);
        Assert.DoesNotContain("f13.mix", summary);
    }
}
