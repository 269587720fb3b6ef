/*
 * Compares the connection tab's current local folder with its current remote folder, shows the
 * entries that differ, and queues the planned transfers and deletions. CompareAsync reads the
 * option controls through Options and runs FolderComparer.CompareAsync inside the tab's session.
 * It keeps the full result in _diff and lists only the non-identical entries in the grid. Run
 * rebuilds the plan from _diff using the options as they are at that moment, so a comparison has
 * to succeed first. The queue button is enabled only when that comparison produced a non-empty
 * plan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelneLix.App.ViewModels;
using WelneLix.App.Views;
using WelneLix.Core.Protocols;
using WelneLix.Core.Sync;
using WelneLix.Core.Transfers;

namespace WelneLix.App.Views
{
	public sealed class SyncWindow : Window
	{
		/// <summary>
		/// One diff entry shaped for the grid's text columns; CompareAsync creates every row with
		/// Selected set to true.
		/// </summary>
		public sealed record SyncRow(bool Selected, SyncEntry Entry)
		{
			/// <summary>
			/// Directories get a trailing slash, so a folder named docs is shown as "docs/".
			/// </summary>
			public string Path => Entry.RelativePath + (Entry.IsDirectory ? "/" : "");
			public string Kind => Entry.Kind.ToString();
			/// <summary>
			/// Shows the size and local-time timestamp when a local size exists; otherwise a
			/// remote-only entry shows "-" and any other entry is labelled a folder.
			/// </summary>
			public string LocalInfo => Entry.LocalSize is { } size
				? $"{Converters.Format.Bytes(size)}  {Entry.LocalModifiedUtc?.ToLocalTime():yyyy-MM-dd HH:mm:ss}"
				: Entry.Kind == DiffKind.RemoteOnly ? "-" : "folder";
			/// <summary>
			/// Mirrors LocalInfo: a local-only entry shows "-", and an entry with no remote size
			/// that is not local-only is labelled a folder.
			/// </summary>
			public string RemoteInfo => Entry.RemoteSize is { } size
				? $"{Converters.Format.Bytes(size)}  {Entry.RemoteModifiedUtc?.ToLocalTime():yyyy-MM-dd HH:mm:ss}"
				: Entry.Kind == DiffKind.LocalOnly ? "-" : "folder";
		}

		private readonly ConnectionTabViewModel _tab;
		private readonly ObservableCollection<SyncRow> _rows = new();
		private readonly ComboBox _direction;
		private readonly CheckBox _delete, _sizeOnly, _recursive;
		private readonly TextBox _exclude;
		private readonly TextBlock _status;
		private readonly Button _run;

		/// <summary>
		/// Full comparison result, including Same entries, which Run plans from until the next
		/// comparison replaces it.
		/// </summary>
		private List<SyncEntry> _diff = new();
		/// <summary>
		/// Source of the scan in progress; the Stop button and each new comparison cancel it.
		/// </summary>
		private CancellationTokenSource? _cts;

		public SyncWindow(ConnectionTabViewModel tab)
		{
			_tab = tab;
			Title = "Compare / synchronize";
			Width = 980; Height = 620;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			ShowInTaskbar = false;
			Background = System.Windows.Media.Brushes.White;

			// Item order matters because Options maps index 1 to Download, 2 to Both, and anything
			// else to Upload.
			_direction = new ComboBox { Width = 260, ItemsSource = new[] { "Upload: make remote like local", "Download: make local like remote", "Both ways: newer file wins" }, SelectedIndex = 0 };
			_delete = new CheckBox { Content = "Delete files that only exist on the target (mirror)" };
			_sizeOnly = new CheckBox { Content = "Compare by size only" };
			_recursive = new CheckBox { Content = "Include subfolders", IsChecked = true };
			// Options splits this on ';' with trimming, so "a; ;b" yields the two patterns "a" and
			// "b".
			_exclude = new TextBox { Width = 300, Text = ".git;Thumbs.db;desktop.ini", ToolTip = "Names or wildcards separated by ;" };
			_status = new TextBlock { Margin = new Thickness(4) };

			var stack = new StackPanel { Margin = new Thickness(10) };
			stack.Children.Add(DialogKit.Text($"Local:   {tab.Local.CurrentPath}\nRemote:  {tab.Site.Name}:{tab.Remote.CurrentPath}", true, null, 12));
			var bar = new WrapPanel();
			bar.Children.Add(_direction);
			bar.Children.Add(_recursive);
			bar.Children.Add(_sizeOnly);
			bar.Children.Add(_delete);
			stack.Children.Add(bar);
			var bar2 = new StackPanel { Orientation = Orientation.Horizontal };
			bar2.Children.Add(new Label { Content = "Exclude:" });
			bar2.Children.Add(_exclude);
			bar2.Children.Add(DialogKit.Btn("Compare", () => CompareAsync(), true, false));
			bar2.Children.Add(DialogKit.Btn("Stop", () => _cts?.Cancel(), false, false));
			stack.Children.Add(bar2);
			DockPanel.SetDock(stack, Dock.Top);

			var grid = new DataGrid
			{
				ItemsSource = _rows,
				IsReadOnly = true,
				AutoGenerateColumns = false,
				Margin = new Thickness(10, 0, 10, 0)
			};
			grid.Columns.Add(new DataGridTextColumn { Header = "Path", Binding = new System.Windows.Data.Binding("Path"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
			grid.Columns.Add(new DataGridTextColumn { Header = "Difference", Binding = new System.Windows.Data.Binding("Kind"), Width = 110 });
			grid.Columns.Add(new DataGridTextColumn { Header = "Local", Binding = new System.Windows.Data.Binding("LocalInfo"), Width = 210 });
			grid.Columns.Add(new DataGridTextColumn { Header = "Remote", Binding = new System.Windows.Data.Binding("RemoteInfo"), Width = 210 });

			// Stays disabled until a comparison plans at least one operation.
			_run = DialogKit.Btn("Queue transfers", Run, false, false); _run.IsEnabled = false;

			var bottom = new DockPanel { Margin = new Thickness(10) };
			var close = DialogKit.Btn("Close", () => Close(), false, true);
			var bottomBar = DialogKit.Buttons(_run, close);
			DockPanel.SetDock(bottomBar, Dock.Right);
			bottom.Children.Add(bottomBar);
			bottom.Children.Add(_status);
			DockPanel.SetDock(bottom, Dock.Bottom);

			var dock = new DockPanel();
			dock.Children.Add(stack);
			dock.Children.Add(bottom);
			// Added last so it fills whatever space the docked top and bottom panels leave.
			dock.Children.Add(grid);
			Content = dock;
		}

		/// <summary>
		/// Deletion is forced off for two-way sync even when the mirror box is checked, and the
		/// time tolerance comes from settings in whole seconds.
		/// </summary>
		private SyncOptions Options() => new()
		{
			Direction = _direction.SelectedIndex switch { 1 => SyncDirection.Download, 2 => SyncDirection.Both, _ => SyncDirection.Upload },
			DeleteExtraneous = _delete.IsChecked == true && _direction.SelectedIndex != 2,
			CompareSizeOnly = _sizeOnly.IsChecked == true,
			Recursive = _recursive.IsChecked == true,
			TimeTolerance = TimeSpan.FromSeconds(AppServices.Settings.SyncTimeToleranceSeconds),
			Exclude = _exclude.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
		};

		private async Task CompareAsync()
		{
			// Each comparison gets its own source, so Stop cancels only the scan in progress, and a
			// new comparison stops the one still scanning.
			_cts?.Cancel();
			// Kept in a local so the linked token below belongs to this comparison even after _cts
			// is replaced by a newer one.
			var cts = _cts = new();
			_rows.Clear();
			_run.IsEnabled = false;
			_status.Text = "Comparing...";
			var opt = Options();
			// Progress created on the UI thread posts its reports back to that thread, so updating
			// _status here is allowed.
			var progress = new Progress<string>(p => _status.Text = $"Scanning {p}");

			try
			{
				var local = _tab.Local.CurrentPath;
				var remote = _tab.Remote.CurrentPath;
				// The linked token lets both the session's own token and this comparison's source
				// cancel the scan.
				_diff = await _tab.UseSessionAsync((s, ct) => FolderComparer.CompareAsync(local, s, remote, opt, progress,
					CancellationTokenSource.CreateLinkedTokenSource(ct, cts.Token).Token));
				foreach (var d in _diff.Where(d => d.Kind != DiffKind.Same))
					_rows.Add(new SyncRow(true, d));
				// For example, 120 compared entries with 7 differences might plan 5 operations,
				// since the plan depends on direction and options.
				var plan = FolderComparer.Plan(_diff, local, remote, opt, _tab.Target);
				_status.Text = $"{_diff.Count} items compared, {_rows.Count} differ, {plan.Count} transfer(s) / delete(s) planned.";
				_run.IsEnabled = plan.Count > 0;
			}
			catch (OperationCanceledException) { _status.Text = "Stopped."; }
			catch (Exception ex) { _status.Text = $"Error: {ex.Message}"; }
		}

		private void Run()
		{
			var opt = Options();
			// Recomputed with the current options and paths, so changes made after Compare affect
			// what gets queued.
			var plan = FolderComparer.Plan(_diff, _tab.Local.CurrentPath, _tab.Remote.CurrentPath, opt, _tab.Target);
			var deletes = plan.Count(i => i.IsDelete);
			// The warning names the server for Upload and the local disk otherwise; Both never
			// reaches here with deletes because Options disables them.
			if (deletes > 0 && MessageBox.Show(this,
				$"This will DELETE {deletes} item(s) on the {(opt.Direction == SyncDirection.Upload ? "server" : "local disk")}. Continue?",
				Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
				return;

			AppServices.Queue.EnqueueRange(plan);
			Close();
		}
	}
}
