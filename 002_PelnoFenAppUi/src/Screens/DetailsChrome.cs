using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace PelnoFen.App.Ui.Screens;

/// <summary>Zajedničko tkivo detaljnih ekrana (film/serija): pozadina, zaglavlje sa posterom, dugme Nazad u Klasičnom stilu.</summary>
internal static class DetailsChrome
{
    /// <summary>Okvir + pozadinska slika, pa sadržaj. Naslov sekcije i podnožje traže se samo u Magazinu.</summary>
    public static void Create(Grid root, string sectionTitle, string? backdrop, string? fallback, FrameworkElement content)
    {
        root.Children.Clear();
        root.Children.Add(Backdrop.Create(0.7));

        var style = Theme.Style;
        if (style == UiStyle.Classic)
        {
            var p = Theme.Colors;
            root.Children.Add(new NetImage(backdrop ?? fallback, null, null, true, p.Background));
            root.Children.Add(new Border
            {
                IsHitTestVisible = false,
                Background = Theme.Horizontal((0.0, p.Background), (0.55, Palette.WithAlpha(p.Background, 0.85f)), (1.0, Microsoft.UI.Colors.Transparent)),
            });
            root.Children.Add(new Border
            {
                IsHitTestVisible = false,
                Background = Theme.Vertical((0.5, Microsoft.UI.Colors.Transparent), (1.0, p.Background)),
            });
        }

        if (style == UiStyle.Mag)
        {
            var layout = Dsl.Grid(null, "Auto,*,Auto");
            Dsl.Add(layout,
                Dsl.At(SectionScaffold.MagTopBar(sectionTitle), 0, 0),
                Dsl.At(content, 1, 0),
                Dsl.At(SectionScaffold.MagHintBar([
                    new MagHint(MagKey.Ok, Dsl.S("mag_hint_play")),
                    new MagHint(MagKey.Arrows, Dsl.S("mag_hint_navigate")),
                    new MagHint(MagKey.Back, Dsl.S("mag_hint_back"))]), 2, 0));
            root.Children.Add(layout);
            return;
        }

        root.Children.Add(content);
        root.Children.Add(BackButton());
    }

    public static TvSurface BackButton()
    {
        var button = SectionScaffold.ClassicBackButton(Go.Back);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.VerticalAlignment = VerticalAlignment.Top;
        button.Margin = Dsl.Pad(40, 22, 0, 0);
        return button;
    }

    /// <summary><paramref name="root"/> se briše i puni greškom umjesto sadržaja, uz dugme Nazad.</summary>
    public static void Error(Grid root, AppError error, Action retry)
    {
        root.Children.Clear();
        root.Children.Add(Backdrop.Create(0.7));
        root.Children.Add(States.Error(error, retry));
        root.Children.Add(BackButton());
    }

    /// <summary>Vrh sadržaja detalja: u Klasičnom ispod dugmeta Nazad, u Magazinu odmah iza vrhovne trake.</summary>
    public static double ContentTop => Theme.Style == UiStyle.Mag ? 24 : 92;

    public static FrameworkElement InfoLine(string label, string value)
    {
        var p = Theme.Colors;
        FrameworkElement line = Dsl.HStack(5, Dsl.Text(label + ":", TextKind.BodyMedium, p.Muted),
            Dsl.Text(value, TextKind.BodyMedium, Palette.WithAlpha(p.Foreground, 0.85f)));
        line.Margin = Dsl.Pad(0, 2);
        return line;
    }

    /// <summary>Traler u podrazumijevanom pregledaču: web adresa kakva jeste, inače se vrijednost uzima kao YouTube id.</summary>
    public static void OpenTrailer(string trailer)
    {
        var v = trailer.Trim();
        string url;
        if (Uri.TryCreate(v, UriKind.Absolute, out var u))
            url = (u.Scheme is "http" or "https") ? u.AbsoluteUri : "";
        else
            url = "https://www.youtube.com/watch?v=" + Uri.EscapeDataString(v);
        if (url.Length == 0) { AppLog.W("Details", "Trailer nema web adresu — ne otvara se"); return; }
        Shell.OpenUrl(url);
    }

    /// <summary>Zaglavlje: poster lijevo, a desno zadati sadržaj (tekst, meta red i akcije).</summary>
    public static Grid Header(string? image, string title, double posterWidth, FrameworkElement details)
    {
        var row = Dsl.Grid("Auto,*", null);
        row.ColumnSpacing = 32;
        row.Margin = Dsl.Pad(56, 0);
        Dsl.Add(row,
            Dsl.At(Dsl.Align(Dsl.Size(new NetImage(image, title, radius: Theme.Dimens.Radius), posterWidth, posterWidth * 1.5),
                HorizontalAlignment.Stretch, VerticalAlignment.Top), 0, 0),
            Dsl.At(details, 0, 1));
        return row;
    }

    /// <summary>Automation id trenutno fokusovanog elementa u <paramref name="scope"/>-u (null ako fokus nije u njemu).</summary>
    public static string? FocusedId(FrameworkElement scope)
    {
        if (scope.XamlRoot != null && FocusManager.GetFocusedElement(scope.XamlRoot) is FrameworkElement f
                                   && Dsl.IsDescendantOf(f, scope))
            return AutomationProperties.GetAutomationId(f);
        return null;
    }

    /// <summary>Pronalazi kontrolu po automation id-u unutar <paramref name="scope"/>-a.</summary>
    public static Control? FindById(FrameworkElement scope, string id) =>
        string.IsNullOrEmpty(id) ? null
            : Dsl.Descendants(scope).OfType<Control>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == id);

    /// <summary>Dugme sa automation id-om, da bi se fokus mogao vratiti na isto dugme poslije ponovnog iscrtavanja.</summary>
    public static TvSurface IdButton(string id, string text, Action onClick, string? icon, TvButtonStyle style = TvButtonStyle.Primary)
    {
        var b = Buttons.Button(text, onClick, icon, style);
        AutomationProperties.SetAutomationId(b, id);
        return b;
    }
}
