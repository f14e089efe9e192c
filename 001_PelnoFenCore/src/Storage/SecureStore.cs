using System.Security.Cryptography;
using System.Text;
using PelnoFen.Core.Common;

namespace PelnoFen.Core.Storage;

/// <summary>
/// Sifruje osetljive nizove za JSON skladiste — na Windowsu preko DPAPI
/// (trenutni korisnik), inace ih cuva kao base64 jasni tekst.
/// </summary>
public sealed class SecureStore
{
    private const string Tag = nameof(SecureStore);
    private volatile bool _broken = !OperatingSystem.IsWindows();

    // Izolacioni sloj: vezuje sifrat za ovu aplikaciju/korisnika.
    private static readonly byte[] Entropy = "PelnoFen.Windows.secrets.v1"u8.ToArray();

    public string? Encrypt(string? plain)
    {
        if (plain is null) return null;
        var bytes = Encoding.UTF8.GetBytes(plain);
        if (!_broken && OperatingSystem.IsWindows())
        {
            try
            {
                return "v1:" + Convert.ToBase64String(
                    ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException ex)
            {
                _broken = true;
                AppLog.W(Tag, "", ex);
            }
        }
        // Kad je DPAPI nedostupan, tajna se cuva kao base64 jasni tekst.
        return "plain:" + Convert.ToBase64String(bytes);
    }

    /// <returns>Jasni tekst, ili null ako se zapis ne moze otkljucati.</returns>
    public string? Decrypt(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        try
        {
            if (stored.StartsWith("plain:", StringComparison.Ordinal))
                return Encoding.UTF8.GetString(Convert.FromBase64String(stored["plain:".Length..]));
            if (stored.StartsWith("v1:", StringComparison.Ordinal) && OperatingSystem.IsWindows())
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(stored["v1:".Length..]), Entropy,
                    DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            AppLog.W(Tag, "", ex);
        }
        return null;
    }
}
