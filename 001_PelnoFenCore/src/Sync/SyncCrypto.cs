using System.Security.Cryptography;
using System.Text;

namespace PelnoFen.Core.Sync;

/// <summary>A pairing code: eight characters of an alphabet without look-alikes, shown as two groups of four.</summary>
public sealed record SyncCode(string Value)
{
    public string Display => SyncCrypto.FormatCodeInput(Value);
}

/// <summary>A code offered to other devices, valid until <paramref name="ExpiresAt"/> (epoch ms).</summary>
public sealed record ShownCode(SyncCode Code, long ExpiresAt);

/// <summary>
/// The group's end-to-end encryption: the portal stores only sealed blobs, sees the pairing code
/// only as a hash, and cannot read the group key, which travels sealed with a key derived from the code.
/// </summary>
public static class SyncCrypto
{
    const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    public const int CodeLength = 8;
    const int NonceSize = 12, TagSize = 16;

    public static SyncCode NewCode() => new(RandomNumberGenerator.GetString(Alphabet, CodeLength));

    public static byte[] NewGroupKey() => RandomNumberGenerator.GetBytes(32);

    /// <summary>Upper-cases typed letters and digits and groups them by four: "abcd1234" gives "ABCD-1234".</summary>
    public static string FormatCodeInput(string input)
    {
        var clean = new string(input.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).Take(CodeLength).ToArray());
        return clean.Length > 4 ? clean[..4] + "-" + clean[4..] : clean;
    }

    /// <summary>The code typed on another device, or null when it cannot be one.</summary>
    public static SyncCode? ParseCode(string input)
    {
        var clean = FormatCodeInput(input).Replace("-", "");
        return clean.Length == CodeLength && clean.All(Alphabet.Contains) ? new SyncCode(clean) : null;
    }

    /// <summary>What the portal files the sealed group key under.</summary>
    public static string Lookup(SyncCode code) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("pelnofen-sync-lookup:" + code.Value)));

    public static byte[] CodeKey(SyncCode code) =>
        Rfc2898DeriveBytes.Pbkdf2(code.Value, Encoding.UTF8.GetBytes("pelnofen-sync-code"), 100_000, HashAlgorithmName.SHA256, 32);

    /// <summary>A stable id for one history row that does not reveal which row it is.</summary>
    public static string EntryId(byte[] groupKey, string key) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(groupKey, Encoding.UTF8.GetBytes(key)));

    /// <summary>AES-GCM; base64 of nonce, cipher text and tag.</summary>
    public static string Seal(byte[] key, string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        var output = new byte[NonceSize + data.Length + TagSize];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, data, output.AsSpan(NonceSize, data.Length), output.AsSpan(NonceSize + data.Length));
        return Convert.ToBase64String(output);
    }

    /// <summary>The sealed text, or null when it was sealed with another key or is damaged.</summary>
    public static string? Open(byte[] key, string sealedText)
    {
        try
        {
            var input = Convert.FromBase64String(sealedText);
            if (input.Length < NonceSize + TagSize) return null;
            var plain = new byte[input.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize, plain.Length),
                input.AsSpan(NonceSize + plain.Length), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return null;
        }
    }
}
