/*
 * Decrypts data with Blowfish in 8-byte blocks. The constructor runs the key schedule: it copies
 * the initial subkey and S-box tables, XORs the key bytes into the 18 subkeys in a repeating
 * cycle, then repeatedly encrypts a running block that starts at zero, overwriting first the
 * subkeys and then all 1024 S-box entries. Decrypt reads each block as two big-endian words and
 * passes them through DecryptBlock.
 */
namespace App.Services;

internal sealed class BlowfishCipher
{
    private readonly uint[] _key;
    private readonly uint[,] _sBox;

    public BlowfishCipher(ReadOnlySpan<byte> key)
    {
        if (key.Length == 0) throw new ArgumentException("Key must not be empty.", nameof(key));

        _key = new uint[18];
        _sBox = new uint[4, 256];
        for (int i = 0; i < 18; i++) _key[i] = BlowfishConstants.KeyInit[i];
        for (int s = 0; s < 4; s++)
            for (int x = 0; x < 256; x++) _sBox[s, x] = BlowfishConstants.SBoxInit[s * 256 + x];

        // j keeps counting across subkeys, so the key wraps around: a 3-byte key k0 k1 k2 gives
        // the first word k0 k1 k2 k0 and the second k1 k2 k0 k1.
        int j = 0;
        for (int i = 0; i < 18; i++)
        {
            uint toXor = 0;
            for (int k = 0; k < 4; k++)
            {
                toXor = (toXor << 8) | key[j % key.Length];
                j++;
            }
            _key[i] ^= toXor;
        }

        // a and b carry over from one encryption to the next, so each entry depends on every entry
        // written before it, and changing the loop order changes the whole schedule.
        uint a = 0, b = 0;
        for (int i = 0; i < 18; i += 2)
        {
            EncryptBlock(ref a, ref b);
            _key[i] = a;
            _key[i + 1] = b;
        }

        for (int s = 0; s < 4; s++)
        {
            for (int i = 0; i < 256; i += 2)
            {
                EncryptBlock(ref a, ref b);
                _sBox[s, i] = a;
                _sBox[s, i + 1] = b;
            }
        }
    }

    /// <summary>
    /// Looks up each byte of x, high byte first, in its own S-box and combines the four results by
    /// add, XOR, add.
    /// </summary>
    private uint F(uint x)
    {
        uint a = _sBox[0, x >> 24];
        uint b = _sBox[1, (x >> 16) & 0xFF];
        uint c = _sBox[2, (x >> 8) & 0xFF];
        uint d = _sBox[3, x & 0xFF];
        return ((a + b) ^ c) + d;
    }

    private void EncryptBlock(ref uint x, ref uint y)
    {
        uint a = x;
        uint b = y;
        for (int i = 0; i < 16; i++)
        {
            a ^= _key[i];
            b ^= F(a);
            (a, b) = (b, a);
        }
        (a, b) = (b, a);
        x = a ^ _key[17];
        y = b ^ _key[16];
    }

    private void DecryptBlock(ref uint x, ref uint y)
    {
        uint a = x;
        uint b = y;
        // Applies subkeys 17 down to 2, the reverse of EncryptBlock's order, and finishes with
        // subkeys 0 and 1.
        for (int i = 17; i > 1; i--)
        {
            a ^= _key[i];
            b ^= F(a);
            (a, b) = (b, a);
        }
        (a, b) = (b, a);
        x = a ^ _key[0];
        y = b ^ _key[1];
    }

    public void Decrypt(ReadOnlySpan<byte> cipher, Span<byte> plain)
    {
        // Only whole 8-byte blocks are processed, so trailing bytes of cipher are ignored and the
        // matching bytes of plain are left as they were.
        for (int i = 0; i + 8 <= cipher.Length; i += 8)
        {
            uint a = GetU32(cipher, i);
            uint b = GetU32(cipher, i + 4);
            DecryptBlock(ref a, ref b);
            SetU32(plain, i, a);
            SetU32(plain, i + 4, b);
        }
    }

    private static uint GetU32(ReadOnlySpan<byte> span, int offset) =>
        ((uint)span[offset] << 24)
        | ((uint)span[offset + 1] << 16)
        | ((uint)span[offset + 2] << 8)
        | span[offset + 3];

    private static void SetU32(Span<byte> span, int offset, uint value)
    {
        span[offset] = (byte)(value >> 24);
        span[offset + 1] = (byte)(value >> 16);
        span[offset + 2] = (byte)(value >> 8);
        span[offset + 3] = (byte)value;
    }
}
