using System.Text.Json;
using PelnoFen.Core.Common;

namespace PelnoFen.Core.Portal;

// Beleženje pokušaja ažuriranja kako bi se provera na sledećem pokretanju
// mogla posmatrati kao ishod instalacije, a ne kao općeniti ekran o grešci.
// Pokrenuta novija verzija sama nije uspešan rezultat, jer se oznaka kraja upisuje
// u zadnjem koraku instalacije, koji izostaje kada instalacija zastane.
public sealed record UpdateAttempt(
    string FromVersion,
    string Version,
    string Sha256,
    long StartedAt,
    bool Failed = false,
    // putanja do instalacije sačuvana kako bi i dalje postojala mogućnost 
    // ponovnog pokretanja instalacije ako nije završena
    string? Setup = null);

public abstract record UpdateOutcome
{
    // Zatvorena hijerarhija ishoda
    private UpdateOutcome() { }

    public sealed record None : UpdateOutcome;
    public sealed record Succeeded(string Version) : UpdateOutcome;
    public sealed record Failed(string Sha256) : UpdateOutcome;
    public sealed record Incomplete(string Version, UpdateAttempt Attempt, string? Setup) : UpdateOutcome;

    public static readonly UpdateOutcome NoneOutcome = new None();
}

// datoteka "installed.txt" koja potvrđuje da je cijela instalacija izvršena
public static class InstallMarker
{
    public const string FileName = "installed.txt";

    public static string? Read(string installDir)
    {
        try
        {
            var path = Path.Combine(installDir, FileName);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}


public sealed class UpdateJournal(string path)
{
    private readonly string _path = path;
    private const string Tag = "Update";

    // Upisuje pokušaj prije pokretanja instalacije
    public void Started(UpdateAttempt attempt)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(attempt));
        File.Move(tmp, _path, overwrite: true);
    }
    public UpdateAttempt? Read()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<UpdateAttempt>(File.ReadAllText(_path))
                : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            AppLog.W(Tag, "", e);
            return null;
        }
    }

    // Poništava pokušaj
    public void Clear()
    {
        try
        {
            File.Delete(_path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.W(Tag, "", e);
        }
    }

    // Nakon instalacije se u startovanju provjerava da li je ispravno odrađena,
    // jer instalacija može da zastane
    public UpdateOutcome Check(string versionName, string? installedVersion)
    {
        var att = Read();
        if (att is null)
        {
            return UpdateOutcome.NoneOutcome;
        }

        // Verzije se ne mogu uporediti, zapis se odbacuje
        var cmp = AppVersion.Compare(versionName, att.Version);
        if (cmp is null)
        {
            Clear();
            return UpdateOutcome.NoneOutcome;
        }

        if (cmp >= 0)
        {
            // Oznaka kraja instalacije odgovara pokrenutoj verziji
            if (AppVersion.Same(installedVersion, versionName))
            {
                Clear();
                return new UpdateOutcome.Succeeded(att.Version.Trim());
            }

            // Nova verzija radi, ali oznake kraja nema
            if (!att.Failed)
            {
                AppLog.W(Tag, $"Instalacija verzije {versionName} nije završena (nema oznake kraja instalacije)", null);
                Started(att with { Failed = true }); 
            }

            // Mogućnost ponovnog pokretanja instalacije ako je datoteka još tu
            return new UpdateOutcome.Incomplete(versionName, att, att.Setup is { } s && File.Exists(s) ? s : null);
        }

        // Radi starija verzija od one koja se instalirala
        if (!att.Failed)
        {
            AppLog.W(Tag, $"Instalacija verzije {att.Version} nije završena (radi {versionName})", null);
            Started(att with { Failed = true });
        }

        return new UpdateOutcome.Failed(att.Sha256);
    }
}
