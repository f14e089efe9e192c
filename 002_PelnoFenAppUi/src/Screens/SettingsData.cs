using PelnoFen.Core.Domain;
using PelnoFen.Core.Playback;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Settings;
using PelnoFen.Core.Xtream;

namespace PelnoFen.App.Ui.Screens;

/// <summary>Everything the settings panels show, combined into one value that repaints them when it changes.</summary>
public sealed record SettingsData(
    AppPreferences Prefs,
    PortalConfig? Config,
    XtreamAccount? Account,
    XtreamAuth? Auth,
    PortalStatus Portal,
    IReadOnlyList<ExternalPlayer> Players,
    IReadOnlyDictionary<ContentType, int> HiddenCounts,
    UiStyle Style,
    bool SyncEnabled,
    SyncPanelState Sync,
    string InstallId,
    PlaylistSet Playlists);
