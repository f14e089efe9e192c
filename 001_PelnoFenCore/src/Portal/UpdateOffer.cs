using System.Security.Cryptography;
using PelnoFen.Core.Common;

namespace PelnoFen.Core.Portal;

/// <summary>What the portal's update block offers this build: its kind, version and installer.</summary>
public sealed record UpdateOffer(UpdateKind Kind, string? Version, string? DownloadUrl, string? Sha256, long? Size,
    Uri? Link, string? Notes, bool CanDownload)
{
    public static readonly UpdateOffer NoneOffer = new(UpdateKind.Latest, null, null, null, null, null, null, false);

    public string DisplayVersion => Version ?? "";
}

/// <summary>Where a download and install of an update stands.</summary>
public abstract record UpdateProgress
{
    private UpdateProgress() { }

    public sealed record Idle : UpdateProgress;
    public sealed record Downloading(double Fraction) : UpdateProgress;
    public sealed record ReadyToInstall : UpdateProgress;
    public sealed record Installing : UpdateProgress;
    /// <param name="Verification">The file arrived but its size or SHA-256 did not match.</param>
    public sealed record Failed(bool Verification) : UpdateProgress;

    public static readonly UpdateProgress IdleState = new Idle();
    public static readonly UpdateProgress ReadyState = new ReadyToInstall();
    public static readonly UpdateProgress InstallingState = new Installing();
}

/// <summary>A downloaded installer whose size or SHA-256 is not the one the portal announced.</summary>
public sealed class UpdateVerificationException(string message) : Exception(message);

public static partial class UpdatePolicy
{
    /// <summary>
    /// The Download* fields win over Url, Sha256 and Size. An installer is downloaded only over
    /// HTTPS (or from this machine) with a known SHA-256, and never by a debug build.
    /// </summary>
    public static UpdateOffer Evaluate(UpdateInfo update, string version, bool isDebug)
    {
        var kind = KindOf(update, version);
        var url = update.DownloadUrl ?? update.Url;
        var sha = update.DownloadSha256 ?? update.Sha256;
        var secure = Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback);
        Uri.TryCreate(update.Url ?? update.DownloadUrl, UriKind.Absolute, out var link);
        return new UpdateOffer(kind, update.LatestVersionName ?? update.LatestVersion, url, sha,
            update.DownloadSize ?? update.Size, link, TextUtil.NullIfBlank(update.Notes),
            kind != UpdateKind.Latest && secure && !string.IsNullOrWhiteSpace(sha) && !isDebug);
    }

    /// <summary>A required update is always offered; a newer one unless the user declined that version.</summary>
    public static bool OfferAutomatically(UpdateOffer offer, string? declined) => offer.Kind switch
    {
        UpdateKind.Required => true,
        UpdateKind.NewAvailable => declined is null || !AppVersion.Same(offer.Version, declined),
        _ => false,
    };

    /// <summary>The installer runs silently into the current install folder (the folder goes last, unquoted).</summary>
    public static string InstallerArguments(string installDir) => "/S /D=" + installDir;
}

/// <summary>Downloads an offered installer into one folder and checks it before it may run.</summary>
public sealed class UpdateDownloader(HttpClient http, string dir)
{
    public static HttpClient CreateHttp() => new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>The verified installer's path; a file already there with the right hash is reused.</summary>
    public async Task<string> Download(UpdateOffer offer, Action<double> progress, CancellationToken ct)
    {
        if (offer.DownloadUrl is not { } url || offer.Sha256 is not { } sha)
            throw new InvalidOperationException("The offer has no installer to download");
        Directory.CreateDirectory(dir);
        var target = Path.Combine(dir, $"setup-{offer.DisplayVersion}-{sha[..Math.Min(8, sha.Length)]}.exe");
        if (File.Exists(target) && await Matches(target, offer, ct).ConfigureAwait(false)) return target;

        var part = target + ".part";
        using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            var total = offer.Size ?? response.Content.Headers.ContentLength;
            await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var output = File.Create(part);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            progress(0);
            while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                done += read;
                if (total is > 0) progress(Math.Min(1, (double)done / total.Value));
            }
        }
        if (!await Matches(part, offer, ct).ConfigureAwait(false))
        {
            File.Delete(part);
            throw new UpdateVerificationException("Installer size or SHA-256 does not match the offer");
        }
        File.Move(part, target, overwrite: true);
        progress(1);
        return target;
    }

    static async Task<bool> Matches(string file, UpdateOffer offer, CancellationToken ct)
    {
        if (offer.Size is { } size && new FileInfo(file).Length != size) return false;
        await using var stream = File.OpenRead(file);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
        return string.Equals(hash, offer.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Removes downloaded installers; the update journal beside them stays.</summary>
    public void Cleanup()
    {
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir, "setup-*"))
        {
            try { File.Delete(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { AppLog.W("Update", e.Message, e); }
        }
    }
}
