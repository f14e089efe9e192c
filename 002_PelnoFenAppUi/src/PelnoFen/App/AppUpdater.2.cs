using System.Diagnostics;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Portal;
using PelnoFen.App.Ui.Screens;

namespace PelnoFen.App;

/// Self-update of the installed desktop build from the portal feed.
/// The verified local setup starts only after the explicit in-app OK.
public sealed class AppUpdater {
    private const string Tag = "Update";

    private readonly AppServices _services;
    private readonly UpdateDownloader _downloader;
    private readonly UpdateJournal _journal;
    private readonly MutableState<UpdateProgress> _progress = new(UpdateProgress.IdleState);
    private readonly Lock _gate = new();

    private CancellationTokenSource? _running;
    private (string Setup, UpdateOffer Offer)? _ready;
    private string? _failedSha256;

    public AppUpdater(AppServices services, string installDir) {
        _services = services;
        string staging = Path.Combine(services.DataDir, "updates");
        _downloader = new UpdateDownloader(UpdateDownloader.CreateHttp(), staging);
        _journal = new UpdateJournal(Path.Combine(staging, "update.json"));

        InstallDir = Path.TrimEndingDirectorySeparator(installDir);
        IsInstalled = File.Exists(Path.Combine(InstallDir, "Uninstall.exe"));

        switch (_journal.Check(AppConfig.VersionName)) {
            case UpdateOutcome.Succeeded done:
                JustUpdatedTo = done.Version;
                AppLog.I(Tag, $"Ažurirano na {done.Version}");
                _downloader.Cleanup();
                break;
            case UpdateOutcome.Failed failed:
                _failedSha256 = failed.Sha256;
                break;
        }
    }

    public IState<UpdateProgress> Progress => _progress;
    public string InstallDir { get; }
    public bool IsInstalled { get; }

    /// The version this start was updated to, when it follows an in-app update.
    public string? JustUpdatedTo { get; }

    /// What the portal offers this installation, or nothing when it must not.
    public UpdateOffer Offer(UpdateInfo? update) => update is null
        ? UpdateOffer.NoneOffer
        : UpdatePolicy.Evaluate(update, AppConfig.VersionName, AppConfig.IsDebug);

    /// The offer published with the current feed; empty before it arrives.
    public UpdateOffer CurrentOffer => Offer(_services.Portal.Config.Value?.Update);

    public bool CanInstall(UpdateOffer offer) => IsInstalled && offer.CanDownload;

    /// A required update that installs without asking, unless its download
    /// is the one that failed last time.
    public bool ShouldInstallAutomatically(UpdateOffer offer) =>
        offer.Kind == UpdateKind.Required && CanInstall(offer)
        && offer.Sha256 != _failedSha256;

    /// True for the offer agreed at the last failed attempt; by hash, not by
    /// version, so a retry with a corrected download is not flagged.
    public bool FailedBefore(UpdateOffer offer) =>
        offer.Sha256 is not null && offer.Sha256 == _failedSha256;

    public void Install(UpdateOffer offer, bool openLinkOnFailure = false) {
        if (!CanInstall(offer)) return;

        var run = new CancellationTokenSource();
        using (_gate.EnterScope()) {
            if (_running is not null) return;
            _running = run;
        }

        _progress.Value = new UpdateProgress.Downloading(0);
        AppScope.Launch(ct => Run(offer, run, openLinkOnFailure, ct), Tag);
    }

    public void Cancel() {
        using (_gate.EnterScope()) _running?.Cancel();
    }

    private async Task Run(UpdateOffer offer, CancellationTokenSource run, bool openLinkOnFailure, CancellationToken appToken) {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(run.Token, appToken);
        try {
            int reported = -1;
            string setup = await _downloader.Download(offer, fraction => {
                var percent = (int)(fraction * 100);
                if (Interlocked.Exchange(ref reported, percent) == percent) return;
                _progress.Value = new UpdateProgress.Downloading(fraction);
            }, linked.Token).ConfigureAwait(false);

            linked.Token.ThrowIfCancellationRequested();
            using (_gate.EnterScope()) _ready = (setup, offer);
            _progress.Value = UpdateProgress.ReadyState;
            AppLog.I(Tag, $"Nova verzija {offer.DisplayVersion} preuzeta i provjerena — čeka OK za ponovno pokretanje");
        } catch (OperationCanceledException) when (linked.IsCancellationRequested) {
            _progress.Value = UpdateProgress.IdleState;
        } catch (Exception e) {
            AppLog.W(Tag, "", e);
            _journal.Clear();

            bool verification = e is UpdateVerificationException;
            _progress.Value = new UpdateProgress.Failed(verification);

            // Verification failures stay inside the app; only a transport
            // failure may fall back to the download page.
            if (openLinkOnFailure && !verification && offer.Link is { } link)
                Shell.OpenUrl(link.AbsoluteUri);
        } finally {
            using (_gate.EnterScope()) {
                if (ReferenceEquals(_running, run)) _running = null;
            }
            run.Dispose();
        }
    }

    /// Called only after the user pressed the in-app OK on ReadyState.
    public void FinishInstall() {
        (string Setup, UpdateOffer Offer) ready;
        using (_gate.EnterScope()) {
            if (_ready is not { } staged) return;
            ready = staged;
            // From here the user's consent is spent: a second OK must not
            // relaunch the installer against a file Inno is about to delete.
            _ready = null;
        }

        try {
            // The journal is written before the launch: the installer replaces
            // this very file, so the record must already be on disk when the
            // new version wakes up.
            _progress.Value = UpdateProgress.InstallingState;
            _journal.Started(new UpdateAttempt(
                AppConfig.VersionName, ready.Offer.Version, ready.Offer.Sha256,
                Clock.Now, SelfOutsideInstallDirectory: false));

            Launch(ready.Setup);
            AppLog.I(Tag, $"Instalacija {ready.Offer.DisplayVersion} pokrenuta — aplikacija se zatvara");
            App.ExitForUpdate();
        } catch (Exception e) {
            AppLog.W(Tag, "", e);
            _journal.Clear();
            _progress.Value = new UpdateProgress.Failed(VerificationFailed: false);
        }
    }

    private void Launch(string setup) {
        var start = new ProcessStartInfo(setup, UpdatePolicy.InstallerArguments(InstallDir)) {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(setup)!
        };
        using var _ = Process.Start(start)
            ?? throw new InvalidOperationException("Instalacija nije pokrenuta");
    }
}
