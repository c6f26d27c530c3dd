using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RenveNex.App.Services;

namespace RenveNex.App.Connections.Ftp;

/// <summary>
/// The panel's output area for the FTP engine. A timer copies the lines the
/// session log gained since the last tick, in batches.
/// </summary>
public partial class FtpLogView : UserControl
{
	private readonly DispatcherTimer _timer;
	private readonly ObservableCollection<LogLine> _shown = new();
	private FtpSessionLog? _log;
	private ScrollViewer? _scroller;
	private long _lastShown;
	private volatile bool _dirty;

	public FtpLogView()
	{
		InitializeComponent();
		Lines.ItemsSource = _shown;
		Lines.ContextMenu = BuildMenu();

		_timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) };
		_timer.Tick += (_, _) => CatchUp();
	}

	public void Attach(FtpSessionLog log)
	{
		_log = log;
		// FluentFTP's own events may fire on its worker thread; the flag is
		// enough because the timer copies whatever the log then holds.
		log.Changed += () => _dirty = true;
		// Set at once so the first tick shows lines the log already held before attaching.
		_dirty = true;
		_timer.Start();
	}

	public void Stop() => _timer.Stop();

	private void CatchUp()
	{
		if (!_dirty || _log == null)
			return;

		// The flag is cleared before reading, so a change that arrives during the copy sets it
		// again for the next tick.
		_dirty = false;
		// Only lines after the last sequence already shown are requested.
		IReadOnlyList<LogLine> added = _log.Since(_lastShown);
		if (added.Count == 0)
			return;

		// Keep following only if the reader had not scrolled away.
		_scroller ??= FindScroller(Lines);
		// Within one pixel of the bottom counts as at the end. With no scroller found, the view
		// keeps following.
		bool followEnd = _scroller == null || _scroller.VerticalOffset >= _scroller.ScrollableHeight - 1;

		foreach (LogLine line in added)
			_shown.Add(line);
		_lastShown = added[^1].Sequence;

		// At most 10,000 lines are kept; the oldest are dropped first.
		while (_shown.Count > 10000)
			_shown.RemoveAt(0);

		EmptyText.Visibility = Visibility.Collapsed;

		if (!followEnd)
			return;

		// A VirtualizingStackPanel's extent is an estimate that grows as its
		// containers are measured, so scroll first and touch the container
		// only when there is no scroller to ask.
		if (_scroller != null)
			_scroller.ScrollToEnd();
		else
			Lines.ScrollIntoView(_shown[^1]);
	}

	private static ScrollViewer? FindScroller(DependencyObject root)
	{
		for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
		{
			DependencyObject child = VisualTreeHelper.GetChild(root, i);
			if (child is ScrollViewer viewer)
				return viewer;

			if (FindScroller(child) is { } nested)
				return nested;
		}
		return null;
	}

	private ContextMenu BuildMenu()
	{
		var menu = new ContextMenu();
		menu.Items.Add(Item("Copiar selecção", CopySelection, "Ctrl+C"));
		menu.Items.Add(Item("Copiar tudo", CopyAll));
		menu.Items.Add(new Separator());
		menu.Items.Add(Item("Limpar registo", Clear));
		return menu;
	}

	private static MenuItem Item(string header, Action action, string gesture = "")
	{
		var item = new MenuItem { Header = header, InputGestureText = gesture };
		item.Click += (_, _) => action();
		return item;
	}

	private void CopySelection()
	{
		// Selected items come in selection order, so they are sorted back into log order.
		var selected = Lines.SelectedItems.OfType<LogLine>().OrderBy(line => line.Sequence).ToArray();
		if (selected.Length > 0)
			ClipboardHelper.CopyTransient(FtpSessionLog.Format(selected));
	}

	private void CopyAll()
	{
		if (_log != null)
			ClipboardHelper.CopyTransient(FtpSessionLog.Format(_log.Lines));
	}

	private void Clear()
	{
		_log?.Clear();
		_shown.Clear();
		EmptyText.Visibility = Visibility.Visible;
	}

	private void CopyAll_Click(object sender, RoutedEventArgs e) => CopyAll();
	private void Clear_Click(object sender, RoutedEventArgs e) => Clear();

	private void Lines_KeyDown(object sender, KeyEventArgs e)
	{
		// Any modifier set that includes Control counts, so Ctrl+Shift+C also copies.
		if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
		{
			CopySelection();
			e.Handled = true;
		}
	}
}
