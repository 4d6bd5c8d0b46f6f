/*
 * Encrypts single log lines with AES-CBC under a key derived through PackageVault, and turns mixed
 * log text back into readable lines. Encrypt and Decrypt share one layout: a random 16-byte IV,
 * then the ciphertext, Base64-encoded after a leading marker. SanitizeText passes each line that
 * starts with Prefix through Decrypt and drops the ones that fail.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using App.Matches;
using Localization;

namespace App.Configuration;

/// <summary>
/// Per-line AES encryption for log files: an encrypted line is the prefix followed by Base64 of IV and ciphertext.
/// </summary>
public static class LogCipher
{
    public const char Prefix = '~';

    /// <summary>
    /// The key is derived again on every call, so Encrypt and Decrypt agree only while
    /// PackageVault.DeriveKey returns the same bytes for the same input.
    /// </summary>
    private static byte[] GetKey()
    {
        return PackageVault.DeriveKey(Messages.Nm());
    }

    public static string Encrypt(string value)
    {
        using var aes = Aes.Create();
        aes.Key = GetKey();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        // A fresh IV for each line makes equal plaintexts encrypt differently, and it is stored in
        // front of the ciphertext because Decrypt reads it back from there.
        aes.GenerateIV();
        var plainBytes = Encoding.UTF8.GetBytes(value);
        using var encryptor = aes.CreateEncryptor();
        var encrypted = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
        // Example: a 5-byte UTF-8 message pads to one 16-byte block, so full is 32 bytes and its
        // Base64 body is 44 characters.
        var full = new byte[16 + encrypted.Length];
        Buffer.BlockCopy(aes.IV, 0, full, 0, 16);
        Buffer.BlockCopy(encrypted, 0, full, 16, encrypted.Length);
        return Messages.NN() + Convert.ToBase64String(full);
    }

    public static string Decrypt(string value)
    {
        if (value.Length < 2 || value[0] != Prefix)
            return null;

        try
        {
            var b64 = value[1..].Trim();
            var full = Convert.FromBase64String(b64);
            // Under 32 bytes there is no room for the IV plus one padded block, so the input is
            // rejected before AES is set up.
            if (full.Length < 32)
                return null;

            using var aes = Aes.Create();
            aes.Key = GetKey();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            var iv = new byte[16];
            Buffer.BlockCopy(full, 0, iv, 0, 16);
            aes.IV = iv;
            using var decryptor = aes.CreateDecryptor();
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(full, 16, full.Length - 16));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Bad Base64 or a padding failure yields null, which SanitizeText treats as a line to
            // drop.
            return null;
        }
    }

    private static bool LooksLikeLogEntry(string text)
    {
        return text.Length >= 19 &&
            char.IsDigit(text[0]) &&
            text[4] == '-' &&
            text[7] == '-' &&
            text[10] == ' ' &&
            text[13] == ':';
    }

    /// <summary>
    /// Decrypts encrypted lines, drops lines that cannot be decrypted and a leading non-log line
    /// in files that hold encrypted content; plain lines are kept.
    /// </summary>
    public static string SanitizeText(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;

        // A non-log first line is dropped only when this is true.
        var hasEncryptedContent = text.Contains(Messages.Nn(), StringComparison.Ordinal) || text.TrimStart('\uFEFF').StartsWith(Prefix);
        var isFirstLine = true;
        var builder = new StringBuilder(text.Length);
        var lines = text.Split('\n', StringSplitOptions.None);
        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i];
            // Split leaves an empty last element when the text ends in a newline, and skipping it
            // avoids an extra blank line.
            if (i == lines.Length - 1 && raw.Length == 0)
                break;

            // Removing CR lets CRLF files decrypt, and a BOM character is stripped from every
            // line, not only the first.
            var line = raw.TrimEnd('\r').TrimStart('\uFEFF');
            if (line.Length > 0 && line[0] == Prefix)
            {
                var decrypted = Decrypt(line);
                isFirstLine = false;
                if (decrypted == null)
                    continue;
                builder.Append(decrypted).Append('\n');
            }
            else
            {
                if (isFirstLine && hasEncryptedContent && !LooksLikeLogEntry(line))
                {
                    isFirstLine = false;
                    continue;
                }

                builder.Append(line).Append('\n');
            }

            isFirstLine = false;
        }

        return builder.ToString();
    }
}
