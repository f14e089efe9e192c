/*
 * The configuration body the portal answers register and config with, and the records it nests.
 * Every part a reply may omit has a default, so readers need no null checks below the root.
 */
using System.Text.Json.Serialization;
using PelnoFen.Core.Settings;

namespace PelnoFen.Core.Portal;

/// <summary>Where a playlist came from.</summary>
public enum PlaylistOrigin { Server, Partner, Manual }

public sealed record PortalConfig
{
    public DeviceState Device { get; init; } = new();
    public Activation? Activation { get; init; }
    public PortalAccount? Account { get; init; }
    /// <summary>Null when the portal sends no list: the single <see cref="Account"/> then stands for it.</summary>
    public List<PortalPlaylist>? Playlists { get; init; }
    public Subscription? Subscription { get; init; }
    /// <summary>Null when the portal sends no licence block.</summary>
    public License? License { get; init; }
    public Features Features { get; init; } = new();
    [JsonConverter(typeof(TolerantObjectConverter<Branding>))]
    public Branding? Branding { get; init; }
    public Maintenance? Maintenance { get; init; }
    public UpdateInfo? Update { get; init; }
    public PlayerSettings Player { get; init; } = new();
    public SubtitleDefaults? Subtitles { get; init; }
    public Refresh Refresh { get; init; } = new();
    public SyncSettings Sync { get; init; } = new();
    public I18nConfig? I18n { get; init; }
    public List<PortalCommand> Commands { get; init; } = new();
    public List<Announcement> Announcements { get; init; } = new();
    /// <summary>The portal's clock (epoch ms) when it answered; 0 when not stamped.</summary>
    public long ServerTime { get; init; }
}

/// <summary>One access the portal hands out: an account plus where it comes from.</summary>
public sealed record PortalPlaylist
{
    [JsonConverter(typeof(LenientLongConverter))]
    public long? Id { get; init; }
    public string? Source { get; init; }
    public PlaylistPartner? Partner { get; init; }
    [JsonConverter(typeof(TolerantObjectConverter<Branding>))]
    public Branding? Branding { get; init; }
    public long? UpdatedAt { get; init; }
    public string ServerUrl { get; init; } = "";
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string ProfileName { get; init; } = "";
    public string Type { get; init; } = "";
    public string? M3uUrl { get; init; }
    public string? EpgUrl { get; init; }

    public override string ToString() => $"PortalPlaylist(id={Id}, server={ServerUrl}, user=***)";
}

public sealed record PlaylistPartner
{
    public string? Name { get; init; }
}

/// <summary>Playback defaults the portal sets.</summary>
public sealed record PlayerSettings
{
    public string? UserAgent { get; init; }
    public string? LiveFormat { get; init; }
    public string? EpgXmltvUrl { get; init; }
}

/// <summary>How often the app reports in and re-fetches the configuration, in seconds.</summary>
public sealed record Refresh
{
    public int HeartbeatSeconds { get; init; } = 300;
    public int ConfigSeconds { get; init; } = 3600;
}

/// <summary>A remote command ("logout", "refresh", "clear_cache") awaiting acknowledgement.</summary>
public sealed record PortalCommand
{
    public long Id { get; init; }
    public string Command { get; init; } = "";
}
