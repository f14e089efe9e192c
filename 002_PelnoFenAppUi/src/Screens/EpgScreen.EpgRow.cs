/*
 * Draws one guide row: a channel column with logo and name, and beside it a strip of program cells
 * placed by time inside the shared window. The row loads its programs from the EPG service after a
 * short debounce whenever it is loaded or its window moves. Render then rebuilds every cell from
 * the cached list, while Layout and Refresh redraw without reloading. Cells report focus and
 * activation through callbacks from the screen. Arrow keys on the edge cells ask the screen to
 * shift the window, and the next render puts focus on the matching edge cell.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using static PelnoFen.App.Ui.Controls.Media;
using static PelnoFen.App.Ui.Dsl;

namespace PelnoFen.App.Ui.Screens;

public sealed partial class EpgScreen
{
    // jedan red vodiča: kanal i njegovi programi u vremenskom prozoru
    private sealed class EpgRow
    {
        private readonly Channel _channel;
        private readonly Action<Channel, EpgProgram> _onFocus;
        private readonly Action<Channel, EpgProgram> _onOpen;
        private readonly Action<bool> _onEdge;
        private readonly Grid _cells = new();
        /// <summary>
        /// The row's own copy of the window start, updated by SetWindow; Load compares it after
        /// awaiting so that results for an older window are dropped.
        /// </summary>
        private long _windowStart;
        private double _gridWidth;
        /// <summary>
        /// Last loaded programs; null until the first load succeeds, which keeps Render a no-op and
        /// the placeholder visible.
        /// </summary>
        private IReadOnlyList<EpgProgram> _programs;
        /// <summary>
        /// One entry per drawn cell, in the order Guide.Cells yields them, with the cell end that
        /// on-air checks use; cleared and refilled on every Render.
        /// </summary>
        private readonly List<(TvSurface Cell, EpgProgram Program, long CellEnd, Grid Line)> _items = [];
        /// <summary>
        /// Source of the newest load; each Load cancels the previous one, so only the latest window
        /// reaches Render.
        /// </summary>
        private CancellationTokenSource _load;
        /// <summary>
        /// One-shot request that the next Render consumes: true focuses the last cell, false the
        /// first, and null keeps the previously focused program.
        /// </summary>
        private bool? _focusEdge;

        public EpgRow(Channel channel, long windowStart, double gridWidth,
            Action<Channel, EpgProgram> onFocus, Action<Channel, EpgProgram> onOpen, Action<bool> onEdge)
        {
            _channel = channel; _windowStart = windowStart; _gridWidth = gridWidth;
            _onFocus = onFocus; _onOpen = onOpen; _onEdge = onEdge;
            Palette C = Theme.Colors;
            TextBlock name = Text(channel.Name, TextKind.LabelMedium, null, 2);
            Border logo = new()
            {
                Width = ChannelColumnWidth, Background = Theme.Brush(C.Card),
                CornerRadius = new CornerRadius(Theme.Dimens.RadiusSmall), Padding = Pad(8, 0),
                Child = HStack(8,
                    Dsl.Center(Media.ChannelLogo(channel.Logo, channel.Name, 36)),
                    Dsl.Align(name, HorizontalAlignment.Stretch, VerticalAlignment.Center)),
            };
            Grid view = Dsl.Grid($"{ChannelColumnWidth},*", null);
            view.ColumnSpacing = 8;
            view.Height = RowHeight;
            _cells.Width = gridWidth;
            _cells.HorizontalAlignment = HorizontalAlignment.Left;
            Dsl.Add(view, Dsl.At(logo, 0, 0), Dsl.At(_cells, 0, 1));
            View = view;
            // Loading waits until the row enters the tree, and unloading cancels a pending load,
            // so a row that leaves the list stops its request.
            View.Loaded += (_, _) => Load();
            View.Unloaded += (_, _) => _load?.Cancel();
            RenderPlaceholder();
        }

        public FrameworkElement View { get; }

        public void SetWindow(long windowStart, bool? focusEdge)
        {
            _windowStart = windowStart;
            // The edge request is kept only if this row holds focus now; other rows just move
            // their window.
            _focusEdge = HasFocus() ? focusEdge : null;
            Load();
        }

        public void Layout(double gridWidth)
        {
            // Width changes only positions, so the cached programs are redrawn and no reload is
            // made.
            _gridWidth = gridWidth;
            _cells.Width = gridWidth;
            Render();
        }

        public void Refresh() => Render();

        /// <summary>
        /// True only when the focused element sits inside the program cells, not in the channel
        /// column.
        /// </summary>
        private bool HasFocus() =>
            View.XamlRoot is not null && FocusManager.GetFocusedElement(View.XamlRoot)
                is DependencyObject focused && Dsl.IsDescendantOf(focused, _cells);

        private async void Load()
        {
            _load?.Cancel();
            CancellationTokenSource cts = new();
            _load = cts;
            try
            {
                // prozor se mijenja strelicama odmah i opet, nema smisla čitati za svaki korak
                await Task.Delay(250, cts.Token);
                // The window start is read after the delay; if SetWindow moved it while the
                // request ran, the result is thrown away.
                long from = _windowStart;
                // A failed or missing result becomes an empty list, which Render shows as a single
                // no-guide cell.
                IReadOnlyList<EpgProgram> programs = (await App.Services.Epg.Programs(_channel, from, from + WindowMs, cts.Token))
                    .ValueOrDefault ?? [];
                if (cts.IsCancellationRequested || from != _windowStart) return;
                _programs = programs;
                Render();
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { AppLog.D("Epg", $"Red vodiča nije učitan: {e.GetType().Name}"); }
        }

        private void RenderPlaceholder()
        {
            _cells.Children.Clear();
            _cells.Children.Add(new Border
            {
                Background = Theme.Brush(Theme.Colors.Card, 0.5f), CornerRadius = new CornerRadius(6),
            });
        }

        private void Render()
        {
            IReadOnlyList<EpgProgram> programs = _programs;
            // Nothing loaded yet, so the placeholder stays.
            if (programs is null) return;
            // program pod fokusom sačuva se kroz ponovno crtanje, da skok prozora ne baci fokus
            long? focusedStart = HasFocus()
                ? _items.FirstOrDefault(i => i.Cell.FocusState != FocusState.Unfocused).Program?.Start : null;
            _items.Clear();
            _cells.Children.Clear();
            long now = Clock.Now;
            // Only programs overlapping the window are kept, e.g. with a 10:00–12:00 window a
            // 9:30–10:15 program stays and AddCell clips it to start at 10:00.
            var cells = Guide.Cells(programs.Where(p => p.End > _windowStart && p.Start < _windowStart + WindowMs))
                .ToList();
            if (cells.Count == 0)
            {
                // No program in range gives one cell over the whole window with the no-guide
                // label; opening it passes a two-millisecond span around the current time instead
                // of the window.
                EpgProgram placeholder = new(_channel.EpgKey, _windowStart, _windowStart + WindowMs, _channel.Name, null, false);
                AddCell(placeholder, placeholder.End, now, S("live_no_epg"), true, true,
                    () => { long t = Clock.Now; _onOpen(_channel, placeholder with { Start = t - 1, End = t + 1 }); });
            }
            else
            {
                for (int i = 0; i < cells.Count; i++)
                {
                    (EpgProgram program, long cellEnd) = cells[i];
                    // The first and last flags decide which cells may move the window from the
                    // arrow keys.
                    AddCell(program, cellEnd, now, null, i == 0, i == cells.Count - 1,
                        () => _onOpen(_channel, program));
                }
            }
            TvSurface defaultFocus = null;
            // An edge request wins; otherwise the program focused before the redraw is found by
            // its start, falling back to the on-air cell.
            if (_focusEdge is { } edge && _items.Count > 0)
                defaultFocus = edge ? _items[^1].Cell : _items[0].Cell;
            else if (focusedStart is { } start)
                defaultFocus = _items.FirstOrDefault(i => i.Program.Start == start).Cell ?? NowCell();
            _focusEdge = null;
            if (defaultFocus is not null)
            {
                // Focus waits until the new cell has loaded, because it was only just added; the
                // handler removes itself, so it runs once.
                void OnLoaded(object sender, RoutedEventArgs e)
                {
                    defaultFocus.Loaded -= OnLoaded;
                    defaultFocus.Focus(FocusState.Keyboard);
                }
                defaultFocus.Loaded += OnLoaded;
            }
        }

        /// <summary>
        /// Returns the cell whose span from program start to cell end contains now, else the first
        /// cell, else null when the row has no cells.
        /// </summary>
        private TvSurface NowCell()
        {
            long now = Clock.Now;
            foreach (var (cell, program, end, _) in _items)
                if (now >= program.Start && now < end) return cell;
            return _items.Count > 0 ? _items[0].Cell : null;
        }

        /// <summary>
        /// False when there is no cell or the cell refuses focus, which lets the screen try again.
        /// </summary>
        public bool FocusNow()
        {
            TvSurface cell = NowCell();
            return cell is not null && cell.Focus(FocusState.Keyboard);
        }

        private void AddCell(EpgProgram program, long cellEnd, long now, string label,
            bool isFirst, bool isLast, Action open)
        {
            Palette C = Theme.Colors;
            // The drawn span is clipped to the window on both sides.
            long start = Math.Max(program.Start, _windowStart);
            long end = Math.Min(cellEnd, _windowStart + WindowMs);
            // E.g. width 600 with a 10:00 window and a 10:15–11:00 cell: left = 600·15/120 = 75,
            // width = 600·45/120 − 3 = 222, never below 6.
            double left = _gridWidth * (start - _windowStart) / (double)WindowMs;
            double width = Math.Max(6, _gridWidth * (end - start) / (double)WindowMs - 3);
            // On air is judged by the cell end, not the program end; past cells get the muted
            // colour.
            bool onAir = now >= program.Start && now < cellEnd;
            var title = Text(label ?? program.Title, TextKind.LabelMedium,
                onAir ? C.EpgNowText : cellEnd <= now ? C.Muted : C.Foreground);
            StackPanel content = VStack(0, title);
            // Only real programs get a start-time line; the labelled no-guide cell does not.
            if (label is null)
                content.Children.Add(Text(Format.Time(program.Start), TextKind.LabelSmall,
                    onAir && C.FromLook ? Palette.WithAlpha(C.EpgNowText, 0.75f) : C.Subtle));
            Grid line = new() { Margin = Pad(0, 3, 0, 0) };
            if (onAir)
                line.Children.Add(Media.ProgressLine(Math.Clamp((now - program.Start) / (double)(cellEnd - program.Start), 0, 1)));
            content.Children.Add(line);
            content.VerticalAlignment = VerticalAlignment.Center;
            content.Margin = Pad(8, 6);
            TvSurface cell = new()
            {
                Click = open,
                Width = width, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(left, 0, 0, 0),
                Radius = 6,
                Color = onAir ? C.EpgNow : C.Card,
                FocusedScale = 1f, Glow = false, IdleGradient = false,
                Content = content,
            };
            cell.GotFocus += (_, _) => _onFocus(_channel, program);
            // na rubu prozora strelica pomjera prozor umjesto fokusa
            cell.KeyDown += (_, e) =>
            {
                // Left moves the window only from the first cell and only when that program starts
                // within the first slot; Right moves it from the last cell whatever its start, and
                // handling the key keeps focus from moving.
                if (e.Key == Windows.System.VirtualKey.Left && isFirst && program.Start < _windowStart + SlotMs)
                { e.Handled = true; _onEdge(false); }
                else if (e.Key == Windows.System.VirtualKey.Right && isLast)
                { e.Handled = true; _onEdge(true); }
            };
            ToolTipService.SetToolTip(cell, $"{Format.Time(program.Start)} – {Format.Time(program.End)}  {label ?? program.Title}");
            AutomationProperties.SetName(cell, label ?? program.Title);
            _items.Add((cell, program, cellEnd, line));
            _cells.Children.Add(cell);
        }
    }
}
