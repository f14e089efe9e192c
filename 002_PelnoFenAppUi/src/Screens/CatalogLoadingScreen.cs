/*
 * Runs a catalog warm-up in the background and shows each section's progress on a loading screen.
 * CatalogLoad waits for services.Current to hold an account, optionally marks the catalog stale,
 * then has CatalogWarmup.Run refresh the sections, publishing each section's step into its Steps
 * state through Report. The completion callback is held until at least MinShowMs has passed since
 * construction, then posted to the UI queue with any error. CatalogLoadingScreen watches Steps and
 * rebuilds one badge and label per section on each change.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Microsoft.UI.Xaml.Media.Imaging;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Net;

namespace PelnoFen.App.Ui.Screens;

public sealed class CatalogLoad
{
    private const string Tag = "Catalog";
    private const long MinShowMs = 700;

    /// <summary>
    /// Taken when the load is constructed, not when Start runs; both the minimum display time and
    /// the screen's continue delay are measured from it.
    /// </summary>
    public long StartedAt { get; } = Environment.TickCount64;
    public bool Force { get; }
    public IReadOnlyList<CatalogSection> Sections { get; }

    private readonly MutableState<IReadOnlyDictionary<CatalogSection, WarmupStep>> _steps;
    public IState<IReadOnlyDictionary<CatalogSection, WarmupStep>> Steps => _steps;

    public CatalogLoad(bool force, IReadOnlyList<CatalogSection> sections)
    {
        Force = force;
        Sections = sections;
        // Every section starts as Pending so the screen can draw all of them before any report
        // arrives; a duplicate section in the list makes ToDictionary throw.
        _steps = new MutableState<IReadOnlyDictionary<CatalogSection, WarmupStep>>(
            sections.ToDictionary(s => s, _ => WarmupStep.Pending));
    }

    public void Start(AppServices services, DispatcherQueue ui, Action<AppError?> done)
        => AppScope.Launch(async ct =>
        {
            AppError? error = null;
            try
            {
                if (services.Current.Value == null)
                    await services.Current.Flow.Where(account => account != null).FirstAsync().Timeout(TimeSpan.FromSeconds(10));
                // Marking stale comes before the warm-up so this refresh pass runs against the
                // stale state.
                if (Force) await services.Catalog.MarkAllStale();
                error = await CatalogWarmup.Run(
                    Sections,
                    section => services.Catalog.EnsureFresh(section, 43_200_000L),
                    Report);
            }
            catch (Exception ex)
            {
                AppLog.W(Tag, "", ex);
                error = NetErrors.ToAppError(ex);
            }
            // Pads the load to at least MinShowMs: finishing 250 ms after StartedAt leaves a 450
            // ms delay, while finishing at 700 ms or later skips it.
            long left = MinShowMs - (Environment.TickCount64 - StartedAt);
            if (left > 0) await Task.Delay(TimeSpan.FromMilliseconds(left));
            // done receives null on success, or the error returned by the warm-up or produced in
            // the catch.
            ui.TryEnqueue(() => done(error));
        }, Tag);

    /// <summary>
    /// Each report copies the dictionary and replaces one entry, so observers get a new instance
    /// instead of a mutated one.
    /// </summary>
    private void Report(CatalogSection section, WarmupStep step)
        => _steps.Update(steps => new Dictionary<CatalogSection, WarmupStep>(steps) { [section] = step });
}

/// Catalog load: list sections with their status. Continue appears after 6 s.
public sealed class CatalogLoadingScreen : Screen
{
    private const long ContinueAfterMs = 6000;

    private readonly CatalogLoad _load;
    private readonly StackPanel _sections = new() { Orientation = Orientation.Horizontal, Spacing = 24, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly StackPanel _skip;
    private readonly Controls.TvSurface _continue;
    private DispatcherQueueTimer? _timer;

    public CatalogLoadingScreen(CatalogLoad load, Action onContinue)
    {
        _load = load;
        Palette p = Theme.Colors;
        Children.Add(Backdrop.Create());

        TextBlock prompt = Dsl.Text(Dsl.S(load.Force ? "win_list_updating" : "win_list_loading"), TextKind.TitleMedium);
        prompt.HorizontalAlignment = HorizontalAlignment.Center;
        _continue = Controls.Buttons.Button(Dsl.S("win_list_continue"), onContinue, "\uE72A", Controls.TvButtonStyle.Secondary);
        _continue.HorizontalAlignment = HorizontalAlignment.Center;
        TextBlock hint = Dsl.Text(Dsl.S("win_list_background"), TextKind.BodySmall, p.Muted, maxLines: 2);
        hint.TextAlignment = TextAlignment.Center;
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        _skip = Dsl.Visible(Dsl.VStack(10, _continue, hint), false);

        StackPanel content = Dsl.VStack(16, prompt, _sections, Dsl.Margin(_skip, top: 8));
        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Top;

        Grid root = Dsl.Grid(null, "*,Auto,*");
        Dsl.Add(root,
            Dsl.At(Dsl.Center(Dsl.VStack(28, SectionScaffold.AppLogo(width: 320, height: 62), Dsl.Center(Controls.States.Spinner(36)))), 1, 0),
            Dsl.At(Dsl.Margin(content, left: 32, top: 28, right: 32), 2, 0));
        Children.Add(root);

        // Render runs for each Steps value Watch delivers.
        Watch(load.Steps, Render);
    }

    protected override void OnShown()
    {
        // Measured from the load's start, not from when the screen appears: shown 2000 ms after
        // the start, the timer is set to 4000 ms; shown after 6000 ms, the button appears at once.
        long wait = ContinueAfterMs - (Environment.TickCount64 - _load.StartedAt);
        if (wait <= 0) ShowContinue();
        else
        {
            // The timer is created once and reused across show and hide cycles; only its interval
            // is recomputed.
            if (_timer == null)
            {
                _timer = DispatcherQueue.CreateTimer();
                _timer.IsRepeating = false;
                _timer.Tick += (_, _) => ShowContinue();
            }
            _timer.Interval = TimeSpan.FromMilliseconds(wait);
            _timer.Start();
        }
    }

    /// <summary>
    /// Stopping on hide keeps ShowContinue from firing while hidden; the next OnShown restarts the
    /// timer with the remaining time.
    /// </summary>
    protected override void OnHidden() => _timer?.Stop();

    public override void FocusInitial()
    {
        if (_skip.Visibility == Visibility.Visible) FocusWhenReady(_continue);
    }

    private void ShowContinue()
    {
        // Makes repeated calls, such as a tick followed by an immediate call from a later OnShown,
        // do nothing.
        if (_skip.Visibility == Visibility.Visible) return;
        _skip.Visibility = Visibility.Visible;
        // Focus is deferred at low priority so the newly visible button is queued behind pending
        // UI work, and is skipped if the screen is unloaded or a dialog is open.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (IsLoaded && !Dialogs.AnyOpen) _continue.Focus(FocusState.Programmatic);
        });
    }

    private void Render(IReadOnlyDictionary<CatalogSection, WarmupStep> steps)
    {
        Palette p = Theme.Colors;
        _sections.Children.Clear();
        // Order follows _load.Sections, not the dictionary.
        foreach (CatalogSection section in _load.Sections)
        {
            // A section missing from the map yields the enum's default value.
            WarmupStep step = steps.GetValueOrDefault(section);
            FrameworkElement badge = step switch
            {
                WarmupStep.Loading => States.Spinner(14),
                WarmupStep.Done => Dsl.Icon("\uE73E", 14, p.Success),
                WarmupStep.Failed => Dsl.Icon("\uE7BA", 14, p.Warning),
                _ => Dsl.Dot(7, p.Subtle)
            };
            // The fixed slot keeps labels aligned whether the badge is a 14-pixel spinner or icon
            // or a 7-pixel dot.
            Grid badgeSlot = new() { Width = 16, Height = 16 };
            badgeSlot.Children.Add(Dsl.Center(badge));
            TextBlock label = Dsl.Text(Dsl.S(LabelKey(section)), TextKind.LabelLarge, step switch
            {
                WarmupStep.Pending => p.Subtle,
                WarmupStep.Loading => p.Foreground,
                WarmupStep.Failed => p.Warning,
                _ => p.MutedStrong
            });
            _sections.Children.Add(Dsl.HStack(8, Dsl.Center(badgeSlot), Dsl.Center(label)));
        }
    }

    /// <summary>
    /// Any section other than Live or Movies uses the Series label.
    /// </summary>
    private static string LabelKey(CatalogSection section) => section switch
    {
        CatalogSection.Live => Sections.LabelKey(Section.Live),
        CatalogSection.Movies => Sections.LabelKey(Section.Movies),
        _ => Sections.LabelKey(Section.Series)
    };
}
