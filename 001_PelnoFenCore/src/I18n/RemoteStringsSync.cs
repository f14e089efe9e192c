/*
 * Keeps the stored translation for the current language in step with the portal's i18n settings.
 * Start reacts to each distinct i18n config, and OnLanguageChanged reruns with the current one;
 * both launch Refresh in the background. A semaphore runs refreshes one at a time. Refresh clears,
 * removes, skips or downloads depending on the config version, the allowed languages and the
 * stored version, then applies the server's answer through RemoteStrings.
 */
using System.Reactive.Linq;
using PelnoFen.Core.Common;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Storage;
using PelnoFen.Core.Sync;

namespace PelnoFen.Core.I18n;

/// Preuzima prevode kad se promijeni konfiguracija portala ili jezik.
public sealed class RemoteStringsSync {
    private PortalApi _api;
    private SessionStore _session;
    private PortalConfigRepository _portal;
    private string _dir;
    private const string Tag = "I18n";
    /// <summary>
    /// Ensures that two launched refreshes never write language files at the same time.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);

    public RemoteStringsSync(PortalApi api, SessionStore session, PortalConfigRepository portal, string dir) {
        _api = api;
        _session = session;
        _portal = portal;
        _dir = dir;
    }

    /// Osvježava prevode pri svakoj promjeni i18n konfiguracije portala.
    public void Start() =>
        _portal.Config!.Where(c => c != null).Select(c => c!.I18n)
            .DistinctUntilChanged()
            .Subscribe(config => AppScope.Launch(_ => Refresh(config), Tag));

    /// Pokriva promjenu jezika za vrijeme sesije.
    public void OnLanguageChanged() {
        // Does nothing until the first config has arrived.
        if ( _portal.Config!.Value is { } config )
            AppScope.Launch(_ => Refresh(config.I18n), Tag);
    }

    private async Task Refresh(I18nConfig? config) {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try {
            // The language is read once, inside the lock, so one refresh works with a single
            // language throughout.
            var lang = Strings.Language;
            if ( config == null || config.Version <= 0 ) {
                // prevodi isključeni: sačuvani prevodi ne smiju ostati
                if ( !RemoteStrings.IsEmpty || RemoteStrings.StoredFor(_dir, lang) != null )
                    RemoteStrings.ClearAll(_dir);
                return;
            }
            // An empty language list allows every language.
            if ( config.Languages.Count > 0 && !config.Languages.Contains(lang) ) {
                RemoteStrings.Remove(_dir, lang);
                return;
            }
            var stored = RemoteStrings.StoredFor(_dir, lang);
            // A missing file gives a null version, which never equals the positive config version,
            // so the texts are then downloaded.
            if ( stored?.Version == config.Version )
                return;     // ta verzija je već sačuvana
            var token = await _session.DeviceToken().ConfigureAwait(false);
            if ( token == null )
                return;     // uređaj još nije registrovan
            // Sending the stored ETag lets the server answer 304 when the texts are unchanged.
            var response = await SyncApi.I18n(_api, "Bearer " + token, lang, stored?.Etag).ConfigureAwait(false);
            switch ( response.Code ) {
                // A 200 response without a body falls through to default and is only logged.
                case 200 when response.Body is { } body:
                    RemoteStrings.Save(_dir, lang, config.Version, response.ETag, body.Strings);
                    AppLog.I(Tag, $"Prevodi ({lang}) preuzeti: {body.Strings.Count}");
                    break;
                case 304:
                    RemoteStrings.TouchVersion(_dir, lang, config.Version);
                    break;
                case 404:
                    RemoteStrings.Remove(_dir, lang);
                    break;
                default:
                    AppLog.W(Tag, $"Prevodi ({lang}): servis odgovorio {response.Code}");
                    break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) {
            AppLog.W(Tag, "Prevodi nisu preuzeti", ex);
        }
        finally {
            _mutex.Release();
        }
    }
}
