/*
 * Parental control over the catalog: categories whose names match the adult keywords are locked
 * behind the PIN while the portal enables the control and the session is not unlocked; categories
 * the user hid are left out of lists. Items are locked through their category, episodes through
 * their series.
 */
using System.Reactive.Linq;
using PelnoFen.Core.Catalog;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Settings;
using PelnoFen.Core.Storage;

namespace PelnoFen.Core.Data;

/// <summary>Category ids per section; radio shares the live section.</summary>
public sealed record LockedCategories(ValueSet<string> Live, ValueSet<string> Movie, ValueSet<string> Series)
{
    public static readonly LockedCategories None = new(ValueSet<string>.Empty, ValueSet<string>.Empty, ValueSet<string>.Empty);

    public ValueSet<string> Of(ContentType type) => type switch
    {
        ContentType.Movie => Movie,
        ContentType.Series or ContentType.Episode => Series,
        _ => Live,
    };

    public bool Contains(ContentType type, string? categoryId) => categoryId is not null && Of(type).Contains(categoryId);
}

/// <summary>Item ids inside locked categories, per section.</summary>
public sealed record LockedItems(ValueSet<long> Live, ValueSet<long> Movie, ValueSet<long> Series)
{
    public static readonly LockedItems None = new(ValueSet<long>.Empty, ValueSet<long>.Empty, ValueSet<long>.Empty);

    /// <summary>An episode is locked when its series is.</summary>
    public bool IsLocked(ContentType type, long id, long? seriesId = null) => type switch
    {
        ContentType.Movie => Movie.Contains(id),
        ContentType.Series => Series.Contains(id),
        ContentType.Episode => seriesId is { } s && Series.Contains(s),
        _ => Live.Contains(id),
    };
}

/// <summary>The PIN side of parental control: the expected PIN, unlocking for this run, changing it.</summary>
public sealed class ParentalSession(UserPreferences prefs, PortalConfigRepository portal)
{
    const string DefaultPin = "0000";
    readonly MutableState<bool> _unlocked = new(false);
    readonly MutableState<int> _pinLength = new((prefs.Current.ParentalLocalPin ?? DefaultPin).Length);

    public bool IsEnabledByPortal => portal.Config.Value?.Features.Parental ?? true;

    /// <summary>True once the right PIN was given in this run.</summary>
    public IState<bool> Unlocked => _unlocked;

    public IState<int> PinLength => _pinLength;

    public string ExpectedPin() => prefs.Current.ParentalLocalPin ?? DefaultPin;

    public bool Unlock(string pin)
    {
        if (pin != ExpectedPin()) return false;
        _unlocked.Value = true;
        return true;
    }

    /// <summary>Stores a new PIN of 4 to 8 digits; false when it is not one.</summary>
    public async Task<bool> ChangePin(string pin)
    {
        if (pin.Length is < 4 or > 8 || !pin.All(char.IsAsciiDigit)) return false;
        await prefs.SetParentalLocalPin(pin).ConfigureAwait(false);
        _pinLength.Value = pin.Length;
        return true;
    }
}

/// <summary>Locked, hidden and adult categories and the items in them, kept current with the catalog and settings.</summary>
public sealed class Parental : IDisposable
{
    readonly MutableState<LockedCategories> _adult = new(LockedCategories.None);
    readonly MutableState<LockedCategories> _categories = new(LockedCategories.None);
    readonly MutableState<LockedCategories> _hidden = new(LockedCategories.None);
    readonly MutableState<LockedItems> _items = new(LockedItems.None);
    readonly MutableState<LockedItems> _notInHistory = new(LockedItems.None);
    readonly MutableState<LockedCategories?> _notSuggested = new(null);
    readonly TaskCompletionSource _loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly IDisposable _subscription;

    public Parental(CatalogDatabase db, UserPreferences prefs, ParentalSession session, PortalConfigRepository portal)
    {
        var filter = new ParentalFilter(ParentalFilter.AdultKeywords, true);
        IObservable<ValueSet<string>> AdultOf(ContentType type) => db.Catalog.ObserveCategories(type)
            .Select(cats => ValueSet<string>.Of(cats.Where(c => filter.IsLocked(c.Name)).Select(c => c.Id)));
        var adult = AdultOf(ContentType.Live).CombineLatest(AdultOf(ContentType.Movie), AdultOf(ContentType.Series),
            (l, m, s) => new LockedCategories(l, m, s));
        var hidden = prefs.Flow.Select(p => p.HiddenCategories).DistinctUntilChanged().Select(h => new LockedCategories(
            HiddenCategory.IdsOf(h, ContentType.Live), HiddenCategory.IdsOf(h, ContentType.Movie), HiddenCategory.IdsOf(h, ContentType.Series)));
        var enabled = portal.Config.Select(_ => session.IsEnabledByPortal).DistinctUntilChanged();
        _subscription = adult.CombineLatest(hidden, session.Unlocked, enabled, (a, h, unlocked, on) => (a, h, locked: on && !unlocked ? a : LockedCategories.None))
            .SelectLatestAsync(async (v, ct) => (v.a, v.h, v.locked,
                items: await ItemsIn(db.Db, v.locked).ConfigureAwait(false),
                notInHistory: await ItemsIn(db.Db, Union(v.a, v.h)).ConfigureAwait(false)))
            .Subscribe(v =>
            {
                // The item sets go first, so whoever reacts to the categories reads matching items.
                _items.Value = v.items;
                _notInHistory.Value = v.notInHistory;
                _adult.Value = v.a;
                _hidden.Value = v.h;
                _notSuggested.Value = Union(v.a, v.h);
                _categories.Value = v.locked;
                _loaded.TrySetResult();
            }, ex => AppLog.W("Parental", "", ex));
    }

    /// <summary>Adult categories, locked or not.</summary>
    public IState<LockedCategories> Adult => _adult;
    /// <summary>Categories locked now: adult ones while the control is on and the PIN was not given.</summary>
    public IState<LockedCategories> Categories => _categories;
    public IState<LockedCategories> Hidden => _hidden;
    public IState<LockedItems> Items => _items;
    /// <summary>Items of adult or hidden categories, which history lists leave out.</summary>
    public IState<LockedItems> NotInHistory => _notInHistory;
    /// <summary>Categories kept out of suggestions; null until the catalog was read.</summary>
    public IState<LockedCategories?> NotSuggested => _notSuggested;

    public async Task<LockedCategories> AwaitCategories()
    {
        await _loaded.Task.ConfigureAwait(false);
        return _categories.Value;
    }

    public bool IsAdult(ContentType type, long id, string? categoryId) => _adult.Value.Contains(type, categoryId);

    public bool IsAdult(PlaybackItem item) => item switch
    {
        PlaybackItem.Live l => _adult.Value.Contains(ContentType.Live, l.CategoryId ?? l.Channel.CategoryId),
        PlaybackItem.Catchup c => _adult.Value.Contains(ContentType.Live, c.Channel.CategoryId),
        PlaybackItem.Vod v => _adult.Value.Contains(ContentType.Movie, v.Movie.CategoryId),
        PlaybackItem.SeriesEpisode e => _adult.Value.Contains(ContentType.Series, e.Series.CategoryId),
        _ => false,
    };

    static LockedCategories Union(LockedCategories a, LockedCategories b) => new(
        ValueSet<string>.Of(a.Live.Concat(b.Live)), ValueSet<string>.Of(a.Movie.Concat(b.Movie)), ValueSet<string>.Of(a.Series.Concat(b.Series)));

    static Task<LockedItems> ItemsIn(SqliteDb db, LockedCategories locked) => db.ReadAsync(c =>
    {
        ValueSet<long> Ids(string sql, ValueSet<string> cats) => cats.Count == 0 ? ValueSet<long>.Empty
            : ValueSet<long>.Of(Sql.Query(c, sql, r => r.GetInt64(0), System.Text.Json.JsonSerializer.Serialize(cats.ToArray())));
        return new LockedItems(
            Ids("SELECT streamId FROM channels WHERE categoryId IN (SELECT value FROM json_each($0))", locked.Live),
            Ids("SELECT streamId FROM movies WHERE categoryId IN (SELECT value FROM json_each($0))", locked.Movie),
            Ids("SELECT seriesId FROM series WHERE categoryId IN (SELECT value FROM json_each($0))", locked.Series));
    });

    public void Dispose() => _subscription.Dispose();
}
