using PelnoFen.Core.Common;

namespace PelnoFen.Core.Portal;

// stanja portal synca
public abstract record PortalStatus
{
    private PortalStatus() { }

    public static readonly PortalStatus IdleState = new Idle();
    public static readonly PortalStatus SyncingState = new Syncing();

    public sealed record Idle : PortalStatus;
    public sealed record Syncing : PortalStatus;
    public sealed record Online(long LastSync) : PortalStatus;
    public sealed record Offline(AppError Error, long? LastSync) : PortalStatus;
}
