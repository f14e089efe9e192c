using System.Reactive.Linq;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Settings;

namespace PelnoFen.App.Ui.Screens;

/// <summary>The one way to choose how a kind of content is ordered.</summary>
public static class VodSorting
{
    /// <summary>Every ordering the app offers, in the order the picker lists them.</summary>
    public static IReadOnlyList<(VodSort Sort, string Label)> Options() =>
    [
        (VodSort.Added,        Dsl.S("win_sort_added")),
        (VodSort.Title,        Dsl.S("win_sort_name")),
        (VodSort.TitleReverse, Dsl.S("win_sort_name_desc")),
        (VodSort.Year,         Dsl.S("win_sort_year")),
        (VodSort.Rating,       Dsl.S("win_sort_rating")),
        (VodSort.Provider,     Dsl.S("win_sort_provider")),
    ];

    public static string Label(VodSort sort)
        => Options().FirstOrDefault(o => o.Sort == sort).Label ?? Dsl.S("win_sort_added");

    /// <summary>How a page should order <paramref name="type"/>'s content, right now and after
    /// it later changes.</summary>
    public static IObservable<VodSort> Of(ContentType type)
        => App.Services.Prefs.Flow.Select(p => p.SortOf(type)).DistinctUntilChanged();

    /// <summary>The ordering control a shelf puts in its corner; <paramref name="setLabel"/>
    /// refreshes the label it shows.</summary>
    public static TvSurface Button(ContentType type, out Action<VodSort> setLabel)
    {
        var button = Buttons.Button(Label(App.Services.Prefs.Current.SortOf(type)),
                                    () => Pick(type), "\uE8CB");
        AutomationProperties.SetAutomationId(button, "vod.sort");

        void Show(VodSort sort)
        {
            if (button.Content is StackPanel panel && panel.Children.OfType<TextBlock>().FirstOrDefault() is { } label)
                label.Text = Label(sort);
            var name = Dsl.S("win_sort_title") + ": " + Label(sort);
            AutomationProperties.SetName(button, name);
            ToolTipService.SetToolTip(button, name);
        }

        Show(App.Services.Prefs.Current.SortOf(type));
        setLabel = Show;
        return button;
    }

    static void Pick(ContentType type)
    {
        var prefs = App.Services.Prefs;
        Dialogs.Options(Dsl.S("win_sort_title"), Options(), prefs.Current.SortOf(type),
            sort => AppScope.Launch(_ => prefs.SetSort(type, sort), "Vod"));
    }
}
