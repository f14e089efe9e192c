using PelnoFen.Core.Common;

namespace PelnoFen.Core.Portal;

// šifriran zadnji potvrđen config
public sealed class PortalConfigCache
{
    private readonly string _file, _tmp;
    private readonly Func<string, string?> _encrypt, _decrypt;
    private readonly Lock _gate = new();

    public PortalConfigCache(string path, Func<string, string?> encrypt, Func<string, string?> decrypt)
    {
        _file = path;
        _encrypt = encrypt;
        _decrypt = decrypt;
        _tmp = _file + ".tmp";
    }

    public PortalConfig? Read()
    {
        using var _ = _gate.EnterScope();
        TryDelete(_tmp);
        if (!File.Exists(_file)) return null;
        string text;
        try { text = File.ReadAllText(_file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.W(Tag, "čitanje keša nije uspjelo", ex);
            return null;
        }
        // migracija: čisti JSON je plaintext
        if (text.TrimStart().StartsWith('{')) return Migrate(text);
        string? plain;
        try { plain = _decrypt(text); }
        catch (Exception) { plain = null; }
        if (plain == null) { AppLog.W(Tag, "DPAPI odšifriranje keša nije uspjelo", null); return null; }
        return Decode(plain);
    }

    public bool Write(PortalConfig config)
    {
        using var _ = _gate.EnterScope();
        return WriteLocked(config);
    }

    public void Clear()
    {
        using var _ = _gate.EnterScope();
        TryDelete(_tmp);
        TryDelete(_file);
    }

    private PortalConfig? Migrate(string plain)
    {
        var config = Decode(plain);
        if (config == null) TryDelete(_file);
        else WriteLocked(config);
        return config;
    }

    private bool WriteLocked(PortalConfig config)
    {
        try
        {
            var cipher = _encrypt(PortalJson.Encode(config))
                         ?? throw new InvalidOperationException("šifrovanje nije uspjelo");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
            File.WriteAllText(_tmp, cipher);
            File.Move(_tmp, _file, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AppLog.W(Tag, "upis keša nije uspio", ex);
            TryDelete(_tmp);
            TryDelete(_file);
            return false;
        }
    }

    private static PortalConfig? Decode(string text)
    {
        try { return PortalJson.Decode<PortalConfig>(text); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
                                       or NotSupportedException or InvalidOperationException)
        {
            AppLog.W(Tag, "dekodiranje keša nije uspjelo", ex);
            return null;
        }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private const string Tag = "Portal";
}
