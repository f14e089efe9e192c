using System;
using System.Linq;
using System.Reactive.Linq;

namespace PelnoFen.App.Ui.Screens
{
    public sealed class CatchupScreen : Screen
    {
        private const long DayMillis = 86_400_000L;
        private const string ArchiveGlyph = "\uE81C";
        private const string PlayGlyph = "\uE768";

        private readonly SectionLoader _load;
        private readonly PelnoFen.App.Ui.Controls.FocusList<PelnoFen.Core.Domain.Channel> _channels;
        private global::PelnoFen.App.Ui.Controls.FocusList<int> _days;
        private global::PelnoFen.App.Ui.Controls.FocusList<global::PelnoFen.Core.Domain.EpgProgram> _programs;
        private global::System.Collections.Generic.IReadOnlyList<PelnoFen.Core.Domain.Channel> _list;
        private int _day;
        private object _hostKey;
        private bool _focusProgramsWhenLoaded;

        private readonly global::Microsoft.UI.Xaml.Controls.Grid _right = new();
        private readonly global::Microsoft.UI.Xaml.Controls.Grid _host = new();
        private readonly global::Microsoft.UI.Xaml.Controls.Grid _programsHost = new();
        private readonly UiJob _programsJob = new("Catchup");
        private readonly global::PelnoFen.Core.Common.MutableState<global::PelnoFen.Core.Domain.Channel> _selected = new(null);
        private SectionLoad _loadState = new SectionLoad.Loading();

        public CatchupScreen()
        {
            var services = Screen.Services;
            _load = new SectionLoader(services.Catalog, global::PelnoFen.Core.Data.CatalogSection.Archive);
            _channels = new global::PelnoFen.App.Ui.Controls.FocusList<global::PelnoFen.Core.Domain.Channel>(global::PelnoFen.App.Ui.Controls.ListKind.Vertical, (_, c) => ChannelRow(c), 6, 160, 280, Dsl.Pad(4, 6));
            _channels.FocusedIndexChanged += i => { if (_list is not null && i >= 0 && i < _list.Count) Select(_list[i]); };
            _channels.AddHandler(global::Microsoft.UI.Xaml.UIElement.KeyDownEvent, new global::Microsoft.UI.Xaml.Input.KeyEventHandler((_, e) =>
            {
                if (e.Handled || e.Key != global::Windows.System.VirtualKey.Right) return;
                e.Handled = _programs?.FocusRemembered() == true || _days?.FocusRemembered() == true;
            }), true);

            var layout = Dsl.Grid("300,*", null);
            layout.ColumnSpacing = 18;
            layout.Margin = new global::Microsoft.UI.Xaml.Thickness(Theme.Dimens.ScreenPaddingH, 0, Theme.Dimens.ScreenPaddingH, 16);
            Dsl.Add(layout,
                Dsl.At(_channels, 0, 0),
                Dsl.At(_right, 0, 1));
            layout.SizeChanged += (_, e) => layout.ColumnDefinitions[0].Width = new global::Microsoft.UI.Xaml.GridLength(e.NewSize.Width >= 700 ? 300 : 220);

            _host.Children.Add(global::PelnoFen.App.Ui.Controls.States.ListSkeleton(8, 64));
            Children.Add(new SectionScaffold(Section.Catchup, Go.Section, _host));

            Watch(global::System.Reactive.Linq.Observable.CombineLatest(services.Catalog.ArchiveChannels(), services.Parental.Categories, (list, locked) => list.Where(c => c.CategoryId is null || !locked.Live.Contains(c.CategoryId)).ToList()), list => { _list = list; Render(layout); });
            Watch(_load.State, state => { _loadState = state; Render(layout); });
            Watch(services.Session.RefreshEvents, _ => _load.Load(true));
            Watch(_selected.Where(c => c is not null).Throttle(TimeSpan.FromMilliseconds(250)), _ => LoadPrograms());
        }

        private void SetHost(object key, Func<global::Microsoft.UI.Xaml.FrameworkElement> build)
        {
            if (Equals(key, _hostKey)) return;
            _hostKey = key;
            _host.Children.Clear();
            _host.Children.Add(build());
        }

        private void Render(global::Microsoft.UI.Xaml.Controls.Grid layout)
        {
            var list = _list;
            if (_loadState is SectionLoad.Failed failed && (list is null || list.Count == 0)) { SetHost("error", () => PelnoFen.App.Ui.Controls.States.Error(failed.Error, () => _load.Load(true))); return; }
            if (list is null) { SetHost("skeleton", () => Dsl.Margin(PelnoFen.App.Ui.Controls.States.ListSkeleton(8, 64), Theme.Dimens.ScreenPaddingH, 0)); return; }
            if (list.Count == 0) { SetHost("empty", () => PelnoFen.App.Ui.Controls.States.Empty(Dsl.S("empty_title"), Dsl.S("catchup_no_channels"), ArchiveGlyph)); return; }
            SetHost("layout", () => layout);
            var focused = FocusIn(_channels) ? _channels.LastFocusedIndex : (int?)null;
            _channels.Items = list;
            var selected = _selected.Value;
            var index = selected is not null ? list.ToList().FindIndex(c => c.StreamId == selected.StreamId) : -1;
            _channels.Remember(focused ?? Math.Max(0, index));
            if (focused is { } f)
                DispatcherQueue.TryEnqueue(() => _channels.FocusIndex(Math.Min(f, list.Count - 1), global::Microsoft.UI.Xaml.FocusState.Programmatic));
            if (_selected.Value is null) RenderRight();
        }

        private bool FocusIn(global::Microsoft.UI.Xaml.DependencyObject element) =>
            XamlRoot is not null
            && global::Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(XamlRoot) is global::Microsoft.UI.Xaml.DependencyObject focused
            && Dsl.IsDescendantOf(focused, element);

        private global::Microsoft.UI.Xaml.FrameworkElement ChannelRow(global::PelnoFen.Core.Domain.Channel channel)
        {
            var colors = Theme.Colors;
            var selected = channel.StreamId == _selected.Value?.StreamId;
            var name = Dsl.Text(channel.Name, TextKind.TitleSmall);
            var meta = Dsl.Text(Dsl.P("catchup_days", channel.ArchiveDays, channel.ArchiveDays), TextKind.LabelSmall, colors.Muted);
            var content = Dsl.Grid("Auto,*", null);
            content.ColumnSpacing = 10;
            content.Margin = Dsl.Pad(10, 0);
            Dsl.Add(content,
                Dsl.At(Dsl.Center(global::PelnoFen.App.Ui.Controls.Media.ChannelLogo(channel.Logo, channel.Name, 40)), 0, 0),
                Dsl.At(Dsl.Align(Dsl.VStack(0, name, meta), global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch, global::Microsoft.UI.Xaml.VerticalAlignment.Center), 0, 1));

            var surface = new global::PelnoFen.App.Ui.Controls.TvSurface
            {
                Click = () => Select(channel, focusPrograms: true),
                Height = 60, FocusedScale = 1.02f, Radius = Theme.Dimens.Radius, Content = content
            };
            surface.SetSelected(selected);
            if (selected)
            {
                name.Foreground = Theme.Brush(colors.SelectionText);
                meta.Foreground = Theme.Brush(Palette.WithAlpha(colors.SelectionText, 0.8f));
            }
            global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(surface, channel.Name);
            return surface;
        }

        private void Select(global::PelnoFen.Core.Domain.Channel channel, bool focusPrograms = false)
        {
            _focusProgramsWhenLoaded = focusPrograms;
            if (_selected.Value?.StreamId == channel.StreamId)
            {
                if (focusPrograms) _programs?.FocusRemembered();
                return;
            }
            _selected.Value = channel;
            _day = 0;
            var focused = FocusIn(_channels) ? _channels.LastFocusedIndex : (int?)null;
            if (_list is not null)
            {
                _channels.Items = _list;
                if (focused is { } f)
                {
                    _channels.Remember(f);
                    DispatcherQueue.TryEnqueue(() => _channels.FocusIndex(f, global::Microsoft.UI.Xaml.FocusState.Programmatic));
                }
            }
            RenderRight();
        }

        private void RenderRight()
        {
            _right.Children.Clear();
            _days = null;
            _programs = null;
            var channel = _selected.Value;
            if (channel is null) { _right.Children.Add(global::PelnoFen.App.Ui.Controls.States.Empty(Dsl.S("catchup_select_channel"), null, ArchiveGlyph)); return; }

            var dayOffsets = Enumerable.Range(0, Math.Clamp(channel.ArchiveDays, 1, 14) + 1).ToList();
            var today = Days.StartOfDay(global::PelnoFen.Core.Common.Clock.Now);
            var days = new global::PelnoFen.App.Ui.Controls.FocusList<int>(global::PelnoFen.App.Ui.Controls.ListKind.Horizontal, (_, offset) =>
            {
                var label = offset == 0 ? Dsl.S("today") : offset == 1 ? Dsl.S("yesterday") : Format.Date(today - offset * DayMillis);
                return PelnoFen.App.Ui.Controls.Buttons.Chip(label, offset == _day, () => SelectDay(offset));
            }, 8, 160, 280, Dsl.Pad(4, 6)) { Items = dayOffsets };
            days.Remember(_day);
            days.Height = 64;
            days.AddHandler(global::Microsoft.UI.Xaml.UIElement.KeyDownEvent, new global::Microsoft.UI.Xaml.Input.KeyEventHandler((_, e) =>
            {
                if (e.Handled) return;
                if (e.Key == global::Windows.System.VirtualKey.Down) { e.Handled = _programs?.FocusRemembered() ?? false; return; }
                if (e.Key == global::Windows.System.VirtualKey.Left && days.LastFocusedIndex == 0) e.Handled = FocusSelectedChannel();
            }), true);
            _days = days;

            var layout = Dsl.Grid(null, "Auto,*");
            layout.RowSpacing = 8;
            Dsl.Add(layout, Dsl.At(days, 0, 0), Dsl.At(_programsHost, 1, 0));
            _right.Children.Add(layout);
            _programsHost.Children.Clear();
            _programsHost.Children.Add(global::PelnoFen.App.Ui.Controls.States.ListSkeleton(7, 58));
        }

        private bool FocusSelectedChannel()
        {
            if (_list is not { } list || _selected.Value is not { } selected) return false;
            var index = list.ToList().FindIndex(c => c.StreamId == selected.StreamId);
            return index >= 0 && _channels.FocusIndex(index, global::Microsoft.UI.Xaml.FocusState.Programmatic);
        }

        private void SelectDay(int offset)
        {
            if (_day == offset) return;
            _day = offset;
            var focusedDay = _days?.LastFocusedIndex ?? offset;
            RenderRight();
            if (_days is { } days) days.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => days.FocusIndex(focusedDay, global::Microsoft.UI.Xaml.FocusState.Programmatic));
            LoadPrograms();
        }

        private void LoadPrograms()
        {
            if (_selected.Value is not { } channel) return;
            var day = _day;
            _programsJob.Launch(async ct =>
            {
                var dayStart = Days.StartOfDay(PelnoFen.Core.Common.Clock.Now) - day * DayMillis;
                var now = PelnoFen.Core.Common.Clock.Now;
                var result = await Screen.Services.Epg.Programs(channel, dayStart, Math.Min(dayStart + DayMillis, now), ct);
                ct.ThrowIfCancellationRequested();
                if (_selected.Value?.StreamId != channel.StreamId || _day != day) return;
                _programsHost.Children.Clear();
                _programs = null;
                if (result.ErrorOrNull is not null || result.ValueOrDefault is not { } programs)
                {
                    _programsHost.Children.Add(global::PelnoFen.App.Ui.Controls.States.Empty(Dsl.S("empty_epg")));
                    return;
                }
                var items = programs.Where(p => p.Start < now).DistinctBy(p => p.Start).OrderByDescending(p => p.Start).ToList();
                if (items.Count == 0) { _programsHost.Children.Add(global::PelnoFen.App.Ui.Controls.States.Empty(Dsl.S("empty_epg"))); return; }

                var list = new global::PelnoFen.App.Ui.Controls.FocusList<global::PelnoFen.Core.Domain.EpgProgram>(global::PelnoFen.App.Ui.Controls.ListKind.Vertical, (_, p) => ProgramRow(channel, p), 6, 160, 280, Dsl.Pad(4, 4)) { Items = items };
                list.AddHandler(global::Microsoft.UI.Xaml.UIElement.KeyDownEvent, new global::Microsoft.UI.Xaml.Input.KeyEventHandler((_, e) =>
                {
                    if (e.Handled) return;
                    if (e.Key == global::Windows.System.VirtualKey.Left) { e.Handled = FocusSelectedChannel(); return; }
                    if (e.Key == global::Windows.System.VirtualKey.Up && list.LastFocusedIndex == 0) e.Handled = _days?.FocusRemembered() ?? false;
                }), true);
                _programs = list;
                _programsHost.Children.Add(list);
                if (_focusProgramsWhenLoaded)
                {
                    _focusProgramsWhenLoaded = false;
                    list.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => list.FocusIndex(0, global::Microsoft.UI.Xaml.FocusState.Programmatic));
                }
            });
        }

        private static bool IsInArchive(global::PelnoFen.Core.Domain.Channel channel, global::PelnoFen.Core.Domain.EpgProgram program)
        {
            var now = global::PelnoFen.Core.Common.Clock.Now;
            return program.End <= now && program.Start >= now - Math.Max(1, channel.ArchiveDays) * DayMillis;
        }

        private static global::Microsoft.UI.Xaml.FrameworkElement ProgramRow(global::PelnoFen.Core.Domain.Channel channel, global::PelnoFen.Core.Domain.EpgProgram program)
        {
            var colors = Theme.Colors;
            var available = IsInArchive(channel, program);
            global::Microsoft.UI.Xaml.Controls.TextBlock? description = string.IsNullOrWhiteSpace(program.Description) ? null : Dsl.Visible(Dsl.Text(program.Description, TextKind.BodySmall, colors.Muted, 2), false);
            var content = Dsl.VStack(0, Dsl.Text(program.Title, TextKind.TitleSmall, available ? colors.Foreground : colors.Subtle), description);
            content.VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Center;
            var layout = Dsl.Grid("118,*,Auto", null);
            layout.ColumnSpacing = 14;
            layout.Margin = Dsl.Pad(14, 10);
            Dsl.Add(layout,
                Dsl.At(Dsl.Align(Dsl.Text(Format.Time(program.Start) + " – " + Format.Time(program.End), TextKind.LabelLarge, colors.Muted), global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch, global::Microsoft.UI.Xaml.VerticalAlignment.Center), 0, 0),
                Dsl.At(content, 0, 1),
                Dsl.At(Dsl.Center(available ? (global::Microsoft.UI.Xaml.FrameworkElement)Dsl.Icon(PlayGlyph, 20, colors.Primary) : global::PelnoFen.App.Ui.Controls.Buttons.Pill(Dsl.S("catchup_not_available"), colors.Subtle)), 0, 2));
            var surface = new global::PelnoFen.App.Ui.Controls.TvSurface { Click = () => { if (available) Go.Play(new PlayerRequest("catchup", channel.StreamId, null, null, program.Start, program.End, program.Title, false, false)); }, FocusedScale = 1.01f, Glow = false, Radius = Theme.Dimens.Radius, MinHeight = 58, Content = layout };
            if (description is not null)
                surface.VisualFocusChanged += f => description.Visibility = global::PelnoFen.App.Ui.Controls.VisibilityExtensions.ToVisibility(f);
            global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(surface, program.Title);
            return surface;
        }

        public override void FocusInitial()
        {
            if (_list is { Count: > 0 } && _channels.FocusRemembered()) return;
            base.FocusInitial();
        }
    }
}
