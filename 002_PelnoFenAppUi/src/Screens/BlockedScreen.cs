/*
 * Builds the full-window blocking screens shown when the app cannot continue: disabled,
 * maintenance, required update, license and account problem. Every static factory picks an icon, a
 * title, a message, action buttons and an optional extra element, then hands them to the one
 * private constructor. That constructor lays them out as a centered, scrollable column over a
 * backdrop and remembers the first action control for initial focus. Most buttons call
 * App.State.RetryPortal or RetryAccount, and the installable update screen may start installing
 * once it is loaded. Small helpers below supply the playlist picker, playlist labels, opening
 * external URLs and local-midnight arithmetic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.I18n;
using PelnoFen.Core.Portal;
using static PelnoFen.App.Ui.Dsl;

namespace PelnoFen.App.Ui.Screens;

/// <summary>
/// Zaslon koji blokira appu kad je gate izvan strict moda (onboarding / ažuriranje / održavanje /
/// isteklo izdanje / problem s računom). Dirigent svako ponovno računanje zamjenjuje zaslonom.
/// </summary>
public sealed class BlockedScreen : Screen
{
    /// <summary>
    /// First Control in the action row. It is null when no actions are passed, as on the
    /// installable update screen, and then FocusInitial does nothing.
    /// </summary>
    private readonly Control? _focus;

    /// <summary>
    /// Column order is icon tile, heading, optional message, action row, optional extra and device
    /// line. Gaps come from top margins rather than stack spacing.
    /// </summary>
    private BlockedScreen(string icon, string title, string message,
        IEnumerable<FrameworkElement> actions, FrameworkElement? extra = null)
    {
        var p = Theme.Colors;
        Children.Add(Backdrop.Create());

        var heading = Text(title, TextKind.HeadlineMedium, null, 3);
        heading.TextAlignment = TextAlignment.Center;
        var content = VStack(0,
            Dsl.Center(Buttons.IconTile(icon, 72)),
            Dsl.Margin(heading, 0, 22, 0, 0));
        // A null or whitespace message adds no body at all. Maintenance can pass null here.
        if (!string.IsNullOrWhiteSpace(message))
        {
            var body = Text(message, TextKind.BodyLarge, p.MutedStrong, 12);
            body.TextAlignment = TextAlignment.Center;
            content.Children.Add(Dsl.Margin(body, 0, 10, 0, 0));
        }

        var row = HStack(12);
        row.HorizontalAlignment = HorizontalAlignment.Center;
        foreach (var a in actions) row.Children.Add(a);
        content.Children.Add(Dsl.Margin(row, 0, 24, 0, 0));
        if (extra is not null) content.Children.Add(Dsl.Margin(extra, 0, 20, 0, 0));

        // Starts empty and is filled from App.State.DeviceLine on Loaded, so it shows the value at
        // the moment the screen appears rather than when it was built.
        var device = Text("", TextKind.BodySmall, p.Subtle, 1);
        device.HorizontalAlignment = HorizontalAlignment.Center;
        device.Loaded += (_, _) => device.Text = App.State.DeviceLine;
        content.Children.Add(Dsl.Margin(device, 0, 24, 0, 0));
        // Poravna SVU djecu centrirano (tekst je već TextAlignment.Center gore; ovo hvata sve elemente).
        foreach (var child in content.Children.OfType<FrameworkElement>())
            child.HorizontalAlignment = HorizontalAlignment.Center;

        // Caps line length on wide screens. The ScrollViewer lets tall content such as long
        // release notes scroll, and IsTabStop false keeps the viewer itself out of keyboard focus
        // so focus lands on the buttons.
        content.MaxWidth = 640;
        Children.Add(new ScrollViewer
        {
            Content = Dsl.Margin(Dsl.Center(content), 32),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsTabStop = false
        });
        // Actions are FrameworkElements, so any non-Control entries are skipped when picking the
        // focus target.
        _focus = row.Children.OfType<Control>().FirstOrDefault();
    }

    public override void FocusInitial()
    {
        if (_focus is not null) FocusWhenReady(_focus);
    }

    // ---------------- factories ----------------

    public static BlockedScreen Disabled(string? message) => new("\uE72E",
        S("disabled_title"), message ?? S("disabled_message"),
        // Korisnik se vraća nakon što to riješi s partnerom — nema smisla gasiti app.
        [Buttons.Button(S("activation_check_now"), () => App.State.RetryPortal(),
            Theme.GlyphReactivate, TvButtonStyle.Primary)]);

    /// <summary>
    /// Unlike Disabled, a null message is passed through unchanged, so the screen shows only the
    /// title and the retry button.
    /// </summary>
    public static BlockedScreen Maintenance(string? message) => new(Theme.GlyphMaintenance,
        S("maintenance_title"), message,
        [Buttons.Button(S("action_retry"), () => App.State.RetryPortal(),
            Theme.GlyphReactivate, TvButtonStyle.Primary)]);

    /// <summary>
    /// Gives three outcomes. The first is not installable with no link: a check-again button and an
    /// "unavailable" note. The second is not installable with a link: "update now" plus
    /// check-again. The third is installable: no buttons, and a progress view as the extra element.
    /// </summary>
    public static BlockedScreen Update(UpdateInfo update)
    {
        var updater = App.Updater;
        var offer = updater.Offer(update);
        // Without a version from the offer, no version line is built.
        var versionLine = offer.Version is null
            ? null : S("update_available_title", offer.Version);
        // Footer (aktivacijski kod + podrška) VIDLJIV i na ažuriranju-zaslonu.
        var footer = UpdateFooter();

        // The footer is attached in all three cases, so the activation code and support contact
        // stay visible.
        if (!updater.CanInstall(offer))
        {
            // Bez otvoriva linka: ne navodimo sustav za instalaciju.
            // Korisnik ostaje na ovom prikazu i može provjeriti ponovno.
            if (offer.Link is null)
                return new BlockedScreen(Theme.GlyphUpdate, S("update_required_title"),
                    UpdateUi.Join(S("update_required_message"), versionLine, UpdateUi.WhatsNew(offer),
                        S("update_unavailable")),
                    [UpdateProgressView.CheckAgainButton()], footer);
            return new BlockedScreen(Theme.GlyphUpdate, S("update_required_title"),
                UpdateUi.Join(S("update_required_message"), versionLine, UpdateUi.WhatsNew(offer)),
                [
                    Buttons.Button(S("update_now"), () => UpdateUi.Update(offer),
                        Theme.GlyphUpdate, TvButtonStyle.Primary),
                    UpdateProgressView.CheckAgainButton()
                ], footer);
        }

        // In the installable case the progress view replaces the buttons. The footer is stacked
        // under it only when one exists.
        var progress = new UpdateProgressView(offer, true);
        var nowText = updater.ShouldInstallAutomatically(offer)
            ? S("win_update_required_auto")
            : S("update_required_message");
        var screen = new BlockedScreen(Theme.GlyphUpdate, S("update_required_title"),
            UpdateUi.Join(nowText, versionLine, UpdateUi.WhatsNew(offer)), [],
            footer is null ? progress : VStack(20, progress, footer));
        // Installation starts only once the screen is in the visual tree.
        // ShouldInstallAutomatically is asked again at that point rather than reusing the earlier
        // result.
        screen.Loaded += (_, _) =>
        {
            if (updater.ShouldInstallAutomatically(offer)) updater.Install(offer);
        };
        return screen;
    }

    /// <summary>Aktivacijski kod + kontakt podrške partnera; null bez oba.</summary>
    private static FrameworkElement? UpdateFooter()
    {
        var p = Theme.Colors;
        var parts = new StackPanel { Spacing = 4 };
        // Any missing link in the chain from config to activation to code simply omits the code
        // line.
        if (App.Services.Portal.Config.Value?.Activation?.Code is { } code)
        {
            var codeText = Text($"{S("activation_code_label")}: {code}", TextKind.TitleSmall, null, 1);
            codeText.HorizontalAlignment = HorizontalAlignment.Center;
            parts.Children.Add(codeText);
        }
        if (App.State.SupportText is { } support)
        {
            var supportText = Text($"{S("settings_support")}: {support}", TextKind.BodyMedium, p.MutedStrong, 4);
            supportText.TextAlignment = TextAlignment.Center;
            supportText.HorizontalAlignment = HorizontalAlignment.Center;
            parts.Children.Add(supportText);
        }
        // Null signals that there is nothing to show, so Update uses the bare progress view
        // instead of an empty stack.
        return parts.Children.Count > 0 ? parts : null;
    }

    public static BlockedScreen License(AppGate.LicenseRequired gate)
    {
        var p = Theme.Colors;
        // Hyphens are stripped for the URL. For example, "AB12-CD34" gives PortalBaseUrl +
        // "/buy?code=AB12CD34", and a null code gives just "/buy".
        var digits = gate.Code?.Replace("-", "");
        // Stranica za kupnju s kodom uređaja kao prefill.
        var buyUrl = $"{AppConfig.PortalBaseUrl}" +
                     $"/buy{(digits is null ? "" : "?code=" + Uri.EscapeDataString(digits))}";

        // QR + kod: odmah da se vidi pri otvaranju.
        FrameworkElement? extra = null;
        // The large code text and the QR code appear only when the gate carries a code. The QR
        // encodes the same buyUrl as the web button.
        if (gate.Code is { } code)
        {
            var codeText = Text(code, TextKind.DisplaySmall, p.PrimaryBright, 1);
            codeText.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            codeText.FontSize = 36;
            codeText.FontWeight = FontWeights.Bold;
            codeText.CharacterSpacing = 100;
            var stack = VStack(4,
                Dsl.Center(Text(S("activation_code_label").ToUpper(Strings.Culture), TextKind.LabelMedium, p.Muted, 1)),
                Dsl.Center(codeText));
            extra = HStack(32, Dsl.Center(stack), Inputs.QrCode(buyUrl, 150));
        }

        string message, text;
        // For an expired activation, the title names the partner when known. Support text prefers
        // the partner's non-blank text and falls back to App.State.SupportText, and a null support
        // value drops that line.
        if (gate.License.ActivationExpired)
        {
            var partner = App.State.Partner;
            var support = partner?.SupportText.NullIfBlank() ?? App.State.SupportText;
            var name = partner?.Name;
            message = name is null ? S("win_license_expired") : S("license_expired_partner", name);
            text = UpdateUi.Join(S("win_license_extend"), support is null ? null : S("partner_support", support),
                S("win_license_buy_lifetime", S("app_name")));
        }
        else
        {
            // Otherwise a generic unlock title and text are shown.
            message = S("unlock_title");
            text = S("unlock_text");
        }
        return new BlockedScreen("\uE72E", message, text,
            [
                Buttons.Button(S("win_unlock_on_web"), () => Shell.OpenUrl(buyUrl),
                    "\uE785", TvButtonStyle.Primary),
                Buttons.Button(S("activation_check_now"), () => App.State.RetryPortal(),
                    Theme.GlyphReactivate, TvButtonStyle.Secondary)
            ], extra);
    }

    public static BlockedScreen AccountProblem(AppError error)
    {
        // Retry is always the primary action.
        List<FrameworkElement> actions =
        [
            Buttons.Button(S("action_retry"), () => App.State.RetryAccount(),
                Theme.GlyphReactivate, TvButtonStyle.Primary)
        ];
        // Više od jedne playliste: problem s aktivnom ne blokira — korisnik bira drugu.
        if (App.State.Playlists.Value.All.Count > 1)
            actions.Add(Buttons.Button(S("win_settings_playlists"), PlaylistPicker.Show,
                Theme.GlyphPlaylists, TvButtonStyle.Secondary));
        // The body text is derived from the error via ErrorText.
        return new BlockedScreen("\uE783", S("account_problem_title"),
            Controls.States.ErrorText(error), actions);
    }
}

/// <summary>
/// Izbor aktivne playliste; odabir se primjenjuje kroz sesiju.
/// </summary>
public static class PlaylistPicker
{
    /// <summary>
    /// Lists each playlist as its key paired with "name · source". The preselected key is the
    /// active playlist's, or "" when none is active. Choosing one launches SelectPlaylist
    /// asynchronously in AppScope under the "Playlists" label.
    /// </summary>
    public static void Show()
    {
        var set = App.State.Playlists.Value;
        var entries = set.All
            .Select(p => (p.Key, PlaylistLabels.Name(p) + " · " + PlaylistLabels.Source(p)))
            .ToList();
        Controls.Dialogs.Options(S("win_settings_playlists"), entries,
            set.Active?.Key ?? "",
            key => AppScope.Launch(_ => App.Services.Session.SelectPlaylist(key), "Playlists"));
    }
}

public static class PlaylistLabels
{
    /// <summary>
    /// Uses the trimmed profile name if it is non-blank. Otherwise M3U accounts get the M3U label
    /// and the rest get their username.
    /// </summary>
    public static string Name(Playlist p)
    {
        return p.Account.ProfileName.NullIfBlank()?.Trim()
               ?? (p.Account.IsM3u ? S("login_mode_m3u") : p.Account.Username);
    }

    /// <summary>
    /// Server playlists name their partner when known, else the portal. Manual ones get the manual
    /// label, and every other origin is labelled as the user's own.
    /// </summary>
    public static string Source(Playlist p) => p.Origin switch
    {
        PlaylistOrigin.Server => p.PartnerName is { } pn ? S("playlist_from", pn) : S("settings_source_portal"),
        PlaylistOrigin.Manual => S("win_playlist_manual"),
        _ => S("playlist_mine")
    };
}

/// <summary>Vanjski URL-ovi (naplata, podrška). Ne za media URL-ove.</summary>
public static class Shell
{
    /// <summary>
    /// UseShellExecute hands the URL to the OS default handler. The returned Process is disposed
    /// immediately because it is not tracked, and any failure is logged as a warning and swallowed.
    /// </summary>
    public static void OpenUrl(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) { AppLog.W("Shell", "Link nije otvoren", ex); }
    }
}

/// <summary>Kalendarski dan po LOKALNOM vremenu.</summary>
internal static class Days
{
    /// <summary>
    /// Durations in milliseconds.
    /// </summary>
    public const long Hour = 3_600_000L;
    public const long Day = 24 * Hour;

    /// <summary>
    /// Converts to local time, takes that date's midnight, and reapplies the offset valid at
    /// midnight, which can differ from the offset at millis near a DST change. For example, with a
    /// +01:00 offset, 13:30 local returns 00:00 local, which is 23:00 UTC of the previous day.
    /// </summary>
    public static long StartOfDay(long millis)
    {
        var d = DateTimeOffset.FromUnixTimeMilliseconds(millis).ToLocalTime();
        var midnight = d.Date;
        return new DateTimeOffset(midnight, TimeZoneInfo.Local.GetUtcOffset(midnight))
            .ToUnixTimeMilliseconds();
    }
}
