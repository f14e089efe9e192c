using System.Buffers.Binary;
using PelnoFen.Core.Common;

namespace PelnoFen.Core;

/// <summary>Pictures kept on disk under a hash of their address, so each is downloaded once.</summary>
public sealed class ImageCache(string dir, HttpClient http)
{
    const string Tag = "Images";

    string PathOf(string url) => Path.Combine(dir, TextUtil.Sha1Hex(url));

    /// <summary>The file of an image already on disk, or null.</summary>
    public string? Cached(string? url) =>
        string.IsNullOrWhiteSpace(url) || !File.Exists(PathOf(url)) ? null : PathOf(url);

    /// <summary>The file of the image, downloading it first when needed; null when it cannot be had.</summary>
    public async Task<string?> Get(string url, CancellationToken ct = default)
    {
        if (Cached(url) is { } file) return file;
        var target = PathOf(url);
        var part = target + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            Directory.CreateDirectory(dir);
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) return null;
                await using var output = File.Create(part);
                await response.Content.CopyToAsync(output, ct).ConfigureAwait(false);
            }
            File.Move(part, target, overwrite: true);
            return target;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException
                                       or InvalidOperationException or TaskCanceledException)
        {
            if (e is not TaskCanceledException) AppLog.W(Tag, e.Message, e);
            try { File.Delete(part); } catch (IOException) { }
            return null;
        }
    }

    public Task Clear() => Task.Run(() =>
    {
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.W(Tag, e.Message, e);
        }
    });

    /// <summary>Width and height read from a PNG, GIF or JPEG header; null for anything else.</summary>
    public static (int Width, int Height)? SizeOf(string file)
    {
        try
        {
            var head = new byte[64 * 1024];
            int read;
            using (var stream = File.OpenRead(file)) read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            var b = head.AsSpan(0, read);
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
                return (BinaryPrimitives.ReadInt32BigEndian(b[16..]), BinaryPrimitives.ReadInt32BigEndian(b[20..]));
            if (b.Length >= 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
                return (BinaryPrimitives.ReadUInt16LittleEndian(b[6..]), BinaryPrimitives.ReadUInt16LittleEndian(b[8..]));
            if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                // Walk the JPEG segments up to a start-of-frame marker (C0..CF, not C4, C8 or CC).
                for (var i = 2; i + 9 < b.Length;)
                {
                    if (b[i] != 0xFF) { i++; continue; }
                    var marker = b[i + 1];
                    if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                        return (BinaryPrimitives.ReadUInt16BigEndian(b[(i + 7)..]), BinaryPrimitives.ReadUInt16BigEndian(b[(i + 5)..]));
                    i += 2 + BinaryPrimitives.ReadUInt16BigEndian(b[(i + 2)..]);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.W(Tag, e.Message, e);
        }
        return null;
    }
}
