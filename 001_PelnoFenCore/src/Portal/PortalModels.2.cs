/*
 * Immutable records carry the portal's settings and account state in init-only properties, so they
 * are built with object initializers and changed only by copying with a with-expression. Record
 * value equality compares them member by member.
 */
namespace PelnoFen.Core.Portal;

/// <summary>Sync cadence the portal wants the desktop app to poll at, in
/// seconds. Defaults to 15 seconds.</summary>
public sealed record SyncSettings
{
    /// <summary>
    /// Any int passes through as given, including zero or negative numbers.
    /// </summary>
    public int PollSeconds { get; init; } = 15;
}

/// <summary>Portal localization config: a version and the available
/// languages.</summary>
public sealed record I18nConfig
{
    public int Version { get; init; }
    /// <summary>
    /// Starting as an empty list spares readers a null check. Equality compares this list by
    /// reference, so two configs holding equal languages in separate lists are unequal.
    /// </summary>
    public List<string> Languages { get; init; } = [];
}

/// <summary>Portal-side device record with its pending/active/disabled
/// status.</summary>
public sealed record DeviceState
{
    public const string StatusPending = "pending";
    public const string StatusActive = "active";
    public const string StatusDisabled = "disabled";

    public long Id { get; init; }
    /// <summary>
    /// A new record starts pending. Status is a plain string, so values other than the three
    /// constants are kept as given.
    /// </summary>
    public string Status { get; init; } = StatusPending;
    public string Name { get; init; } = "";
    public string CustomerName { get; init; } = "";
}

/// <summary>The activation code plus the portal landing URL, the direct
/// activate URL, and a one-line hint.</summary>
public sealed record Activation
{
    /// <summary>
    /// With no initializers, these strings are null until a caller sets them.
    /// </summary>
    public string Code { get; init; }
    public string PortalUrl { get; init; }
    public string ActivateUrl { get; init; }
    public string Hint { get; init; }
}

/// <summary>A provider account snapshot: credentials plus the playlist/EPG
/// URLs.</summary>
public sealed record PortalAccount
{
    public string ServerUrl { get; init; } = "";
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    /// <summary>Provider display name.</summary>
    public string ProfileName { get; init; } = "";
    public string Type { get; init; } = "";
    public string? M3uUrl { get; init; }
    public string? EpgUrl { get; init; }

    /// <summary>
    /// Replacing the record's default ToString keeps Password and the other members out of printed
    /// text. Only ServerUrl appears, and the username is masked.
    /// </summary>
    public override string ToString() => $"PortalAccount(server={ServerUrl}, user=***)";
}

/// <summary>Subscription status of the account.</summary>
public sealed record Subscription
{
    public string Status { get; init; }
    public long? ExpiresAt { get; init; }
    public bool IsTrial { get; init; }
    public int? MaxConnections { get; init; }
}

/// <summary>Per-account feature gates — all enabled by default except
/// <see cref="Sync"/>.</summary>
public sealed record Features
{
    public bool Live { get; init; } = true;
    public bool Movies { get; init; } = true;
    public bool Series { get; init; } = true;
    public bool Catchup { get; init; } = true;
    public bool Radio { get; init; } = true;
    public bool Epg { get; init; } = true;
    public bool Sync { get; init; }
}
