using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;

namespace PelnoFen.Core.Portal;

/// <summary>What the app may show now: content, activation, or a page that blocks it.</summary>
public abstract record AppGate
{
    private AppGate() { }

    public static readonly AppGate LoadingGate = new Loading();

    public sealed record Loading : AppGate;
    public sealed record Ready(XtreamAccount Account) : AppGate;
    public sealed record Activation(string? Code, string PortalUrl, string? ActivateUrl, string? Hint,
        bool AllowManualLogin, AppError? PortalError) : AppGate;
    public sealed record Disabled(string? Message) : AppGate;
    public sealed record Maintenance(string? Message) : AppGate;
    public sealed record UpdateRequired(UpdateInfo Update) : AppGate;
    public sealed record LicenseRequired(string? Code, License License) : AppGate;
}

/// <summary>The device's licence as the portal reports it; the portal alone decides its status.</summary>
public sealed record License
{
    public const string StatusTrial = "trial";
    public const string StatusActive = "active";
    public const string StatusExpired = "expired";

    public string Status { get; init; } = StatusExpired;
    /// <summary>End of the trial or of a time-limited activation (epoch ms); null for a lifetime one.</summary>
    public long? ExpiresAt { get; init; }
    /// <summary>The device was activated once (by a partner) and that activation ran out.</summary>
    public bool Activated { get; init; }

    public bool Active => Status == StatusActive;
    public bool Trial => Status == StatusTrial;
    public bool ActiveUntil => Active && ExpiresAt is not null;
    public bool ActivationExpired => Status == StatusExpired && Activated;
    /// <summary>Neither licensed nor in trial: content stays blocked.</summary>
    public bool Required => !Active && !Trial;
    /// <summary>Required, or a dated licence or trial whose end has passed by the given (server) clock.</summary>
    public bool RequiredAt(long now) => Required || ExpiresAt <= now;

    /// <summary>Whole days left of the trial by the given clock, or null outside a trial.</summary>
    public int? TrialDaysLeft(long now) =>
        Trial && ExpiresAt is { } end ? (int)Math.Max(0, (end - now) / 86_400_000L) : null;

    /// <summary>A dated licence or trial ending within seven days.</summary>
    public bool ExpiresSoon(long now) =>
        ExpiresAt is { } end && !Required && end >= now && end - now <= 7 * 86_400_000L;
}
