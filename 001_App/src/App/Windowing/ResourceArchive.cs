/*
 * Parses an in-memory archive whose index maps 32-bit name hashes to an offset and size within a
 * body that follows the index; ResourceBundle layers several such archives from a game directory
 * into one name lookup. Names go through CryptoHelpers.ComputeNameHash, and entries are copied out
 * of the shared byte array on request. An entry that is itself an archive can be opened in place
 * by OpenNested without copying, and the index may be plain or encrypted with a key from
 * CryptoHelpers.ExpandKeyMaterial.
 */
using App.Services;
using Localization;

namespace App.Windowing;

internal sealed class ResourceArchive
{
    /// <summary>
    /// Holds the whole file; nested archives share this array and differ only by baseOffset.
    /// </summary>
    private readonly byte[] data;

    private readonly int baseOffset;

    /// <summary>
    /// Distance from baseOffset to the first body byte; entry offsets are relative to that point.
    /// </summary>
    private readonly int bodyOffset;

    public ResourceArchive(byte[] data)
        : this(data, 0, data.Length)
    {
    }

    private readonly Dictionary<uint, (int Offset, int Size)> entries = new Dictionary<uint, (int, int)>();

    private ResourceArchive(byte[] data, int offset, int length)
    {
        this.data = data;
        baseOffset = offset;
        uint flags = ReadUInt32(offset);
        int position = offset;
        // Nonzero low 16 bits mean there is no flags word: the first two bytes are the entry count
        // and index records start six bytes in.
        if ((flags & 0xFFFF) != 0)
        {
            ushort count = ReadUInt16(offset);
            int indexStart = offset + 6;
            bodyOffset = 6 + count * 12;
            ReadIndex(indexStart, count);
            return;
        }
        position += 4;
        if ((flags & 0x20000) != 0)
        {
            // An 80-byte key block follows the flags word and is expanded into the cipher key; the
            // index is encrypted in 8-byte blocks right after it.
            BlowfishCipher cipher = new BlowfishCipher(CryptoHelpers.ExpandKeyMaterial(this.data.AsSpan(position, 80)));
            position += 80;
            byte[] header = new byte[8];
            // Decrypting the first block alone yields the count. The index length is then count *
            // 12 plus the 6-byte header, rounded up to whole blocks, so 3 entries give (36 + 6 +
            // 7) / 8 = 6 blocks, and decryption restarts at the same position to cover them all.
            cipher.Decrypt(this.data.AsSpan(position, 8), header);
            int count = header[0] | (header[1] << 8);
            int blockCount = (count * 12 + 6 + 7) / 8;
            byte[] index = new byte[blockCount * 8];
            cipher.Decrypt(this.data.AsSpan(position, blockCount * 8), index);
            bodyOffset = position - offset + blockCount * 8;
            ReadIndex(index, 6, count);
        }
        else
        {
            // A flags word is present without encryption, so a plain 6-byte header and index
            // follow it.
            ushort count = ReadUInt16(position);
            bodyOffset = position - offset + 6 + count * 12;
            ReadIndex(position + 6, count);
        }
    }

    private void ReadIndex(int start, int count)
    {
        for (int i = 0; i < count; i++)
        {
            uint key = ReadUInt32(start + i * 12);
            int entryOffset = (int)ReadUInt32(start + i * 12 + 4);
            int entrySize = (int)ReadUInt32(start + i * 12 + 8);
            // A repeated hash overwrites the earlier record, so the last one in the index wins.
            entries[key] = (entryOffset, entrySize);
        }
    }

    private void ReadIndex(byte[] index, int start, int count)
    {
        for (int i = 0; i < count; i++)
        {
            int position = start + i * 12;
            uint key = (uint)(index[position] | (index[position + 1] << 8) | (index[position + 2] << 16) | (index[position + 3] << 24));
            int entryOffset = index[position + 4] | (index[position + 5] << 8) | (index[position + 6] << 16) | (index[position + 7] << 24);
            int entrySize = index[position + 8] | (index[position + 9] << 8) | (index[position + 10] << 16) | (index[position + 11] << 24);
            entries[key] = (entryOffset, entrySize);
        }
    }

    public int GetCount()
    {
        return entries.Count;
    }

    public bool ContainsHash(uint hash)
    {
        return entries.ContainsKey(hash);
    }

    public byte[]? ReadEntry(uint hash)
    {
        if (!entries.TryGetValue(hash, out (int Offset, int Size) value))
        {
            return null;
        }
        // Offsets are relative to the body, so the archive's own start and index size are added;
        // an out-of-range result gives null instead of throwing.
        int start = baseOffset + bodyOffset + value.Offset;
        if (start < 0 || start + value.Size > data.Length)
        {
            return null;
        }
        byte[] result = new byte[value.Size];
        Array.Copy(data, start, result, 0, value.Size);
        return result;
    }

    private uint ReadUInt32(int position)
    {
        return (uint)(data[position] | (data[position + 1] << 8) | (data[position + 2] << 16) | (data[position + 3] << 24));
    }

    private ushort ReadUInt16(int position)
    {
        return (ushort)(data[position] | (data[position + 1] << 8));
    }

    public byte[]? GetEntryByName(string name)
    {
        return ReadEntry(CryptoHelpers.ComputeNameHash(name));
    }

    /// <summary>
    /// Uses the same lookup and range check as ReadEntry but returns an archive parsed over the
    /// shared buffer, starting at the entry.
    /// </summary>
    public ResourceArchive? OpenNested(string name)
    {
        uint hash = CryptoHelpers.ComputeNameHash(name);
        if (!entries.TryGetValue(hash, out (int Offset, int Size) value))
        {
            return null;
        }
        int start = baseOffset + bodyOffset + value.Offset;
        if (start < 0 || start + value.Size > data.Length)
        {
            return null;
        }
        return new ResourceArchive(data, start, value.Size);
    }
}

internal sealed class ResourceBundle
{
    /// <summary>
    /// Lists files that were absent or failed to parse, and nested names that were not found; it is
    /// filled once by the constructor.
    /// </summary>
    private readonly IReadOnlyList<string> missing;

    public IReadOnlyList<string> GetMissingNames()
    {
        return missing;
    }

    /// <summary>
    /// Sets the search order for FindEntry: the archive added first wins.
    /// </summary>
    private readonly List<(string FileName, ResourceArchive File)> archives = new List<(string, ResourceArchive)>();

    public ResourceBundle(string gameDirectory, IEnumerable<string>? extraTopLevel = null)
    {
        List<string> missingNames = new List<string>();
        // Extra files are added first, so their entries override the standard files. A read or
        // parse failure is recorded with a Messages.hz() suffix instead of aborting.
        foreach (string path in extraTopLevel ?? Array.Empty<string>())
        {
            if (!File.Exists(path))
            {
                missingNames.Add(path);
                continue;
            }
            try
            {
                archives.Add((Path.GetFileName(path), new ResourceArchive(File.ReadAllBytes(path))));
            }
            catch (Exception)
            {
                missingNames.Add(path + Messages.hz());
            }
        }
        // Unlike the extra files, a parse failure in these standard files is not caught and
        // propagates out of the constructor.
        LoadContainer(gameDirectory, "language.dat", LanguageArchiveNames, missingNames);
        LoadArchive(gameDirectory, "ra2.mix", missingNames);
        LoadArchive(gameDirectory, "cache.mix", missingNames);
        LoadContainer(gameDirectory, "thememd.mix", ThemeArchiveNames, missingNames);
        missing = missingNames;
    }

    private void LoadContainer(string directory, string fileName, string[] nestedNames, List<string> missingNames)
    {
        string path = Path.Combine(directory, fileName);
        if (!File.Exists(path))
        {
            missingNames.Add(fileName);
            return;
        }
        ResourceArchive container = new ResourceArchive(File.ReadAllBytes(path));
        // Nested archives are added before their container, so a name found in both resolves to
        // the nested copy. A repeated nested name is opened and listed once per occurrence.
        foreach (string nestedName in nestedNames)
        {
            ResourceArchive? nested = container.OpenNested(nestedName);
            if (nested != null)
            {
                archives.Add((fileName + "/" + nestedName, nested));
            }
            else
            {
                missingNames.Add(fileName + "/" + nestedName);
            }
        }
        archives.Add((fileName, container));
    }

    private void LoadArchive(string directory, string fileName, List<string> missingNames)
    {
        string path = Path.Combine(directory, fileName);
        if (File.Exists(path))
        {
            archives.Add((fileName, new ResourceArchive(File.ReadAllBytes(path))));
        }
        else
        {
            missingNames.Add(fileName);
        }
    }

    public (string? SourceFileName, byte[]? Data) FindEntry(string name)
    {
        // Hashes once and checks archives in insertion order, matching names regardless of case
        // because the hash uppercases them. Both tuple parts are null when no archive has the
        // name.
        uint key = CryptoHelpers.ComputeNameHash(name);
        foreach (var (sourceName, archive) in archives)
        {
            byte[]? entry = archive.ReadEntry(key);
            if (entry != null)
            {
                return (SourceFileName: sourceName, Data: entry);
            }
        }
        return (SourceFileName: null, Data: null);
    }

    public byte[]? GetBytes(string name)
    {
        return FindEntry(name).Data;
    }

    public IReadOnlyList<(string FileName, ResourceArchive File)> Archives
    {
        get
        {
            return archives;
        }
    }

    private static readonly string[] ThemeArchiveNames = new string[]
    {
        Messages.IC(), Messages.Ic(), Messages.ID(), Messages.Id(), Messages.IE(), Messages.Ie(), Messages.IF(), Messages.If(), Messages.IG(), Messages.Ig(),
        Messages.IH(), Messages.Ih(), Messages.II(), Messages.Ii(), Messages.IJ(), Messages.Ij(), Messages.IK(), Messages.Ik(), Messages.IL(), Messages.Il()
    };

    private static readonly string[] LanguageArchiveNames = new string[24]
    {
        "langmd01.dat", "langmd01.dat", "langmd02.dat", "langmd02.dat", "langmd03.dat", "langmd04.dat", "langmd05.dat", "langmd05.dat", "langmd06.dat", "langmd06.dat",
        "langmd07.dat", "langmd07.dat", "langmd08.dat", "langmd08.dat", "langmd09.dat", "langmd09.dat", "langmd10.dat", "langmd10.dat", "langmd11.dat", "langmd11.dat",
        "langmd12.dat", "langmd12.dat", "langmd13.dat", "langmd13.dat"
    };
}
