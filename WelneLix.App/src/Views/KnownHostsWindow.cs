using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WelneLix.Core.Security;

namespace WelneLix.App.Views;

/// <summary>The trusted host keys and certificates; the selected ones can be removed.</summary>
public sealed class KnownHostsWindow : Window
{
    private readonly DataGrid _grid;

    public KnownHostsWindow()
    {
        Title = "Known hosts";
        Width = 900;
        Height = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        _grid = new DataGrid
        {
            IsReadOnly = true,
            AutoGenerateColumns = false,
            SelectionMode = DataGridSelectionMode.Extended,
            Margin = new Thickness(10, 10, 10, 0),
        };
        var hostPort = new MultiBinding { StringFormat = "{0}:{1}" };
        hostPort.Bindings.Add(new Binding(nameof(KnownHostEntry.Host)));
        hostPort.Bindings.Add(new Binding(nameof(KnownHostEntry.Port)));
        _grid.Columns.Add(new DataGridTextColumn { Header = "Kind", Binding = new Binding(nameof(KnownHostEntry.Kind)), Width = 50 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Host", Binding = hostPort, Width = 180 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Key type", Binding = new Binding(nameof(KnownHostEntry.KeyType)), Width = 110 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Fingerprint", Binding = new Binding(nameof(KnownHostEntry.Fingerprint)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Added", Binding = new Binding(nameof(KnownHostEntry.AddedUtc)) { StringFormat = "yyyy-MM-dd HH:mm" }, Width = 120 });

        var buttons = DialogKit.Buttons(DialogKit.Btn("Remove", Remove), DialogKit.Btn("Close", Close, isCancel: true));
        buttons.Margin = new Thickness(10);
        DockPanel.SetDock(buttons, Dock.Bottom);
        var dock = new DockPanel();
        dock.Children.Add(buttons);
        dock.Children.Add(_grid);
        Content = dock;
        Reload();
    }

    private void Reload() => _grid.ItemsSource = AppServices.KnownHosts.Entries;

    private void Remove()
    {
        foreach (var entry in _grid.SelectedItems.OfType<KnownHostEntry>().ToList())
            AppServices.KnownHosts.Remove(entry);
        Reload();
    }
}
