using System.Text.Json;
using PelnoFen.Core.Common;

namespace PelnoFen.Core.Portal;

/// <summary>Persists the cached skin: write to a temporary file, then rename into place, logging rather than
/// throwing on the expected read and write failures.</summary>
public sealed class BrandLookStore
{
    private const string Tag = "Brand";
    private readonly string? _path;
    private BrandLook? _saved;

    /// <param name="path">The backing file, or null for a store that neither reads nor writes one.</param>
    public BrandLookStore(string? path) => _path = path;

    /// <summary>The cached look, or <see cref="BrandLook.Standard"/> when there is none (or after a bad stored look).</summary>
    public BrandLook Load()
    {
        if (_path is null || !File.Exists(_path)) return BrandLook.Standard;
        try
        {
            _saved = JsonSerializer.Deserialize<BrandLook>(File.ReadAllText(_path));
            return _saved ?? BrandLook.Standard;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            AppLog.W(Tag, "", ex);
            return BrandLook.Standard;
        }
    }

    /// <summary>Cache the look last seen; one already saved is not written again.</summary>
    public void Save(BrandLook look)
    {
        if (_path is null || look == _saved) return;
        _saved = look;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(look));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.W(Tag, "", ex);
        }
    }
}
