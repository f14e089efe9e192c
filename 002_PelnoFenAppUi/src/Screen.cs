using PelnoFen.Core;
using PelnoFen.Core.Common;
using Windows.System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Grid = Microsoft.UI.Xaml.Controls.Grid;

namespace PelnoFen.App.Ui;

/// <summary>Prikaz glavnog sadržaja — jedna od površina između kojih se prelazi.</summary>
public abstract class Screen : Grid
{
    Control? _restoreTarget;
    readonly List<Func<IDisposable>> _watchers = [];
    readonly List<IDisposable> _active = [];
    CancellationTokenSource _visible = new();

    // 0×0 element na vrhu površine: u fokus se postavlja samo kada ga ekran posebno zatraži.
    readonly ContentControl _focusAnchor = new()
    {
        Width = 0, Height = 0, IsTabStop = false,
        UseSystemFocusVisuals = false,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
    };

    protected Screen()
    {
        Children.Add(_focusAnchor);
        Loaded += (_, _) => OnAttached();
        Unloaded += (_, _) => OnDetached();
    }

    protected static AppServices Services => App.Services;

    /// <summary>Otkazuje se koliko god puta ekran izađe iz vida.</summary>
    protected CancellationToken VisibleToken => _visible.Token;

    /// <summary>
    /// Pretplata koja živi koliko i ekran: uključuje se kad se ekran prikaže i gasi kad izađe.
    /// </summary>
    protected void Watch<T>(IObservable<T> source, Action<T> onNext)
    {
        _watchers.Add(() =>
        {
            var context = SynchronizationContext.Current;
            return (context is null ? source : ReactiveExtensions.On(source, context))
                .Subscribe(value =>
                {
                    try { onNext(value); }
                    catch (Exception e) { AppLog.E(GetType().Name, "Prikaz podataka nije uspio", e); }
                }, e => AppLog.E(GetType().Name, "Tok podataka je prekinut", e));
        });
        if (IsLoaded) _active.Add(_watchers[^1]());
    }

    void OnAttached()
    {
        // Ekran može izaći i ući iz vida, pa se otkazani izvor uvijek zamijeni svježim.
        if (_visible.IsCancellationRequested) _visible = new();
        foreach (var watch in _watchers) _active.Add(watch());
        OnShown();
    }

    void OnDetached()
    {
        foreach (var subscription in _active) subscription.Dispose();
        _active.Clear();
        _visible.Cancel();
        OnHidden();
    }

    protected virtual void OnShown() { }
    protected virtual void OnHidden() { }

    /// <summary>Nazad: ekran koji je otvoren iznad osnovnog vraća se u historiju; osnovni ekrani ne obrađuju ovo.</summary>
    public virtual bool HandleBack() => false;

    /// <summary>Ponovni odabir ekrana koji je već aktivan.</summary>
    public virtual bool KeepOnReselect => false;

    /// <summary>Fokus na prvi interaktivni dio ekrana.</summary>
    public virtual void FocusInitial()
    {
        var scaffold = Children.OfType<SectionScaffold>().FirstOrDefault();
        if (scaffold is not null) { scaffold.FocusContentSoon(); return; }
        if (FocusManager.FindFirstFocusableElement(this) is Control control) control.Focus(FocusState.Programmatic);
    }

    /// <summary>Reprodukcija se zatvorila.</summary>
    public virtual bool OnPlayerClosed() => false;

    /// <summary>Obrada tipke koju ekran može preuzeti.</summary>
    public virtual bool HandleKey(VirtualKey key) => false;

    /// <summary>Pokretanje posla pri otvaranju ekrana: greška pada samo taj ekran, ne cijelu aplikaciju.</summary>
    protected async void Launch(Func<Task> work)
    {
        try { await work(); }
        catch (OperationCanceledException) { }
        catch (Exception e) { AppLog.E(GetType().Name, "Posao ekrana nije uspio", e); }
    }

    /// <summary>
    /// Šta je ovdje bilo u fokusu: trenutno fokusirani element unutar područja, a inače
    /// element na koji se fokus tek treba vratiti.
    /// </summary>
    protected string? FocusedIdIn(FrameworkElement scope)
    {
        if (XamlRoot is { } xamlRoot && FocusManager.GetFocusedElement(xamlRoot) is FrameworkElement focused
            && Dsl.IsDescendantOf(focused, scope))
            return AutomationProperties.GetAutomationId(focused);
        return _restoreTarget is { } target && Dsl.IsDescendantOf(target, scope)
            ? AutomationProperties.GetAutomationId(target) : null;
    }

    /// <summary>Ako je fokus unutar područja, premješta ga na sidro na vrhu ekrana.</summary>
    protected void ParkFocus(FrameworkElement scope)
    {
        if (XamlRoot is null || !_focusAnchor.IsLoaded) return;
        if (FocusManager.GetFocusedElement(XamlRoot) is not DependencyObject focused
            || !Dsl.IsDescendantOf(focused, scope)) return;
        _focusAnchor.IsTabStop = true;
        _focusAnchor.Focus(FocusState.Programmatic);
    }

    protected void RestoreFocusTo(Control target)
    {
        _restoreTarget = target;
        if (target.IsLoaded) { RestoreFocus(target); return; }
        target.Loaded += OnTargetLoaded;
    }

    void OnTargetLoaded(object sender, RoutedEventArgs e)
    {
        ((Control)sender).Loaded -= OnTargetLoaded;
        RestoreFocus((Control)sender);
    }

    void RestoreFocus(Control target)
    {
        if (!ReferenceEquals(_restoreTarget, target)) return;
        _restoreTarget = null;
        if (!Controls.Dialogs.AnyOpen) target.Focus(FocusState.Programmatic);
        ReleaseFocusAnchor();
    }

    /// <summary>Isključuje TabStop sidra kad ono više nije u fokusu.</summary>
    protected void ReleaseFocusAnchor()
    {
        if (_focusAnchor.FocusState == FocusState.Unfocused) _focusAnchor.IsTabStop = false;
    }

    /// <summary>Fokus na kontrolu čim se učita.</summary>
    protected static void FocusWhenReady(Control control)
    {
        if (control.IsLoaded) control.Focus(FocusState.Programmatic);
        else
        {
            void OnLoaded(object sender, RoutedEventArgs e)
            {
                control.Loaded -= OnLoaded;
                control.Focus(FocusState.Programmatic);
            }
            control.Loaded += OnLoaded;
        }
    }
}
