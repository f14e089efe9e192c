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

    /// <summary>True when <paramref name="other"/> is a newer version; an absent or unreadable one never is.</summary>
    public static bool IsOlder(string version, string? other) => AppVersion.Compare(version, other) < 0;
}
