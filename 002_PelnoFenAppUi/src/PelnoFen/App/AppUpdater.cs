/*
 * Checks how the last update attempt ended, downloads one verified installer at a time, and
 * launches it on request. The constructor reads the journal once and sets `JustUpdatedTo`,
 * `_failedSha256` and `_incomplete`. `Install` takes the single run slot under `_gate` and starts
 * `Run` in the background. `Run` stores the verified setup in `_ready` and frees the slot.
 * `FinishInstall` takes `_ready`, records the attempt in the journal, starts the installer and
 * exits the app. Progress reaches the UI through `_progress`.
 */
using System.Diagnostics;
using PelnoFen.App.Ui.Screens;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Portal;

namespace PelnoFen.App;

/// <summary>Installs a verified Windows update and closes the app when the installer starts.</summary>
public sealed class AppUpdater
{
    private const string Tag = "Update";

    private readonly AppServices _services;
    private readonly MutableState<UpdateProgress> _progress = new(UpdateProgress.IdleState);
    private readonly UpdateJournal? _journal;
    private readonly UpdateDownloader? _downloader;
    private readonly Lock _gate = new();
    /// <summary>
    /// Token source of the one active download, or null when none runs; read and written only under
    /// `_gate`.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// A verified download waiting for the user to confirm; `FinishInstall` consumes it once, under
    /// `_gate`.
    /// </summary>
    private (string Setup, UpdateOffer Offer)? _ready;
    /// <summary>
    /// Hash of the build whose last install ended incomplete or failed; it blocks an automatic
    /// retry of that same build.
    /// </summary>
    private string? _failedSha256;
    private readonly UpdateOutcome.Incomplete? _incomplete;

    public AppUpdater(AppServices services, string installDir)
    {
        _services = services;
        var root = Path.Combine(services.DataDir, "updates");
        _downloader = new UpdateDownloader(UpdateDownloader.CreateHttp(), root);
        _journal = new UpdateJournal(Path.Combine(root, "update.json"));
        InstallDir = Path.TrimEndingDirectorySeparator(installDir);
        // A copy counts as installed only when Uninstall.exe sits in the install directory;
        // otherwise `CanInstall` is always false.
        IsInstalled = File.Exists(Path.Combine(InstallDir, "Uninstall.exe"));
        // The journal compares the running version and the install marker with the recorded
        // attempt to classify how that attempt ended.
        var outcome = _journal.Check(AppConfig.VersionName, InstallMarker.Read(InstallDir));
        switch (outcome)
        {
            case UpdateOutcome.Succeeded s:
                JustUpdatedTo = s.Version;
                AppLog.I(Tag, $"Ažurirano na {s.Version}");
                // Once the update has succeeded, the downloaded installer files are no longer
                // needed.
                _downloader.Cleanup();
                break;
            case UpdateOutcome.Incomplete c:
                _failedSha256 = c.Attempt.Sha256;
                _incomplete = c;
                break;
            case UpdateOutcome.Failed f:
                _failedSha256 = f.Sha256;
                break;
        }
    }

    /// <summary>Whether the last attempt stopped because the installer was cancelled or failed.</summary>
    public bool InstallIncomplete => _incomplete is not null;

    /// <summary>
    /// The portal's URL is used only if it is absolute and http or https; any other value falls
    /// back to the base portal address, trimmed of a trailing slash, plus /download/windows.
    /// </summary>
    private string DownloadPage => _services.Portal.Config.Value?.Update?.Url is { } url
                                   && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                                   && uri.Scheme is "https" or "http"
        ? uri.AbsoluteUri
        : $"{AppConfig.PortalBaseUrl.TrimEnd('/')}/download/windows";

    /// <summary>Tries the recorded installer again after a cancelled or failed attempt.</summary>
    public void Reinstall()
    {
        // Retries only when the recorded setup file still exists; if it is missing, or launching
        // throws, the download page opens instead.
        if (_incomplete?.Setup is { } setup && File.Exists(setup))
        {
            try
            {
                // Marks the attempt as started again, not failed, with a fresh time, so the next
                // start judges this new try.
                _journal!.Started(_incomplete.Attempt with { Failed = false, StartedAt = Clock.Now });
                Launch(setup);
                AppLog.I(Tag, $"Ponovna instalacija {_incomplete.Version} pokrenuta — aplikacija se zatvara");
                App.ExitForUpdate();
                return;
            }
            catch (Exception e)
            {
                AppLog.W(Tag, "Ponovna instalacija nije pokrenuta", e);
            }
        }

        Shell.OpenUrl(DownloadPage);
    }

    public IState<UpdateProgress> Progress => _progress;

    public string InstallDir { get; }

    public bool IsInstalled { get; }

    /// <summary>The version that was just installed, to announce once after a successful update.</summary>
    public string? JustUpdatedTo { get; }

    public UpdateOffer Offer(UpdateInfo? update)
        => update is null ? UpdateOffer.NoneOffer : UpdatePolicy.Evaluate(update, AppConfig.VersionName, AppConfig.IsDebug);

    /// <summary>The offer for the update the portal reported.</summary>
    public UpdateOffer CurrentOffer => Offer(_services.Portal.Config.Value?.Update);

    /// <summary>An update may be installed only into an installed copy and when the offer can be downloaded.</summary>
    public bool CanInstall(UpdateOffer offer) => IsInstalled && offer.CanDownload;

    /// <summary>A mandatory update may be applied by itself, but only once per build: a failed install must not retry on every start.</summary>
    public bool ShouldInstallAutomatically(UpdateOffer offer)
        => offer.Kind == UpdateKind.Required && CanInstall(offer) && offer.Sha256 != _failedSha256;

    /// <summary>Whether this exact build's installer has just failed, ending incomplete or rejected.</summary>
    public bool FailedBefore(UpdateOffer offer) => offer.Sha256 is not null && offer.Sha256 == _failedSha256;

    public void Install(UpdateOffer offer, bool openLinkOnFailure = false)
    {
        if (!CanInstall(offer))
        {
            return;
        }

        // A second call while a download runs returns without starting anything.
        var run = new CancellationTokenSource();
        using (_gate.EnterScope())
        {
            if (_running is not null)
            {
                return;
            }

            _running = run;
        }

        // Set before the background work begins, so the UI shows the download right away.
        _progress.Value = new UpdateProgress.Downloading(0);
        AppScope.Launch(ct => Run(offer, run, openLinkOnFailure, ct), Tag);
    }

    /// <summary>Cancels a running download.</summary>
    public void Cancel()
    {
        using (_gate.EnterScope())
        {
            _running?.Cancel();
        }
    }

    private async Task Run(UpdateOffer offer, CancellationTokenSource run, bool openLinkOnFailure, CancellationToken appToken)
    {
        // Either the user's `Cancel` or app shutdown stops the download.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(run.Token, appToken);
        try
        {
            // Holds the last whole percent published; -1 makes the first callback, even at 0%,
            // publish. Fractions 0.421 and 0.428 both give 42, so only the first of them updates
            // progress.
            var lastPercent = -1;
            try
            {
                var setup = await _downloader!.Download(
                        offer,
                        fraction =>
                        {
                            var percent = (int)(fraction * 100);
                            if (Interlocked.Exchange(ref lastPercent, percent) != percent)
                            {
                                _progress.Value = new UpdateProgress.Downloading(fraction);
                            }
                        },
                        linked.Token)
                    .ConfigureAwait(false);
                // A cancel that lands just after the download finished still discards the result
                // instead of offering it.
                linked.Token.ThrowIfCancellationRequested();
                using (_gate.EnterScope())
                {
                    _ready = (setup, offer);
                }

                _progress.Value = UpdateProgress.ReadyState;
                AppLog.I(Tag, $"Nova verzija {offer.DisplayVersion} preuzeta i provjerena — čeka OK za ponovno pokretanje");
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested)
            {
                // The filter sends only cancellation from these tokens here; any other
                // `OperationCanceledException` is handled as a failure below.
                _progress.Value = UpdateProgress.IdleState;
            }
            catch (Exception e)
            {
                AppLog.W(Tag, "Ažuriranje nije uspjelo", e);
                _journal!.Clear();
                // Verification failures are reported separately, and the fallback link opens only
                // for other failures when the caller asked for it.
                var verification = e is UpdateVerificationException;
                _progress.Value = new UpdateProgress.Failed(verification);
                if (openLinkOnFailure && !verification && offer.Link is { } link)
                {
                    Shell.OpenUrl(link.AbsoluteUri);
                }
            }
            finally
            {
                using (_gate.EnterScope())
                {
                    // Clears the slot only if it still belongs to this run.
                    if (ReferenceEquals(_running, run))
                    {
                        _running = null;
                    }
                }

                run.Dispose();
            }
        }
        finally
        {
            linked?.Dispose();
        }
    }

    /// <summary>
    /// Takes and clears `_ready` under the lock, so a second call finds nothing and returns.
    /// </summary>
    public void FinishInstall()
    {
        string setup;
        UpdateOffer offer;
        using (_gate.EnterScope())
        {
            if (_ready is not { } ready)
            {
                return;
            }

            (setup, offer) = ready;
            _ready = null;
        }

        try
        {
            _progress.Value = UpdateProgress.InstallingState;
            // Records the attempt before launching, so the next start can tell whether the
            // installer finished, failed or was cancelled.
            _journal!.Started(new UpdateAttempt(AppConfig.VersionName, offer.Version, offer.Sha256, Clock.Now, false, setup));
            Launch(setup);
            AppLog.I(Tag, $"Instalacija {offer.DisplayVersion} pokrenuta — aplikacija se zatvara");
            App.ExitForUpdate();
        }
        catch (Exception e)
        {
            AppLog.W(Tag, "Instalacija nije pokrenuta", e);
            // `_ready` was already cleared, so after this failure a new download is needed before
            // installing.
            _journal!.Clear();
            _progress.Value = new UpdateProgress.Failed(false);
        }
    }

    private void Launch(string setup)
    {
        // Shell execute lets Windows start the installer as a normal program, including any
        // elevation prompt it requests.
        var info = new ProcessStartInfo(setup, UpdatePolicy.InstallerArguments(InstallDir))
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(setup),
        };
        // Only the start matters, so the process handle is released at once; a null result counts
        // as a launch failure.
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Instalacija nije pokrenuta");
    }
}
