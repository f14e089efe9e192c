/*
 * Links guide rows to the screen. Each row is built with the screen's current window and width,
 * and is kept in a map by stream id while it is loaded. Focusing a cell shows its title, times and
 * description in the header. Opening a live program starts live playback; any other program opens
 * a dialog offering archive playback, live playback or close.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using static PelnoFen.App.Ui.Controls.Media;
using static PelnoFen.App.Ui.Dsl;

namespace PelnoFen.App.Ui.Screens;

public sealed partial class EpgScreen
{
    private FrameworkElement RowView(int index, Channel channel)
    {
        // Edge requests become one-slot shifts; moving forward asks rows to focus their last cell,
        // moving back their first.
        EpgRow row = new(channel, _windowStart, _gridWidth,
            OnProgramFocused, OnOpen, forward => Shift(forward ? SlotMs : -SlotMs, focusEdge: forward));
        // The row joins the map only while loaded and is laid out again with the current width,
        // which may have changed since it was built.
        row.View.Loaded += (_, _) => { _rows[channel.StreamId] = row; row.Layout(_gridWidth); };
        // Another row for the same channel may have registered in the meantime; the identity check
        // keeps that one.
        row.View.Unloaded += (_, _) => { if (_rows.TryGetValue(channel.StreamId, out EpgRow current) && current == row) _rows.Remove(channel.StreamId); };
        return row.View;
    }

    private void OnProgramFocused(Channel channel, EpgProgram program)
    {
        _focusTitle.Text = program.Title;
        _focusLine.Text = $"{Format.Time(program.Start)} – {Format.Time(program.End)}  {program.Description}";
    }

    private void OnOpen(Channel channel, EpgProgram program)
    {
        long now = Clock.Now;
        // A program on air plays live with the selected category id; all others open the dialog.
        if (program.IsLive(now))
        {
            Go.Play(new PlayerRequest("live", channel.StreamId, _selected.Value));
            return;
        }
        ProgramDialog(channel, program);
    }

    private void ProgramDialog(Channel channel, EpgProgram program)
    {
        Palette C = Theme.Colors;
        long now = Clock.Now;
        // Archive is offered for a past program on an archive channel that began within the
        // archive days, counting at least one day: ArchiveDays 0 still allows the last 24 hours.
        bool watchable = program.IsPast(now) && channel.HasArchive
            && program.Start >= now - Math.Max(1, channel.ArchiveDays) * DayMs;
        (Border card, StackPanel panel, _) = Dialogs.Panel(program.Title, 560);
        // The handle is set only after Show returns, so the button actions close it through a null
        // check.
        DialogHandle handle = null;
        panel.Children.Insert(0, HStack(12, Media.ChannelLogo(channel.Logo, channel.Name, 44), Dsl.Align(
            VStack(0,
            Text(channel.Name, TextKind.LabelLarge, C.Muted),
            Text($"{Format.Date(program.Start)}  {Format.Time(program.Start)} – {Format.Time(program.End)}",
                TextKind.LabelMedium, C.Muted)),
            HorizontalAlignment.Stretch, VerticalAlignment.Center)));
        if (!string.IsNullOrWhiteSpace(program.Description))
            panel.Children.Add(Text(program.Description, TextKind.BodyMedium, C.Muted, 8));
        WrapPanel actions = new() { Margin = Pad(0, 12, 0, 0) };
        TvSurface watchArchive = null;
        if (watchable)
        {
            watchArchive = Buttons.Button(S("epg_watch_archive"), () =>
            {
                handle?.Close();
                Go.Play(new PlayerRequest("catchup", channel.StreamId, null, null,
                    program.Start, program.End, program.Title));
            }, "\uE81C", TvButtonStyle.Primary);
            actions.Children.Add(watchArchive);
        }
        TvSurface watchLive = Buttons.Button(S("epg_watch_live"), () =>
        {
            handle?.Close();
            Go.Play(new PlayerRequest("live", channel.StreamId, _selected.Value));
        }, "\uE768", watchable ? TvButtonStyle.Secondary : TvButtonStyle.Primary);
        actions.Children.Add(watchLive);
        actions.Children.Add(Buttons.Button(S("action_close"), () => handle?.Close(), null, TvButtonStyle.Ghost));
        panel.Children.Add(actions);
        // Initial focus goes to the archive button when it exists, else to the live button.
        handle = Dialogs.Show(card, null, watchArchive ?? watchLive);
    }
}
