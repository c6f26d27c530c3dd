/*
 * Manages two side-by-side panes of session tabs inside a host `Grid`. Each tab's `Tag` holds its
 * content control, which sits in row 1 and in column 0 or 2. The private `_tabs` lists decide
 * which pane owns each tab; `Publish` copies a list into its `TabStrip` and repairs that strip's
 * selection. After any change to which tabs a pane holds, `Relayout` runs. It folds pane 1 into
 * pane 0 whenever pane 0 is empty, sets the three host column widths, shows or hides the bars and
 * splitter, and raises `Changed`. The host must already have at least three column definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace RenveNex.Desktop.Views;

/// <summary>
/// Owns pane membership so each tab is mounted exactly once.
/// </summary>
public sealed class SessionPanes
{
    private const int SessionRow = 1;

    // Pane N lives in column N; the splitter owns the middle column.
    private static readonly int[] PaneColumn = [0, 2];

    private readonly Grid _host;
    private readonly TabStrip[] _strips;
    private readonly Control[] _bars;
    private readonly Control _splitter;
    /// <summary>
    /// Index 0 is the home pane and index 1 the aside pane; the strips only ever receive copies of
    /// these lists.
    /// </summary>
    private readonly List<TabStripItem>[] _tabs = [new(), new()];

    /// <summary>
    /// The pane that `Add` puts new tabs into; `Relayout` resets it to 0 whenever the aside pane is
    /// empty.
    /// </summary>
    private int _active;

    /// <summary>
    /// The left column's star share while split; `Relayout` clamps it to 0.15..0.85, so 0.1 becomes
    /// 0.15 : 0.85.
    /// </summary>
    public double LeftFraction { get; set; } = 0.5;

    public SessionPanes(Grid host, TabStrip home, TabStrip aside, Control homeBar, Control asideBar, Control splitter)
    {
        _host = host;
        _strips = [home, aside];
        _bars = [homeBar, asideBar];
        _splitter = splitter;
        // With no tabs yet, this hides the home bar, the aside bar and the splitter, and gives
        // column 0 the whole width.
        Relayout();
    }

    public event Action? Changed;

    public int Count => _tabs[0].Count + _tabs[1].Count;
    public bool IsSplit => _tabs[1].Count > 0;
    public TabStripItem? Active => _strips[_active].SelectedItem as TabStripItem;
    public IEnumerable<TabStripItem> All => _tabs.SelectMany(list => list);

    /// <summary>The selected tabs, one per visible pane, active pane first.</summary>
    public IEnumerable<TabStripItem> Showing =>
        new[] { _active, 1 - _active }
            .Select(pane => _strips[pane].SelectedItem is TabStripItem tab && _tabs[pane].Contains(tab) ? tab : null)
            .OfType<TabStripItem>();

    public int PaneOf(TabStripItem tab) => _tabs[0].Contains(tab) ? 0 : _tabs[1].Contains(tab) ? 1 : -1;
    /// <summary>
    /// A tab that is in neither pane falls back to the home strip.
    /// </summary>
    public TabStrip StripOf(TabStripItem tab) => _strips[Math.Max(0, PaneOf(tab))];
    public bool Contains(TabStripItem tab) => PaneOf(tab) >= 0;

    public static Control? ContentOf(TabStripItem tab) => tab.Tag as Control;

    public void Add(TabStripItem tab, Control content)
    {
        // The content travels with the tab through `Tag`, so `ContentOf` can find it again on move
        // or removal.
        tab.Tag = content;
        Grid.SetRow(content, SessionRow);
        Grid.SetColumn(content, PaneColumn[_active]);
        _host.Children.Add(content);
        _tabs[_active].Add(tab);
        // `Publish` makes the new tab the selection of the active pane.
        Publish(_active, tab);
        Relayout();
    }

    public void Remove(TabStripItem tab)
    {
        var pane = PaneOf(tab);
        if (pane < 0)
        {
            return;
        }

        var wasSelected = ReferenceEquals(_strips[pane].SelectedItem, tab);
        var index = _tabs[pane].IndexOf(tab);
        _tabs[pane].Remove(tab);

        if (ContentOf(tab) is {} content)
        {
            _host.Children.Remove(content);
        }

        // The tab now at the removed index takes over the selection. With [a,b,c] and b selected,
        // removing b selects c; removing a selected c then selects b. If the removed tab was not
        // selected, the strip keeps its current selection.
        TabStripItem? next = wasSelected && _tabs[pane].Count > 0
            ? _tabs[pane][Math.Min(index, _tabs[pane].Count - 1)]
            : null;

        Publish(pane, wasSelected ? next : _strips[pane].SelectedItem as TabStripItem);
        Relayout();
    }

    /// <summary>
    /// Removes every tab, left pane first, and returns them.
    /// </summary>
    public IReadOnlyList<TabStripItem> RemoveAll()
    {
        // A snapshot is needed because `Remove` changes `_tabs`, and `Relayout` may shift pane 1
        // tabs into pane 0 partway through.
        var closed = All.ToList();
        foreach (var tab in closed)
        {
            Remove(tab);
        }

        return closed;
    }

    /// <summary>Moves a tab to pane 0 or 1, keeping the previous pane's selection on that strip.</summary>
    public void MoveTo(TabStripItem tab, int pane)
    {
        var from = PaneOf(tab);
        if (from < 0 || from == pane || pane is < 0 or > 1)
        {
            return;
        }

        var wasSelected = ReferenceEquals(_strips[from].SelectedItem, tab);
        _tabs[from].Remove(tab);
        // If the moved tab was the source strip's selection, that strip falls back to its last
        // remaining tab.
        Publish(from, wasSelected ? _tabs[from].LastOrDefault() : _strips[from].SelectedItem as TabStripItem);

        _tabs[pane].Add(tab);
        Publish(pane, tab);

        if (ContentOf(tab) is {} content)
        {
            Grid.SetColumn(content, PaneColumn[pane]);
        }

        // `Relayout` below may undo a move: moving pane 0's only tab aside empties pane 0, so the
        // tab is folded back. `CanMoveAside` tests for this case.
        _active = pane;
        Relayout();
    }

    /// <summary>Moves <paramref name="tab"/> to <paramref name="target"/>'s slot on the same strip.</summary>
    public void Reorder(TabStripItem tab, TabStripItem? target)
    {
        var pane = PaneOf(tab);
        if (pane < 0 || pane != PaneOf(target!))
        {
            return;
        }

        var list = _tabs[pane];
        // The slot is read before the removal, so [a,b,c] moving a onto c gives [b,c,a], and
        // moving c onto a gives [c,a,b].
        var insertAt = list.IndexOf(target!);
        if (insertAt < 0)
        {
            return;
        }

        var selected = _strips[pane].SelectedItem as TabStripItem;
        list.Remove(tab);
        list.Insert(insertAt, tab);
        // There is no `Relayout` here because no tab changes pane; only the order and the kept
        // selection are republished.
        Publish(pane, selected);
    }

    public void Select(TabStripItem tab)
    {
        var pane = PaneOf(tab);
        if (pane < 0)
        {
            return;
        }

        // Sets the selection directly without `Publish`, so the item list is not rebuilt.
        _strips[pane].SelectedItem = tab;
        _active = pane;
        ShowSelected();
        Changed?.Invoke();
    }

    public void Activate(TabStrip strip)
    {
        var pane = Array.IndexOf(_strips, strip);
        if (pane >= 0)
        {
            Activate(pane);
        }
    }

    /// <summary>Focus follows the strip the user is working on; the aside pane can only be activated while split.</summary>
    public void Activate(int pane)
    {
        if (pane == _active || pane is < 0 or > 1 || (pane == 1 && !IsSplit))
        {
            return;
        }

        // This changes only the target pane for `Add`; it does not touch the layout or visibility.
        _active = pane;
        Changed?.Invoke();
    }

    /// <summary>Hit testing is wholly geometric.</summary>
    public int PaneForPoint(double x) => x >= (IsSplit ? _host.ColumnDefinitions[0].ActualWidth : _host.Bounds.Width / 2) ? 1 : 0;

    /// <summary>Below the pane tab row is the screen area that should receive focus.</summary>
    public bool InSessionArea(double y) => y > _bars[0].Bounds.Height;

    /// <summary>Horizontal span a pane occupies within the host, including the splitter.</summary>
    public (double X, double Width) PaneSpan(int pane)
    {
        if (IsSplit)
        {
            var left = _host.ColumnDefinitions[0].ActualWidth;
            var splitter = _host.ColumnDefinitions[1].ActualWidth;
            // With a width of 1000, a left column of 400 and a 6-pixel splitter, pane 1 spans
            // (406, 594).
            return pane == 0 ? (0, left) : (left + splitter, Math.Max(0, _host.Bounds.Width - left - splitter));
        }

        var mid = _host.Bounds.Width / 2;
        return pane == 0 ? (0, mid) : (mid, Math.Max(0, _host.Bounds.Width - mid));
    }

    public bool CanMoveAside(TabStripItem tab)
    {
        var pane = PaneOf(tab);
        return pane >= 0 && CanMoveAside(_tabs[pane].Count, _tabs[1 - pane].Count);
    }

    /// <summary>
    /// A lone tab with an empty other pane gives false, because moving it would leave pane 0 empty
    /// and `Relayout` would fold it straight back.
    /// </summary>
    public static bool CanMoveAside(int tabsInPane, int tabsInOtherPane) => tabsInPane > 1 || tabsInOtherPane > 0;

    public void ShowSelected()
    {
        for (var pane = 0; pane < 2; pane++)
        {
            var selected = _strips[pane].SelectedItem;
            foreach (var tab in _tabs[pane])
            {
                if (ContentOf(tab) is {} content)
                {
                    // Contents of unselected tabs stay in the host but are hidden, so only one
                    // control shows per pane.
                    content.IsVisible = ReferenceEquals(tab, selected);
                }
            }
        }
    }

    /// <summary>Reads the live split as a 0..1 fraction before a layout change rebuilds it.</summary>
    public double MeasureLeftFraction()
    {
        var left = _host.ColumnDefinitions[0].ActualWidth;
        var right = _host.ColumnDefinitions[2].ActualWidth;
        // With columns of 300 and 700 this returns 0.3. When not split, column 2 is 0, so this
        // returns 1, which `Relayout` then clamps to 0.85. When both columns are 0, the stored
        // value is kept.
        return left + right > 0 ? left / (left + right) : LeftFraction;
    }

    private void Publish(int pane, TabStripItem? selected)
    {
        _strips[pane].ItemsSource = _tabs[pane].ToList();
        // A selection that no longer belongs to the pane falls back to the last tab, or to null
        // when the pane is empty.
        _strips[pane].SelectedItem = selected != null && _tabs[pane].Contains(selected) ? selected : _tabs[pane].LastOrDefault();
    }

    private void Relayout()
    {
        // Pane 0 is never left empty while pane 1 has tabs; the aside tabs are moved home and keep
        // their selection.
        if (_tabs[0].Count == 0 && _tabs[1].Count > 0)
        {
            var selected = _strips[1].SelectedItem as TabStripItem;
            foreach (var tab in _tabs[1].ToList())
            {
                _tabs[1].Remove(tab);
                _tabs[0].Add(tab);
                if (ContentOf(tab) is {} content)
                {
                    Grid.SetColumn(content, PaneColumn[0]);
                }
            }

            Publish(1, null);
            Publish(0, selected);
        }

        var split = _tabs[1].Count > 0;
        var fraction = Math.Clamp(LeftFraction, 0.15, 0.85);

        _host.ColumnDefinitions[0].Width = new GridLength(split ? fraction : 1, GridUnitType.Star);
        // A fixed 6-pixel splitter column appears only when split.
        _host.ColumnDefinitions[1].Width = new GridLength(split ? 6 : 0);
        _host.ColumnDefinitions[2].Width = split ? new GridLength(1 - fraction, GridUnitType.Star) : new GridLength(0);

        _splitter.IsVisible = split;
        _bars[1].IsVisible = split;
        // The home bar stays visible while either pane has tabs.
        _bars[0].IsVisible = Count > 0;

        if (!split)
        {
            _active = 0;
        }

        ShowSelected();
        Changed?.Invoke();
    }
}
