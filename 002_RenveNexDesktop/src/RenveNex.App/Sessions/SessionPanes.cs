using System.Windows;
using System.Windows.Controls;

namespace RenveNex.App.Sessions;

/// <summary>The two side-by-side panes of the session area: a Home pane (what the session always was)
/// and an optional Aside pane on its right. Each pane is its own tab strip; closing the last tab of a
/// pane collapses it, so a tab that left the split comes back to a single strip.</summary>
public sealed class SessionPanes
{
    private readonly Grid _host;
    private readonly TabControl[] _strips;
    private readonly ColumnDefinition _left, _gap, _right;
    private readonly UIElement _splitter;
    private int _active;
    private const int SessionRow = 1;
    /// <summary>The pane's column inside the session grid: the left pane is column 0, the right one
    /// sits after the splitter.</summary>
    private static readonly int[] PaneColumn = [0, 2];

    public SessionPanes(Grid host, TabControl home, TabControl aside,
        ColumnDefinition left, ColumnDefinition gap, ColumnDefinition right, UIElement splitter)
    {
        _host = host;
        // Index 0 is the Home strip and index 1 the Aside strip. PaneColumn uses the same order,
        // so a pane number picks both its strip and its grid column.
        _strips = [home, aside];
        _left = left; _gap = gap; _right = right; _splitter = splitter;
        // Runs once at construction so the columns, splitter and strip visibility match the
        // strips' starting contents.
        Relayout();
    }

    /// <summary>Left pane's share of the row while split (0.15–0.85).</summary>
    public double LeftFraction { get; set; } = 0.5;

    /// <summary>Whatever changes with the set of tabs or the split — wrappers resize their terminal.</summary>
    public event Action? Changed;

    /// <summary>Every open session, wherever it sits.</summary>
    public int Count => _strips[0].Items.Count + _strips[1].Items.Count;
    public bool IsSplit => _strips[1].Items.Count > 0;
    /// <summary>The pane whose tab has focus — where keyboard shortcuts act and new tabs open.</summary>
    public TabItem? Active => _strips[_active].SelectedItem as TabItem;
    public IEnumerable<TabItem> All => _strips.SelectMany(strip => strip.Items.OfType<TabItem>());
    /// <summary>Each pane's selected tab, so every open terminal is shown at once in a split.</summary>
    public IEnumerable<TabItem> Showing => _strips.Select(strip => strip.SelectedItem).OfType<TabItem>();

    public int PaneOf(TabItem tab) =>
        _strips[0].Items.Contains(tab) ? 0
        : _strips[1].Items.Contains(tab) ? 1
        : -1;

    /// <summary>
    /// A tab that is in neither pane falls back to the Home strip rather than an invalid index.
    /// </summary>
    public TabControl StripOf(TabItem tab) => _strips[Math.Max(0, PaneOf(tab))];
    public bool Contains(TabItem tab) => PaneOf(tab) >= 0;

    public void Add(TabItem tab, UIElement content)
    {
        content.SetValue(Grid.RowProperty, SessionRow);
        // New content goes to the active pane's column, in the same pane as the strip that
        // receives the tab.
        content.SetValue(Grid.ColumnProperty, PaneColumn[_active]);
        _host.Children.Add(content);
        _strips[_active].Items.Add(tab);
        _strips[_active].SelectedItem = tab;
        Relayout();
    }

    public void Remove(TabItem tab)
    {
        var pane = PaneOf(tab);
        if (pane < 0) return;
        _strips[pane].Items.Remove(tab);
        // The content is found through the tab's Tag. A tab whose Tag is not a UIElement leaves
        // its content in the grid.
        if (tab.Tag is UIElement content) _host.Children.Remove(content);
        Relayout();
    }

    /// <summary>Detaches every tab — for tearing all the sessions down.</summary>
    public IReadOnlyList<TabItem> RemoveAll()
    {
        // Takes a snapshot first, because Remove changes the strips' Items while they are being
        // enumerated.
        var all = All.ToList();
        foreach (var tab in all) Remove(tab);
        return all;
    }

    /// <summary>Moves a tab's content across the divider, keeping the same tab.</summary>
    public void MoveTo(TabItem tab, int pane)
    {
        var from = PaneOf(tab);
        // Does nothing for an unknown tab, a move to the pane it is already in, or a pane other
        // than 0 or 1.
        if (from < 0 || from == pane || pane is < 0 or > 1) return;
        _strips[from].Items.Remove(tab);
        _strips[pane].Items.Add(tab);
        _strips[pane].SelectedItem = tab;
        if (tab.Tag is UIElement content) content.SetValue(Grid.ColumnProperty, PaneColumn[pane]);
        // The pane that receives the tab becomes active, so shortcuts and new tabs follow it.
        _active = pane;
        Relayout();
    }

    /// <summary>Reorders a tab inside its own pane, putting it where the target tab is.</summary>
    public void Reorder(TabItem tab, TabItem target)
    {
        var pane = PaneOf(tab);
        if (pane < 0 || pane != PaneOf(target)) return;   // no cross-pane move via reorder
        var strip = _strips[pane];
        // The index is read before the removal, so the tab takes the target's slot from either
        // side. For example, [A,B,C] with A onto C gives [B,C,A].
        var index = strip.Items.IndexOf(target);
        if (index < 0) return;
        // Removing the selected item changes SelectedItem, so the selection is saved before the
        // move.
        var selected = strip.SelectedItem;
        strip.Items.Remove(tab);
        strip.Items.Insert(index, tab);
        strip.SelectedItem = selected;                    // moving the selected tab must keep it selected
    }

    public void Activate(TabControl strip)
    {
        var pane = Array.IndexOf(_strips, strip);
        if (pane >= 0) Activate(pane);
    }

    public void Activate(int pane)
    {
        // The Aside pane can't become active while it is empty. Changed fires only when the active
        // pane really changes.
        if (pane == _active || pane is < 0 or > 1 || pane == 1 && !IsSplit) return;
        _active = pane;
        Changed?.Invoke();
    }

    /// <summary>Which pane an x coordinate over the session area falls in — the left column's width
    /// while split, half the area otherwise.</summary>
    public int PaneForPoint(double x) => x < (IsSplit ? _left.ActualWidth : _host.ActualWidth / 2) ? 0 : 1;

    /// <summary>Whether a y coordinate is below the tab strip — i.e. over a terminal, not a tab.</summary>
    public bool InSessionArea(double y) => y > _strips[0].ActualHeight;

    /// <summary>Where a pane sits across the session area: the grid's columns while split, an even half
    /// otherwise.</summary>
    public (double X, double Width) PaneSpan(int pane)
    {
        if (IsSplit)
        {
            var leftWidth = _left.ActualWidth;
            var gap = _gap.ActualWidth;
            // Clamped at zero so a layout pass with a narrow host never reports a negative width.
            return pane == 0 ? (0, leftWidth) : (leftWidth + gap, Math.Max(0, _host.ActualWidth - leftWidth - gap));
        }
        var half = _host.ActualWidth / 2;
        return pane == 0 ? (0, half) : (half, Math.Max(0, _host.ActualWidth - half));
    }

    /// <summary>Whether "abrir à direita" makes sense for this tab: not when it's the last tab of
    /// the only pane, since that would just leave an empty pane behind.</summary>
    public bool CanMoveAside(TabItem tab)
    {
        var pane = PaneOf(tab);
        return pane >= 0 && CanMoveAside(_strips[pane].Items.Count, _strips[1 - pane].Items.Count);
    }

    /// <summary>
    /// The last tab of a lone pane can't move. For example, (1, 0) gives false, while (2, 0) and
    /// (1, 1) give true.
    /// </summary>
    public static bool CanMoveAside(int tabsInPane, int tabsInOtherPane) => tabsInPane > 1 || tabsInOtherPane > 0;

    /// <summary>Shows the content of each pane's selected tab and hides the rest.</summary>
    public void ShowSelected()
    {
        foreach (var strip in _strips)
        {
            var selected = strip.SelectedItem;
            foreach (var tab in strip.Items.OfType<TabItem>())
                if (tab.Tag is UIElement content)
                    content.Visibility = tab == selected ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Merging runs first, because it empties Aside and the split test below depends on that.
    /// </summary>
    private void Relayout()
    {
        // A pane that emptied collapses into the single one left (its tabs join it).
        if (_strips[0].Items.Count == 0 && _strips[1].Items.Count > 0)
        {
            // Copied to a list because the loop moves items out of the strip it reads.
            foreach (var tab in _strips[1].Items.OfType<TabItem>().ToList())
            {
                _strips[1].Items.Remove(tab);
                _strips[0].Items.Add(tab);
                if (tab.Tag is UIElement content)
                    content.SetValue(Grid.ColumnProperty, PaneColumn[0]);
            }
            // If no selection is left after the merge, the last moved tab is selected.
            if (_strips[0].SelectedItem is null)
                _strips[0].SelectedItem = _strips[0].Items.OfType<TabItem>().LastOrDefault();
        }

        var split = _strips[1].Items.Count > 0;
        // Star widths from the clamped fraction. For example, 0.9 gives 0.85* and 0.15*. When not
        // split, Home takes 1* and the gap and right column take 0.
        _left.Width = new GridLength(split ? Math.Clamp(LeftFraction, 0.15, 0.85) : 1, GridUnitType.Star);
        _gap.Width = new GridLength(split ? 6 : 0);
        _right.Width = split ? new GridLength(1 - Math.Clamp(LeftFraction, 0.15, 0.85), GridUnitType.Star)
                             : new GridLength(0);
        _splitter.Visibility = split ? Visibility.Visible : Visibility.Collapsed;
        _strips[1].Visibility = split ? Visibility.Visible : Visibility.Collapsed;
        // The tab strips only show while there's a session tab — with none left, the pages underneath
        // (Start, login) can use the whole session area.
        _strips[0].Visibility = Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Without a split the active pane returns to Home, so Add never places tabs in a hidden
        // strip.
        if (!split) _active = 0;

        // The selected tab of each pane is visible; the rest aren't.
        ShowSelected();

        // Raised on every relayout so wrappers can resize their terminals.
        Changed?.Invoke();
    }
}
