/*
 * Builds a stable machine id on Windows from up to three sources, each read on its own: the
 * registry machine GUID, one chosen network MAC and the system drive's format and size. Each
 * source that yields a non-blank value becomes one labelled part. The parts are joined with '|'
 * and hashed with SHA-1 into 40 lowercase hex chars. Only when all three sources come back empty
 * does a random id kept in the state directory stand in for them. The first result is cached for
 * the life of the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using App.Configuration;
using Localization;

namespace App.Logging;

/// <summary>
/// 机 id 来源: 由注册表 MachineGuid、首个物理网卡 MAC 与系统盘信息拼接后取 sha1-hex;
/// 三者都取不到时,退回 state 目录下持久化的随机 id。结果在实例内缓存。
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MachineIdProvider : IVersionSource
{
    private const string machineIdFile = "machine-id";
    private readonly string stateDir;
    /// <summary>
    /// Set on the first GetVersion call, so later calls skip all registry, network and disk reads.
    /// </summary>
    private string? cached;

    /// <param name="stateDir">state 目录绝对路径。</param>
    public MachineIdProvider(string stateDir)
    {
        this.stateDir = stateDir;
    }

    public string GetVersion()
    {
        if (cached != null)
        {
            return cached;
        }
        // Adding or losing any one source changes the joined text and therefore the hash. For
        // example, a machine whose MAC cannot be read yields a different id than it does when the
        // MAC is readable.
        var parts = new List<string>(3);
        var guid = ReadMachineGuid();
        if (!string.IsNullOrWhiteSpace(guid))
        {
            parts.Add(Messages.MachineGuidPrefix() + guid);
        }
        var mac = ReadPrimaryMac();
        if (!string.IsNullOrWhiteSpace(mac))
        {
            parts.Add(Messages.MacPrefix() + mac);
        }
        var disk = ReadSystemDiskInfo();
        if (!string.IsNullOrWhiteSpace(disk))
        {
            parts.Add(Messages.DiskPrefix() + disk);
        }
        // The fallback is used only when no hardware part was found. It is never mixed with the
        // hardware parts.
        if (parts.Count == 0)
        {
            parts.Add(Messages.FallbackPrefix() + ReadOrCreateFallbackId());
        }
        cached = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(string.Join('|', parts)))).ToLowerInvariant();
        return cached;
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit registry view is opened explicitly, so a 32-bit process reads the same
            // key as a 64-bit one.
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(Messages.CryptographyKeyPath());
            return key?.GetValue(Messages.MachineGuidValue()) as string;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    private static string? ReadPrimaryMac()
    {
        try
        {
            // Keeps Ethernet and Wi-Fi adapters whose description contains none of three excluded
            // substrings. It also requires an address string of at least 12 chars that is not the
            // empty-MAC value. The ordinal sort makes the choice independent of enumeration order.
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(c => c.NetworkInterfaceType is System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211).Where(c => !c.Description.Contains(Messages.ExcludedAdapterFirst(), StringComparison.OrdinalIgnoreCase) && !c.Description.Contains(Messages.ExcludedAdapterSecond(), StringComparison.OrdinalIgnoreCase) && !c.Description.Contains(Messages.ExcludedAdapterThird(), StringComparison.OrdinalIgnoreCase)).Select(c => c.GetPhysicalAddress().ToString()).Where(c => c.Length >= 12 && c != Messages.EmptyMacAddress()).OrderBy(static c => c, StringComparer.Ordinal).FirstOrDefault();
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            return null;
        }
    }

    private static string? ReadSystemDiskInfo()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }
            var drive = new DriveInfo(root);
            // A drive that is not ready yields null instead of throwing when format or size is
            // read.
            return !drive.IsReady ? null : drive.DriveFormat + Messages.DiskFieldSeparator() + drive.TotalSize;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>fallback: 读取 <c>{stateDir}</c> 下已保存的随机 id;没有则生成并写入,
    /// 此后稳定。写入失败时仍返回新生成的随机 id 自用。</summary>
    private string ReadOrCreateFallbackId()
    {
        var path = Path.Combine(stateDir, Messages.MachineIdFileName());
        try
        {
            // Existing file content is trimmed. Blank content is treated like a missing file, and
            // a new id is written over it.
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                if (existing.Length > 0)
                {
                    return existing;
                }
            }
            Directory.CreateDirectory(stateDir);
            // 16 random bytes give 32 lowercase hex chars.
            var created = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            File.WriteAllText(path, created);
            return created;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // When reading or writing fails, a fresh random id is returned. Because GetVersion
            // caches it, the id stays stable only within this instance.
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }
    }
}
