using PelnoFen.Core.Common;

namespace PelnoFen.Core.Portal;

/// <summary>Where the running build stands against the portal's update block.</summary>
public enum UpdateKind { Latest, NewAvailable, Required }

/// <summary>The answer of one update check.</summary>
public abstract record UpdateCheck
{
    private UpdateCheck() { }

    public sealed record Checked(UpdateKind Kind, UpdateInfo? Update) : UpdateCheck;
    public sealed record Failed(AppError Error) : UpdateCheck;
    public sealed record RateLimited : UpdateCheck;

    public static readonly UpdateCheck RateLimitedCheck = new RateLimited();
}

public static partial class UpdatePolicy
{
    /// <summary>Required below the minimum version, NewAvailable below the latest, else Latest.</summary>
    public static UpdateKind KindOf(UpdateInfo? update, string version)
    {
        if (update is null) return UpdateKind.Latest;
        if (IsOlder(version, update.MinVersion)) return UpdateKind.Required;
        return IsOlder(version, update.LatestVersionName ?? update.LatestVersion) ? UpdateKind.NewAvailable : UpdateKind.Latest;
    }

    /// <summary>Compares dotted numeric versions part by part; a missing other version is never newer.</summary>
    public static bool IsOlder(string version, string? other)
    {
        if (string.IsNullOrWhiteSpace(other)) return false;
        var a = Parts(version);
        var b = Parts(other);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x < y;
        }
        return false;
    }

    private static int[] Parts(string version) => version.Trim().TrimStart('v', 'V').Split('.', '-', '+')
        .TakeWhile(p => int.TryParse(p, out _)).Select(int.Parse).ToArray();
}
