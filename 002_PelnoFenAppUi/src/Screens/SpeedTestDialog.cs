/*
 * Shows a modal speed test whose whole display is rebuilt from one local `state` value. `state` is
 * "idle", a (progress, Mbit/s) tuple while a test runs, or a `SpeedTester.Outcome` once the test
 * ends. `Populate` clears the content and button stacks and redraws them from `state`. `Run`
 * drives the tester under its own `CancellationTokenSource` and posts progress back to the UI
 * thread. It compares that source with the shared `cts` field so that callbacks and results from a
 * superseded run are dropped. `Cancel` trips the token, and the dialog's dismiss callback and the
 * card's `Unloaded` event both call it.
 */
using System;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.I18n;
using PelnoFen.Core.Playback;
using PelnoFen.Core.Settings;
using Buttons = PelnoFen.App.Ui.Controls.Buttons;
using Dialogs = PelnoFen.App.Ui.Controls.Dialogs;
using Media = PelnoFen.App.Ui.Controls.Media;

namespace PelnoFen.App.Ui.Screens;

/// <summary>
/// The speed test as a dialog: measures the download rate and the response time and rates the
/// picture quality the connection carries.
/// </summary>
public static class SpeedTestDialog
{
    /// <summary>Opens the dialog in its idle state.</summary>
    public static void Show()
    {
        var tester = App.Services.SpeedTester;
        var mag = Theme.Style == UiStyle.Mag;
        var (card, stack, _) = Dialogs.Panel(Dsl.S("speed_test_title"), 640);
        StackPanel content = new() { Spacing = 6 };
        StackPanel buttons = Dsl.HStack(14);
        buttons.HorizontalAlignment = mag
            ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        buttons.Margin = Dsl.Pad(0, 20, 0, 0);
        stack.Children.Add(Dsl.Text(Dsl.S("speed_test_hint"),
            TextKind.BodyMedium, color: Theme.Colors.Muted, maxLines: 4));
        stack.Children.Add(Dsl.Margin(content, 0, 16, 0, 0));
        stack.Children.Add(buttons);

        DialogHandle? handle = null;
        CancellationTokenSource? cts = null;
        // `state` starts as the string "idle", and any value that matches no pattern in `Populate`
        // falls to its default branch, which shows the Start button.
        object state = "idle";

        // One label/value row of the result.
        void Figure(string label, string value)
        {
            var row = Dsl.Grid("*,Auto");
            row.Margin = Dsl.Pad(0, 4);
            Dsl.Add(row,
                Dsl.At(Dsl.Text(label, TextKind.BodyLarge, color: Theme.Colors.Muted), 0, 0),
                Dsl.At(Dsl.Text(value, TextKind.TitleMedium), 0, 1));
            content.Children.Add(row);
        }
        void Populate()
        {
            var p = Theme.Colors;
            content.Children.Clear();
            buttons.Children.Clear();
            TvSurface main;
            switch (state)
            {
                // This is the running case: progress is clamped into 0..1 for the bar, and the
                // download row appears only once a positive rate has arrived.
                case (double progress, double mbps):
                    content.Children.Add(Dsl.Text(Dsl.S("speed_test_running"), TextKind.TitleMedium));
                    content.Children.Add(Dsl.Margin(Media.ProgressLine(Math.Clamp(progress, 0, 1), p.Primary), 0, 6));
                    if (mbps > 0) Figure(Dsl.S("speed_test_download"), Mbps(mbps) + " Mbit/s");
                    // `cts` is cleared at once, so Start can be pressed again before the cancelled
                    // task has finished unwinding.
                    main = Buttons.Button(Dsl.S("action_cancel"), () => { Cancel(); cts = null; state = "idle"; Populate(); });
                    break;
                case SpeedTester.Outcome.Done done:
                    Figure(Dsl.S("speed_test_download"), Mbps(done.Result.Mbps) + " Mbit/s");
                    Figure(Dsl.S("speed_test_response"), done.Result.ResponseMs + " ms");
                    // The rating colour is Success for Uhd and FullHd, Foreground for Hd, and
                    // Warning for Sd and anything slower.
                    var rating = SpeedResult.RatingOf(done.Result.Mbps);
                    content.Children.Add(Dsl.Margin(Dsl.Text(RatingText(rating), TextKind.TitleMedium,
                            color: rating switch
                            {
                                SpeedRating.Uhd or SpeedRating.FullHd => p.Success,
                                SpeedRating.Hd => p.Foreground,
                                _ => p.Warning,
                            }), 0, 8, 0, 0));
                    // An extra muted note is added when the result is flagged `Paced`.
                    if (done.Result.Paced)
                        content.Children.Add(Dsl.Margin(Dsl.Text(Dsl.S("speed_test_paced_note"),
                            TextKind.BodyMedium, color: p.Muted, maxLines: 4), 0, 6, 0, 0));
                    main = Buttons.Button(Dsl.S("speed_test_again"), Run,
                        icon: "\uE72C", style: TvButtonStyle.Primary);
                    break;
                case SpeedTester.Outcome.NoContent:
                    content.Children.Add(Dsl.Text(Dsl.S("speed_test_no_content"),
                        TextKind.BodyLarge, color: p.Warning, maxLines: 3));
                    main = Buttons.Button(Dsl.S("speed_test_again"), Run,
                        icon: "\uE72C", style: TvButtonStyle.Primary);
                    break;
                case SpeedTester.Outcome.Failed:
                    content.Children.Add(Dsl.Text(Dsl.S("speed_test_failed"),
                        TextKind.BodyLarge, color: p.Warning, maxLines: 3));
                    main = Buttons.Button(Dsl.S("speed_test_again"), Run,
                        icon: "\uE72C", style: TvButtonStyle.Primary);
                    break;
                default:
                    main = Buttons.Button(Dsl.S("speed_test_start"), Run,
                        icon: "\uE768", style: TvButtonStyle.Primary);
                    break;
            }
            buttons.Children.Add(main);
            // While a test runs, the Close button is left out, so Cancel is the only action
            // offered.
            if (state is not (double _, double _))
                buttons.Children.Add(Buttons.Button(Dsl.S("action_close"), () => handle?.Close()));
            // Focus is set on `Loaded` because a control cannot take focus before it is in the
            // visual tree.
            main.Loaded += (_, _) => main.Focus(FocusState.Programmatic);
        }

        async void Run()
        {
            // This guard ignores Start while a run still owns `cts`.
            if (cts != null) return;
            var run = new CancellationTokenSource();
            cts = run;
            state = (0d, 0d);
            Populate();
            // The context is captured here so progress callbacks can be posted back to the UI
            // thread; with no context, progress updates are simply not shown.
            var ui = SynchronizationContext.Current;
            try
            {
                var outcome = await tester.Run((elapsed, mbps) => ui?.Post(_ =>
                {
                    // Updates are applied only if this run still owns `cts` and the dialog is
                    // still in its running state. Each update's progress is elapsed ÷
                    // `DurationMs`, so at half the duration the bar reads 0.5.
                    if (cts == run && state is (double _, double _))
                    {
                        state = ((double)elapsed / SpeedTester.DurationMs, mbps);
                        Populate();
                    }
                }, null), run.Token);
                // If the user cancelled, or a newer run took over, this run's outcome is
                // discarded.
                if (cts != run) return;
                state = outcome;
            }
            catch (OperationCanceledException)
            {
                state = "idle";
            }
            finally
            {
                // `cts` is cleared only if it still belongs to this run, so a newer run's source
                // is not wiped out.
                if (cts == run) cts = null;
            }
            // The dialog is redrawn only if it is still open.
            if (handle?.IsOpen ?? false) Populate();
        }

        void Cancel() => cts?.Cancel();

        Populate();
        // `Populate` runs before the dialog is shown, so the card opens already filled in its idle
        // state.
        handle = Dialogs.Show(card, () => Cancel(), null, true);
        card.Unloaded += (_, _) => Cancel();
    }

    private static string RatingText(SpeedRating rating) => Dsl.S(rating switch
    {
        SpeedRating.Uhd => "speed_test_rating_uhd",
        SpeedRating.FullHd => "speed_test_rating_fullhd",
        SpeedRating.Hd => "speed_test_rating_hd",
        SpeedRating.Sd => "speed_test_rating_sd",
        _ => "speed_test_rating_slow",
    });

    /// <summary>
    /// Rates of 100 Mbit/s or more show no decimals and lower rates show one, in `Strings.Culture`;
    /// for example 250.4 becomes "250" and 12.34 becomes "12.3".
    /// </summary>
    private static string Mbps(double mbps)
        => mbps >= 100 ? mbps.ToString("0", Strings.Culture) : mbps.ToString("0.0", Strings.Culture);
}
