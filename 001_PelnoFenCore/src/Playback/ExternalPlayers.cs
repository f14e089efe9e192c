using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using PelnoFen.Core.Common;

namespace PelnoFen.Core.Playback;

/// <summary>
/// Detektuje nezavisne desktop video playere (VLC, mpv, PotPlayer, MPC) koje je korisnik
/// instalirao i otvara im isti stream direktno — što je **ujedno zaobilazno rješenje** kad
/// Windows Media Foundation nema pravi dekoder (HEVC/H.265): VLC-ov ugrađeni FFmpeg dekode sve.
/// </summary>
public sealed class ExternalPlayers
{
    private const string Tag = "ExternalPlayer";
    private static readonly Known[] KnownPlayers =
    [
        new("VLC", "vlc.exe", ["VideoLAN\\VLC"]),
        new("mpv", "mpv.exe", ["mpv"]),
        new("PotPlayer", "PotPlayerMini64.exe", ["DAUM\\PotPlayer", "PotPlayer"]),
        new("MPC-HC", "mpc-hc64.exe", ["MPC-HC", "K-Lite Codec Pack\\MPC-HC64"]),
        new("MPC-BE", "mpc-be64.exe", ["MPC-BE x64", "MPC-BE"]),
        new("SMPlayer", "smplayer.exe", ["SMPlayer"]),
    ];

    private readonly MutableState<IReadOnlyList<ExternalPlayer>> _installed =
        new([], ReferenceEqualityComparer.Instance);

    /// <summary>Pronađeni player-i. Video Player pogled ga osluškuje za prikaz dugma.</summary>
    public IState<IReadOnlyList<ExternalPlayer>> Installed => _installed;

    /// <summary>Ponovo skenira instalirane player-e u pozadini.</summary>
    public Task Refresh() => Task.Run(() =>
    {
        var found = new List<ExternalPlayer>();
        foreach (var player in KnownPlayers)
        {
            var path = Locate(player);
            if (path != null) found.Add(new ExternalPlayer(path, player.Label));
        }
        _installed.Value = [.. found
            .DistinctBy(p => p.Path, StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p.Label, StringComparer.OrdinalIgnoreCase)];
    });

    private static string? Locate(Known known)
    {
        // 1) Uobičajena mesta u Program Files (64-bit i 32-bit).
        foreach (var root in new[]
                 {
                     Environment.SpecialFolder.ProgramFiles,
                     Environment.SpecialFolder.ProgramFilesX86,
                 })
        {
            var programFiles = Environment.GetFolderPath(root);
            if (string.IsNullOrEmpty(programFiles)) continue;
            foreach (var folder in known.Folders)
            {
                var candidate = Path.Combine(programFiles, folder, known.Exe);
                if (File.Exists(candidate)) return candidate;
            }
        }
        // 2) Registar App Paths (HKCU + HKLM) — instanca se može naći i svuda drugde.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                using var key = hive.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + known.Exe);
                var value = key?.GetValue(null) as string;
                if (value != null && File.Exists(value.Trim('"'))) return value.Trim('"');
            }
        }
        catch (Exception ex) { AppLog.W(Tag, "", ex); }
        return null;
    }

    public static bool IsInstalled(string path) => File.Exists(path);

    /// <summary>
    /// Otvara stream u izabranom player-u. Poziciju prenosi CLI argumentima koje svaki player
    /// podržava — VLC `--start-time`, mpv `--start`, PotPlayer `/seek`, MPC `/start` u ms.
    /// </summary>
    public static bool Launch(string path, string url, string title, long startPositionMs)
    {
        if (!File.Exists(path)) return false;
        var info = new ProcessStartInfo(path) { UseShellExecute = false };
        // ArgumentList (ne Arguments) — automatski quoting-uje stavke sa razmacima (naslov, URL).
        var exe = Path.GetFileName(path).ToLowerInvariant();
        var seconds = Math.Max(0, startPositionMs / 1000);
        switch (exe)
        {
            case "vlc.exe":
                if (seconds > 0) info.ArgumentList.Add($"--start-time={seconds}");
                info.ArgumentList.Add("--meta-title=" + title);
                break;
            case "mpv.exe":
                if (seconds > 0) info.ArgumentList.Add($"--start={seconds}");
                info.ArgumentList.Add("--force-media-title=" + title);
                break;
            default:
                if (exe.StartsWith("potplayer", StringComparison.Ordinal))
                {
                    // PotPlayer prima poziciju u formatu hh:mm:ss.
                    if (seconds > 0) info.ArgumentList.Add("/seek=" + TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture));
                }
                else if (exe.StartsWith("mpc-", StringComparison.Ordinal) && startPositionMs > 0)
                {
                    info.ArgumentList.Add("/start");
                    info.ArgumentList.Add(startPositionMs.ToString(CultureInfo.InvariantCulture));
                }
                break;
        }
        info.ArgumentList.Add(url);
        try
        {
            Process.Start(info)?.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.W(Tag, "Vanjski player nije pokrenut: " + Path.GetFileName(path), ex);
            return false;
        }
    }

    private sealed record Known(string Label, string Exe, string[] Folders);
}
