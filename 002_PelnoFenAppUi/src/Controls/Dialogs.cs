using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelnoFen.Core.Settings;
using Windows.UI;
using Windows.System;

namespace PelnoFen.App.Ui.Controls;

/// <summary>
/// Modal dialogs. The whole interface stays mounted, so showing a modal keeps what the user was
/// building up behind it (the activation filter, a half-typed number) and closing it drops them
/// where they left off - no navigation, no lost state. Each dialog parks a full-window scrim
/// above the content with remote keys captured, and hands focus back to whatever had it when it
/// closes.
/// </summary>
public static class Dialogs
{
	private static Grid? _host;

	/// <summary>Opened dialogs, oldest first; the newest is the only one that holds focus.</summary>
	private static readonly List<DialogHandle> Open = new();

	/// <summary>
	/// The focus landing spot: a zero-size control that takes the focus when the control that
	/// had it before a dialog cannot get it back yet, so global shortcuts keep reaching the page.
	/// </summary>
	private static readonly ContentControl FocusAnchor = NewAnchor();

	/// <summary>Registers the host grid every dialog parks its scrim under.</summary>
	public static void Attach(Grid host)
	{
		_host = host;
		host.Children.Add(FocusAnchor);
		// Tab / D-pad moves must not leave the topmost scrim while a dialog is open.
		FocusManager.GettingFocus += OnGettingFocus;
	}

	/// <summary>
	/// A zero-size control, out of the tab order until the focus is parked on it on purpose.
	/// </summary>
	private static ContentControl NewAnchor() => new()
	{
		Width = 0, Height = 0,
		IsTabStop = false, UseSystemFocusVisuals = false,
		HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top
	};

	/// <summary>Keeps every focus move inside the topmost dialog while one is open.</summary>
	private static void OnGettingFocus(object? sender, GettingFocusEventArgs args)
	{
		if (Open.Count == 0 || Open[^1] is not { } handle || handle.Layer is not { } layer || handle.Anchor is not { } anchor)
		{
			return;
		}
		if (args.NewFocusedElement is not { } destination || destination.IsDescendantOf(layer))
		{
			// Still inside the dialog (or the move is up to the engine): let it carry on.
			return;
		}
		if (args.TryCancel())
		{
			return;
		}
		anchor.IsTabStop = true; // The dialog's own anchor takes the focus instead.
		args.TrySetNewFocusedElement(anchor);
	}

	/// <summary>True while at least one dialog is open.</summary>
	public static bool AnyOpen => Open.Count > 0;

	/// <summary>Closes every dialog, top one first. For pages leaving the navigation stack.</summary>
	public static void CloseAll()
	{
		foreach (var handle in Enumerable.Reverse(Open.ToList()))
		{
			Close(handle, true);
		}
	}

	/// <summary>
	/// Parks <paramref name="panel"/> in the middle of a scrim that covers the whole window and
	/// hands it the focus: to <paramref name="initialFocus"/> if given, else to the first
	/// focusable element of the panel. <paramref name="onDismiss"/> runs when the user closes it
	/// (back, Escape, scrim click).
	/// </summary>
	/// <returns>The handle to close programmatically, once the user has picked something.</returns>
	public static DialogHandle Show(FrameworkElement panel, Action? onDismiss, Control? initialFocus = null,
		bool dismissOnScrim = true)
	{
		// Recorded while the focused element is still the one to go back to: every click on a
		// dialog element moves the focus.
		var handle = new DialogHandle
		{
			OnDismiss = onDismiss,
			PreviousFocus = _host?.XamlRoot == null ? null : FocusManager.GetFocusedElement(_host.XamlRoot) as Control
		};
		handle.PreviousFocusId = handle.PreviousFocus == null ? null : AutomationProperties.GetAutomationId(handle.PreviousFocus);
		if (_host is null)
		{
			return handle; // Not attached: a handle with nothing to close.
		}
		var layer = new Grid
		{
			Background = Theme.Brush(Theme.Black(0.62f)),
			// Remote keys must not fall through to the page under this scrim.
			TabFocusNavigation = KeyboardNavigationMode.Cycle,
			XYFocusKeyboardNavigation = XYFocusKeyboardNavigationMode.Enabled
		};
		panel.HorizontalAlignment = HorizontalAlignment.Center;
		panel.VerticalAlignment = VerticalAlignment.Center;
		layer.Children.Add(panel);
		layer.Tapped += (_, e) =>
		{
			if (dismissOnScrim && e.OriginalSource == layer)
			{
				Close(handle, true);
			}
		};
		layer.KeyDown += (_, e) =>
		{
			if (e.Key is VirtualKey.Escape or VirtualKey.GoBack or VirtualKey.GamepadB)
			{
				e.Handled = true;
				Close(handle, true);
			}
		};
		// Sits at the very end of the scrim, out of the tab order until a focus move that would
		// leave the dialog is redirected to it.
		var anchor = NewAnchor();
		layer.Children.Add(anchor);
		handle.Anchor = anchor;
		// Once the focus lands anywhere else in the dialog, the anchor leaves the tab order again.
		layer.GotFocus += (_, e) =>
		{
			if (e.OriginalSource != anchor)
			{
				anchor.IsTabStop = false;
			}
		};
		handle.Layer = layer;
		Open.Add(handle);
		_host.Children.Add(layer);
		layer.Loaded += (_, _) =>
		{
			if (initialFocus is not null)
			{
				initialFocus.Focus(FocusState.Programmatic);
				return;
			}
			if (FocusManager.FindFirstFocusableElement(layer) is Control first)
			{
				first.Focus(FocusState.Programmatic);
			}
		};
		return handle;
	}

	/// <summary>Unparks a dialog: restores its focus, then runs <paramref name="notify"/>.</summary>
	internal static void Close(DialogHandle handle, bool notify)
	{
		if (handle.Layer is not { } layer || _host is null)
		{
			return;
		}
		handle.Layer = null;
		Open.Remove(handle);
		RestoreFocus(handle);
		_host.Children.Remove(layer);
		if (notify)
		{
			handle.OnDismiss?.Invoke();
		}
	}

	/// <summary>
	/// The focused control as it was when the dialog opened, or - when the page was rebuilt on
	/// culture change in between, which replaces every control - the one with the same automation
	/// id in the surviving tree. When that one cannot take the focus yet, the anchor holds it
	/// until the control has loaded.
	/// </summary>
	private static void RestoreFocus(DialogHandle handle)
	{
		if (handle.PreviousFocus is { XamlRoot: not null } previous && previous.IsLoaded &&
			previous.Focus(FocusState.Programmatic))
		{
			return;
		}
		// Searched off the root: the page's own automation ids survive a rebuild, just not the
		// control instances.
		if (!string.IsNullOrEmpty(handle.PreviousFocusId) && _host?.Parent is FrameworkElement root &&
			root.Descendants().OfType<Control>().FirstOrDefault(c =>
				!c.IsDescendantOf(_host) && AutomationProperties.GetAutomationId(c) == handle.PreviousFocusId) is
				{ } again)
		{
			if (!again.IsLoaded || !again.Focus(FocusState.Programmatic))
			{
				// The rebuilt control cannot take the focus yet: park it on the anchor meanwhile.
				FocusAnchor.IsTabStop = true;
				FocusAnchor.Focus(FocusState.Programmatic);
				again.Loaded += DetachAnchor;
			}
		}
	}

	/// <summary>Hands the focus over to the rebuilt control once it has loaded.</summary>
	private static void DetachAnchor(object sender, RoutedEventArgs e)
	{
		((FrameworkElement)sender).Loaded -= DetachAnchor;
		if (FocusAnchor.FocusState != FocusState.Unfocused)
		{
			((Control)sender).Focus(FocusState.Programmatic);
		}
		if (FocusAnchor.FocusState == FocusState.Unfocused)
		{
			FocusAnchor.IsTabStop = false;
		}
	}

	/// <summary>
	/// The surface of a dialog, with the title and its separator at the top and <c>body</c>
	/// underneath. On MAG the separator is drawn the way it is inside the cards (BorderStrong),
	/// and the rows get a <see cref="RowLook"/>. Other styles keep the plain bordered panel with
	/// its title above the body.
	/// </summary>
	public static (Border Shell, StackPanel Body, RowLook? Rows) Panel(string title, double width)
	{
		var c = Theme.Colors;
		var radius = Theme.Dimens.RadiusLarge;
		if (Theme.Style == UiStyle.Mag)
		{
			var head = Dsl.Text(title, TextKind.TitleLarge).Margin(24, 16);
			head.TextAlignment = TextAlignment.Center;
			head.HorizontalAlignment = HorizontalAlignment.Stretch;
			var body = Dsl.VStack(8).Margin(14);
			var shell = new Border
			{
				Width = width,
				Background = Theme.Brush(c.Surface, 0.97f),
				BorderBrush = Theme.Brush(c.BorderStrong),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(radius),
				Child = Dsl.VStack(0, head, Dsl.HLine(c.BorderStrong), body)
			};
			return (shell, body, new RowLook(c.SurfaceVariant, Palette.Lerp(c.SurfaceVariant, Colors.White, 0.10f), c.Highlight));
		}
		var panel = Dsl.VStack(8);
		var surface = new Border
		{
			Width = width,
			Background = Theme.Brush(c.Surface),
			BorderBrush = Theme.Brush(c.Border),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(radius),
			Padding = Dsl.Pad(26),
			Child = Dsl.VStack(12, Dsl.Text(title, TextKind.TitleLarge), panel)
		};
		return (surface, panel, null);
	}

	/// <summary>A two-button confirmation dialog, focus on the confirming button.</summary>
	public static DialogHandle Confirm(string title, string confirmLabel, string dismissLabel,
		Action onConfirm, Action? onDismiss = null, string? message = null, FrameworkElement? extra = null)
	{
		var mag = Theme.Style == UiStyle.Mag;
		var (surface, panel, _) = Panel(title, 560);
		DialogHandle? handle = null;
		if (message != null)
		{
			var text = Dsl.Text(message, TextKind.BodyLarge, Theme.Colors.Muted, 8);
			// MAG centres the message, other styles keep it left-aligned.
			text.TextAlignment = mag ? TextAlignment.Center : TextAlignment.Left;
			panel.Children.Add(text);
		}
		if (extra is not null)
		{
			panel.Children.Add(extra);
		}
		var confirm = Buttons.Button(confirmLabel, () =>
		{
			handle?.Close();
			onConfirm();
		});
		var dismiss = Buttons.Button(dismissLabel, () =>
		{
			handle?.Close();
			onDismiss?.Invoke();
		}, style: TvButtonStyle.Secondary);
		var row = Dsl.HStack(14, confirm, dismiss);
		// MAG centres the confirm / dismiss pair, other styles keep the row left-aligned.
		row.HorizontalAlignment = mag ? HorizontalAlignment.Center : HorizontalAlignment.Left;
		row.Margin = new Thickness(0, message == null && extra == null ? 4 : 14, 0, 0);
		panel.Children.Add(row);
		handle = Show(surface, onDismiss, confirm);
		return handle;
	}

	/// <summary>
	/// Picker dialog: one row per option (<paramref name="leading"/> builds an optional picture
	/// to its left, a flag for the language one), the one that is current checked.
	/// </summary>
	public static DialogHandle Options<T>(string title, IReadOnlyList<(T Value, string Label)> options,
		T selected, Action<T> onSelect, Action? onDismiss = null, string? note = null,
		Func<T, UIElement?>? leading = null)
	{
		var (surface, panel, rows) = Panel(title, 600);
		DialogHandle? handle = null;
		if (note != null)
		{
			panel.Children.Add(Dsl.Text(note, TextKind.BodySmall, Theme.Colors.Muted, 4).Margin(0, 0, 0, 6));
		}
		var list = Dsl.VStack(6);
		TvSurface? selectedSurface = null;
		foreach (var (value, label) in options)
		{
			var isSelected = EqualityComparer<T>.Default.Equals(value, selected);
			var opt = OptionRow(label, isSelected, () =>
			{
				handle?.Close();
				onSelect(value);
			}, rows, leading?.Invoke(value));
			if (isSelected)
			{
				selectedSurface = opt;
			}
			list.Children.Add(opt);
		}
		// Large rows + enough options = a scrollable body, so the dialog never outgrows the
		// window (and the scroll wheel still moves the list).
		var viewer = new ScrollViewer
		{
			Content = list,
			MaxHeight = 440,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Padding = Dsl.Pad(4, 4, 12, 4)
		};
		panel.Children.Add(viewer);
		handle = Show(surface, onDismiss, selectedSurface);
		return handle;
	}

	/// <summary>
	/// One dialog option row, checked when selected: the shared row the picker dialogs build
	/// their option lists with (optional leading picture, full-row focus, a trailing check mark).
	/// </summary>
	public static TvSurface OptionRow(string label, bool selected, Action onClick,
		RowLook? look = null, UIElement? leading = null)
	{
		var c = Theme.Colors;
		// Inverse text only on the other styles' fill; on the MAG fill-left panel the two pairs clash.
		var inverse = selected && look == null;
		var text = Dsl.Align(
			Dsl.Text(label, TextKind.LabelLarge, inverse ? c.SelectionText : c.SurfaceText),
			HorizontalAlignment.Stretch, VerticalAlignment.Center);
		const int text_col = 1, check_col = 2;
		var content = Dsl.Grid("Auto,*,Auto", null);
		if (leading is FrameworkElement face)
		{
			Dsl.Add(content, Dsl.At(face).Margin(0, 0, 12, 0));
		}
		Dsl.Add(content, Dsl.At(text, 0, text_col));
		if (selected)
		{
			Dsl.Add(content, Dsl.Center(Dsl.At(Dsl.Icon("\uE73E", 18,
				inverse ? c.SelectionText : c.Highlight), 0, check_col)));
		}
		var option = new TvSurface
		{
			Click = onClick,
			Height = 52,
			Color = look?.Color ?? c.Card,
			FocusedColor = look?.FocusedColor ?? c.CardFocused,
			FocusedBorderColor = look?.FocusedBorder,
			// The other styles' rows carry a resting border; the MAG rows stay borderless.
			IdleBorder = look == null,
			FocusedScale = 1.01f,
			// No glow: the focused fill and border mark the row.
			Glow = false,
			Radius = Theme.Dimens.Radius,
			Content = content.Margin(16, 0)
		};
		option.SetSelected(inverse);
		return option;
	}

	/// <summary>A scrollable information dialog with a single Close button.</summary>
	public static DialogHandle TextDialog(string title, string text, string closeLabel)
	{
		var (surface, panel, _) = Panel(title, 820);
		DialogHandle? handle = null;
		var body = new ScrollViewer
		{
			Content = Dsl.Text(text, TextKind.BodySmall, Theme.Colors.Muted, 0, true),
			MaxHeight = 460,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Padding = Dsl.Pad(0, 0, 12, 0)
		};
		var close = Buttons.Button(closeLabel, () => handle?.Close());
		close.HorizontalAlignment = HorizontalAlignment.Left;
		// D-pad scrolls the text body, Close stays reachable below (the card infos pattern).
		close.KeyDown += (_, e) =>
		{
			var step = e.Key switch
			{
				VirtualKey.Up => -120,
				VirtualKey.Down => 120,
				_ => 0
			};
			if (step == 0)
			{
				return;
			}
			e.Handled = true;
			body.ChangeView(null, body.VerticalOffset + step, null);
		};
		panel.Children.Add(body);
		panel.Children.Add(close.Margin(0, 10, 0, 0));
		handle = Show(surface, null, close);
		return handle;
	}

	/// <summary>PIN pad: digits, OK to submit once at least <c>minLength</c> digits are entered.</summary>
	public static DialogHandle Pin(string title, Func<string, Task<bool>> onSubmit, Action? onDismiss = null,
		int minLength = 4, int maxLength = 8, int? autoSubmitLength = null, string? errorText = null)
	{
		var palette = Theme.Colors;
		var pin = "";
		var dots = Dsl.HStack(10);
		dots.HorizontalAlignment = HorizontalAlignment.Center;
		var error = Dsl.Text(" ", TextKind.BodySmall, palette.Danger);
		error.HorizontalAlignment = HorizontalAlignment.Center;
		DialogHandle? handle = null;
		var busy = false;
		void Refresh()
		{
			dots.Children.Clear();
			for (var i = 0; i < Math.Max(minLength, pin.Length); i++)
			{
				dots.Children.Add(Dsl.Dot(16, i < pin.Length ? palette.Primary : palette.SurfaceVariant));
			}
		}
		async void Submit()
		{
			if (pin.Length < minLength || busy)
			{
				return;
			}
			busy = true;
			var ok = await onSubmit(pin);
			busy = false;
			if (ok)
			{
				handle?.Close();
			}
			else
			{
				error.Text = errorText ?? Dsl.S("parental_wrong_pin");
				pin = "";
				Refresh();
			}
		}
		void Key(char digit)
		{
			if (pin.Length >= maxLength)
			{
				return;
			}
			pin += digit;
			error.Text = " ";
			Refresh();
			// Filling the last slot is as decisive as pressing OK: the dots alone never ask anything.
			if (pin.Length == (autoSubmitLength ?? maxLength))
			{
				Submit();
			}
		}
		void Back()
		{
			if (pin.Length > 0)
			{
				pin = pin[..^1];
				Refresh();
			}
		}

		// 123 / 456 / 789 / <0 OK, focus lands on the first digit.
		string[] keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "<", "0", "OK" };
		var padGrid = Dsl.Grid("88,88,88", "56,56,56,56");
		padGrid.ColumnSpacing = 10;
		padGrid.RowSpacing = 10;
		padGrid.HorizontalAlignment = HorizontalAlignment.Center;
		TvSurface? first = null;
		for (var i = 0; i < keys.Length; i++)
		{
			var k = keys[i];
			UIElement face = k switch
			{
				"<" => Dsl.Center(Dsl.Icon("\uE72B", 20)),
				"OK" => Dsl.Center(Dsl.Icon("\uE73E", 20, palette.ButtonText)),
				_ => Dsl.Center(Dsl.Text(k, TextKind.TitleLarge))
			};
			var key = new TvSurface
			{
				Click = () => { if (k == "<") { Back(); } else if (k == "OK") { Submit(); } else { Key(k[0]); } },
				Color = k == "OK" ? palette.Cta : palette.Card,
				FocusedColor = k == "OK" ? palette.CtaFocused : palette.CardFocused,
				FocusedScale = 1.08f,
				Radius = Theme.Dimens.Radius,
				Content = face
			};
			first ??= key;
			Dsl.Add(padGrid, Dsl.At(key, i / 3, i % 3));
		}
		var cancel = Buttons.Button(Dsl.S("action_cancel"), () =>
		{
			handle?.Close();
			onDismiss?.Invoke();
		}, style: TvButtonStyle.Ghost);
		cancel.HorizontalAlignment = HorizontalAlignment.Stretch;
		var titleText = Dsl.Text(title, TextKind.TitleLarge);
		titleText.HorizontalAlignment = HorizontalAlignment.Center;
		var card = Dsl.VStack(10, titleText, dots.Margin(0, 6, 0, 0), error, padGrid, cancel.Margin(0, 6, 0, 0));
		var surface = new Border
		{
			Width = 380,
			Background = Theme.Brush(palette.Surface),
			BorderBrush = Theme.Brush(palette.Border),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(Theme.Dimens.RadiusLarge),
			Padding = Dsl.Pad(24),
			Child = card
		};
		// Once digits were typed on the keyboard, Enter submits the PIN whatever key has the
		// focus. Arrow navigation clears that, so Enter on a focused pad key works as a click again.
		var typing = false;
		surface.KeyDown += (_, e) =>
		{
			if (e.Key is >= VirtualKey.Number0 and <= VirtualKey.Number9)
			{
				Key((char)('0' + (e.Key - VirtualKey.Number0)));
			}
			else if (e.Key is >= VirtualKey.NumberPad0 and <= VirtualKey.NumberPad9)
			{
				Key((char)('0' + (e.Key - VirtualKey.NumberPad0)));
			}
			else if (e.Key is VirtualKey.Back or VirtualKey.Delete)
			{
				Back();
			}
			else
			{
				return;
			}
			typing = true;
			e.Handled = true;
		};
		surface.PreviewKeyDown += (_, e) =>
		{
			if (e.Key == VirtualKey.Enter && typing)
			{
				e.Handled = true;
				Submit();
				return;
			}
			if (e.Key is VirtualKey.Up or VirtualKey.Down or VirtualKey.Left or VirtualKey.Right)
			{
				typing = false;
			}
		};
		Refresh();
		// Initial focus on the first key.
		handle = Show(surface, onDismiss, first);
		return handle;
	}
}
