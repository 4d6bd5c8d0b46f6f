// STAND-IN for the game (gamemd with its spawner), which is not rebuilt here. The shell's GameLauncher
// starts it in the game folder, installed under the game executable's name (gamemd.exe: a script that
// runs `dotnet StandInGame.dll "$@"`). It reads the launch plan the shell wrote there (spawn.ini) and,
// from it, says hello to the match's tunnel ([Tunnel] Ip and Port: one UDP datagram holding [Settings]
// Name) and writes what the game leaves behind for the shell:
// - debug.log, the game log LogParser reads: frame syncs, a defeat line for each loser, one block per
//   player ("Name: Winner" or "Name: Loser" with Kills, Lost, Built and Score), the average FPS;
// - Replays/game_<GameID>.results and Replays/spawn.results, the results file GameResultFile reads
//   (80 bytes: "ICRS", then int32 player count, local slot, winner slot, frames, checksum);
// - when [Settings] Record=True, Replays/game_<GameID>.icx, and Replays/replay.icx unless a replay to
//   watch is already there: a replay ReplayParser and ReplayArchive read ("ICVFY", version, players,
//   seed, record count, then one deflated record per player);
// then exits with [Settings] ExitCode, or 0. Without a plan it writes nothing and exits with 2.
// The players are [Players] Player<slot> in slot order, else [Settings] Name then each [Other<n>] Name;
// the local slot is [Settings] Name's (-1 for a spectator), the winner's slot is Seed mod the player
// count, and the frames and stats follow from the seed.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

string planPath = Path.Combine(Environment.CurrentDirectory, "spawn.ini");
if (!File.Exists(planPath))
{
    Console.Error.WriteLine($"stand-in game: no launch plan at {planPath}");
    return 2;
}

var plan = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
Dictionary<string, string>? section = null;
foreach (string raw in File.ReadAllLines(planPath))
{
    string line = raw.Trim();
    if (line.StartsWith('[') && line.EndsWith(']'))
    {
        plan[line[1..^1]] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
    else if (section is not null && line.IndexOf('=') is > 0 and int equals)
    {
        section[line[..equals]] = line[(equals + 1)..];
    }
}

string Get(string sectionName, string key, string fallback = "") =>
    plan.TryGetValue(sectionName, out var values) && values.TryGetValue(key, out var value) ? value : fallback;

string name = Get("Settings", "Name");
int gameId = int.Parse(Get("Settings", "GameID", "0"));
int seed = int.Parse(Get("Settings", "Seed", "0"));
bool spectator = bool.Parse(Get("Settings", "IsSpectator", "False"));
if (IPAddress.TryParse(Get("Tunnel", "Ip"), out IPAddress? tunnelIp) && int.TryParse(Get("Tunnel", "Port"), out int tunnelPort))
{
    using var udp = new UdpClient(tunnelIp.AddressFamily);
    udp.Send(Encoding.UTF8.GetBytes(name), new IPEndPoint(tunnelIp, tunnelPort));
}
List<string> players = plan.TryGetValue("Players", out var slots) && slots.Count > 0
    ? slots.OrderBy(slot => int.Parse(slot.Key["Player".Length..])).Select(slot => slot.Value).ToList()
    : [name, .. plan.Keys.Where(key => key.StartsWith("Other", StringComparison.OrdinalIgnoreCase)).Order().Select(key => Get(key, "Name"))];
int local = spectator ? -1 : players.IndexOf(name);
int winner = players.Count == 0 ? -1 : Math.Abs(seed) % players.Count;
int frames = 600 + Math.Abs(seed) % 5400;

var log = new StringBuilder();
for (int frame = 60; frame <= frames; frame += frames / 4)
{
    foreach (string player in players)
    {
        log.Append($"FRAMESYNC packet from {player}. Frame = {frame}\n");
    }
}
for (int slot = 0; slot < players.Count; slot++)
{
    if (slot != winner)
    {
        log.Append($"MPlayer_Defeated: frame {frames - players.Count + slot}, house id {slot}\n");
    }
}
log.Append($"Game loop finished. Average FPS = {30 + Math.Abs(seed) % 31}\n");
for (int slot = 0; slot < players.Count; slot++)
{
    log.Append($"{players[slot]}: {(slot == winner ? "Winner" : "Loser")}\n");
    log.Append($"  Kills: {(slot + 1) * 7 + Math.Abs(seed) % 10}\n  Lost: {(slot + 2) * 3}\n  Built: {(slot + 1) * 11}\n  Score: {(slot == winner ? 1000 : 400) + slot}\n");
}
File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "debug.log"), log.ToString());

string replays = Path.Combine(Environment.CurrentDirectory, "Replays");
Directory.CreateDirectory(replays);
byte[] results = new byte[80];
"ICRS"u8.CopyTo(results);
BinaryPrimitives.WriteInt32LittleEndian(results.AsSpan(4), players.Count);
BinaryPrimitives.WriteInt32LittleEndian(results.AsSpan(8), local);
BinaryPrimitives.WriteInt32LittleEndian(results.AsSpan(12), winner);
BinaryPrimitives.WriteInt32LittleEndian(results.AsSpan(16), frames);
BinaryPrimitives.WriteUInt32LittleEndian(results.AsSpan(20), File.ReadAllBytes(planPath).Aggregate(2166136261u, (hash, b) => (hash ^ b) * 16777619u));
File.WriteAllBytes(Path.Combine(replays, $"game_{gameId}.results"), results);
File.WriteAllBytes(Path.Combine(replays, "spawn.results"), results);

if (bool.Parse(Get("Settings", "Record", "False")))
{
    var replay = new MemoryStream();
    replay.Write("ICVFY"u8);
    replay.WriteByte(1);
    replay.Write(BitConverter.GetBytes((ushort)players.Count));
    replay.Write(BitConverter.GetBytes(seed));
    replay.Write(BitConverter.GetBytes((uint)players.Count));
    for (int slot = 0; slot < players.Count; slot++)
    {
        var record = new MemoryStream();
        using (var deflate = new DeflateStream(record, CompressionLevel.Optimal, leaveOpen: true))
        {
            deflate.Write(Encoding.UTF8.GetBytes($"{slot}:{players[slot]}:{frames}"));
        }
        replay.Write(BitConverter.GetBytes((uint)record.Length));
        replay.Write(record.ToArray());
    }
    File.WriteAllBytes(Path.Combine(replays, $"game_{gameId}.icx"), replay.ToArray());
    string recording = Path.Combine(replays, "replay.icx");
    if (!File.Exists(recording))
    {
        File.WriteAllBytes(recording, replay.ToArray());
    }
}

return int.Parse(Get("Settings", "ExitCode", "0"));
