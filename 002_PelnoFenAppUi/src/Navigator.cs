using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace PelnoFen.App.Ui;

/// <summary>Stack navigation over a single host. Switching sections keeps each section's
/// stack in memory. One stack is visible at a time, so Back always reaches section root
/// before Home.</summary>
public sealed class Navigator
{
    private readonly Grid _host;
    private readonly Func<Section, Screen> _sectionFactory;
    private readonly List<Screen> _stack = [];
    private readonly Dictionary<Section, List<Screen>> _saved = [];
    private readonly Dictionary<Screen, Control> _lastFocus = [];
    private Section _section = Section.Home;

    public Screen? Top => _stack.Count > 0 ? _stack[^1] : null;
    public Section CurrentSection => _section;
    public int Depth => _stack.Count;
    public Screen? Previous => _stack.Count > 1 ? _stack[^2] : null;

    public event Action? Changed;

    public Navigator(Grid host, Func<Section, Screen> sectionFactory)
    {
        _host = host;
        _sectionFactory = sectionFactory;
    }

    /// <summary>Replace everything with a single section root (used on portal switch).</summary>
    public void Reset()
    {
        _stack.Clear();
        _saved.Clear();
        _lastFocus.Clear();
        _section = Section.Home;
        Push(_sectionFactory(Section.Home));
    }

    /// <summary>Empty host without making a section current.</summary>
    public void Clear()
    {
        _stack.Clear();
        _saved.Clear();
        _lastFocus.Clear();
        _host.Children.Clear();
    }

    public void Navigate(Section section)
    {
        if (_stack.Count == 0) { Reset(); if (section == Section.Home) return; }
        if (section == _section) { Restart(section); return; }
        RememberFocus();
        if (_section != Section.Home && _stack.Count > 1)
            _saved[_section] = _stack.Skip(1).ToList();
        _stack.RemoveRange(1, _stack.Count - 1);
        _section = section;
        if (section != Section.Home)
        {
            if (_saved.Remove(section, out var restored)) _stack.AddRange(restored);
            else _stack.Add(_sectionFactory(section));
        }
        ShowTop();
    }

    private void Restart(Section section)
    {
        if (section == Section.Home || _stack.Count < 2) { if (_stack.Count > 1) { Drop(1); ShowTop(); } return; }
        _saved.Remove(section);
        if (_stack[1].KeepOnReselect)
        {
            if (_stack.Count == 2) return; // root only: nothing to go back to
            Drop(2);
        }
        else { Drop(1); _stack.Add(_sectionFactory(section)); }
        ShowTop();
    }

    /// <summary>Removes screens from index <paramref name="from"/> on and forgets their
    /// focus memory.</summary>
    private void Drop(int from)
    {
        foreach (var s in _stack.Skip(from)) _lastFocus.Remove(s);
        _stack.RemoveRange(from, _stack.Count - from);
    }

    public void Push(Screen screen)
    {
        RememberFocus();
        _stack.Add(screen);
        ShowTop();
    }

    /// <summary>Pushes <paramref name="screen"/>; going back lands on <paramref name="returnFocus"/>
    /// in the screen below.</summary>
    public void Push(Screen screen, Control returnFocus)
    {
        Push(screen);
        if (_stack.Count > 1) _lastFocus[_stack[^2]] = returnFocus;
    }

    /// <summary>Replaces the top screen in place, preserving the back stack.</summary>
    public void Replace(Screen screen)
    {
        if (_stack.Count <= 1) { Push(screen); return; }
        _lastFocus.Remove(_stack[^1]);
        _stack[^1] = screen;
        ShowTop();
    }

    /// <summary>Lets the top screen handle Back, else pops it; returns true if handled.</summary>
    public bool Back()
    {
        if (Top?.HandleBack() == true) return true;
        if (_stack.Count <= 1) return false;
        _lastFocus.Remove(_stack[^1]);
        _stack.RemoveAt(_stack.Count - 1);
        if (_stack.Count == 1) _section = Section.Home;
        ShowTop();
        return true;
    }

    /// <summary>Forget a section's preserved stack (portal settings changed, etc.).</summary>
    public void DropSection(Section section)
    {
        if (_section == section) Navigate(Section.Home);
        _saved.Remove(section);
    }

    private void RememberFocus()
    {
        if (Top is not { } t || t.XamlRoot is null) return;
        if (FocusManager.GetFocusedElement(t.XamlRoot) is Control c && c.IsDescendantOf(t))
            _lastFocus[t] = c;
    }

    private void ShowTop()
    {
        if (!_host.Children.Contains(_anchor)) _host.Children.Insert(0, _anchor);
        if (_host.XamlRoot is not null && FocusManager.GetFocusedElement(_host.XamlRoot) is DependencyObject focused && focused.IsDescendantOf(_host))
        { _anchor.IsTabStop = true; _anchor.Focus(FocusState.Programmatic); }
        foreach (var old in _host.Children.OfType<Screen>().ToList()) _host.Children.Remove(old);
        if (Top is not { } screen) return;
        // The incoming screen stays transparent until it has loaded.
        screen.Opacity = 0;
        screen.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(120) };
        _host.Children.Add(screen);
        screen.Loaded += OnScreenLoaded;
        Changed?.Invoke();

        void OnScreenLoaded(object sender, RoutedEventArgs e)
        {
            screen.Loaded -= OnScreenLoaded;
            screen.Opacity = 1;
            if (!_lastFocus.Remove(screen, out var previous) || !RestoreFocus(screen, previous)) screen.FocusInitial();
            ReleaseAnchor();
        }
    }

    /// <summary>A recreated screen is matched by automation id rather than by the
    /// specific control instance.</summary>
    private static bool RestoreFocus(Screen top, Control previous)
    {
        if (previous.XamlRoot != null && previous.IsDescendantOf(top) && previous.Focus(FocusState.Programmatic)) return true;
        var id = AutomationProperties.GetAutomationId(previous);
        if (string.IsNullOrEmpty(id)) return false;
        var again = top.Descendants().OfType<Control>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == id);
        if (again is null) return false;
        if (again.IsLoaded) return again.Focus(FocusState.Programmatic);
        again.Loaded += Arrived;
        return true;

        void Arrived(object sender, RoutedEventArgs e)
        {
            again.Loaded -= Arrived;
            again.Focus(FocusState.Programmatic);
        }
    }

    /// <remarks>Holds focus while screens are swapped.</remarks>
    private readonly ContentControl _anchor = new() { Width = 0, Height = 0, IsTabStop = false, UseSystemFocusVisuals = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };

    private void ReleaseAnchor()
    {
        if (_anchor.FocusState == FocusState.Unfocused) { _anchor.IsTabStop = false; return; }
        void Release(object sender, RoutedEventArgs e) { _anchor.LostFocus -= Release; _anchor.IsTabStop = false; }
        _anchor.LostFocus += Release;
    }
}
