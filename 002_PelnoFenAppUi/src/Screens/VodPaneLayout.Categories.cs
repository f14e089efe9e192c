/*
 * Builds each row of the categories pane and handles opening a category. CategoryRow makes either
 * a Magazine-style TvSurface or a classic button row, depending on _mag, and repaints the label
 * and trailing element whenever visual focus changes. Activating a row goes through OnOpen, which
 * routes locked rows through a PIN prompt. Open then records the category, remembers its index in
 * the category list and forces ShowContent to load it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui.Controls;

namespace PelnoFen.App.Ui.Screens;

public sealed partial class VodPaneLayout
{
    private Microsoft.UI.Xaml.FrameworkElement CategoryRow(CategoryItem item)
    {
        // selected is captured when the row is built, so the row does not follow later changes of
        // _open on its own.
        var selected = item.Id == _open;
        var palette = Theme.Colors;
        var label = Dsl.Text(item.Name, _mag ? TextKind.TitleSmall : TextKind.TitleMedium, maxLines: 1);
        // Locked rows show an icon in place of the count, and an unlocked row with a Count of 0
        // gets no trailing element at all.
        var trailing = item.Locked ? (UIElement)Dsl.Icon("\uE72E", 16)
            : item.Count > 0 ? Dsl.Text(item.Count.ToString(), _mag ? TextKind.LabelMedium : TextKind.TitleSmall, maxLines: 1) : null;

        var grid = Dsl.Grid("*,Auto");
        grid.ColumnSpacing = 10;
        grid.Margin = Dsl.Pad(_mag ? 14 : 16, 0);
        Dsl.Add(grid, Dsl.At(Dsl.Align(label, v: VerticalAlignment.Center), 0, 0));
        // With no trailing element, the Auto column stays empty.
        if (trailing is FrameworkElement fe) Dsl.Add(grid, Dsl.At(Dsl.Center(fe), 0, 1));

        void Paint(bool focused)
        {
            // In Magazine style, selection wins over focus, so a focused selected row still uses
            // SelectionText; the classic style only tracks selection.
            var color = _mag
                ? selected ? palette.SelectionText : focused ? palette.Foreground : palette.FromLook ? palette.MenuText : palette.MutedStrong
                : Buttons.ClassicRowText(selected);
            label.Foreground = Theme.Brush(color);
            if (trailing is FontIcon icon) icon.Foreground = Theme.Brush(color);
            if (trailing is TextBlock count)
                count.Foreground = Theme.Brush(_mag && !selected ? palette.Highlight : color);
        }

        TvSurface row;
        if (_mag)
        {
            row = new TvSurface
            {
                Click = () => OnOpen(item),
                Height = 48,
                Radius = Theme.Dimens.RadiusSmall,
                FocusedScale = 1.01f,
                IdleBorder = false,
                IdleGradient = false,
                Glow = false,
                Color = Microsoft.UI.Colors.Transparent,
                Content = grid,
            };
            row.SetSelected(selected);
        }
        else
        {
            row = Buttons.ClassicRow(() => OnOpen(item), grid);
            row.Height = 54;
        }
        row.VisualFocusChanged += Paint;
        // The first paint is the unfocused state, so colours are right before any focus event
        // arrives.
        Paint(false);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(row, item.Name);
        return row;
    }

    private void OnOpen(CategoryItem item)
    {
        if (item.Locked)
        {
            // Open runs only through the callback handed to AskPin.
            VodCards.AskPin(() => Open(item.Id));
            return;
        }
        Open(item.Id);
    }

    private void Open(string id)
    {
        // This is set before the early return, so reopening the shown category also asks for focus
        // in the content.
        _focusContent = true;
        if (_open == id)
        {
            // Reopening the category already shown only moves focus into its content, without
            // reloading.
            FocusContent();
            return;
        }
        _open = id;
        // The items are reassigned after _open changed, so the rows can be built again against the
        // new selection.
        _categoryList.Items = _items;
        // IndexOf gives -1 for an unknown id, which is clamped to 0.
        _categoryList.Remember(Math.Max(0, IndexOf(id)));
        ShowContent(force: true);
    }
}
