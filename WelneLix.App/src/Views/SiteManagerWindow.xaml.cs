/*
 * Lists saved site profiles grouped by folder with a text filter, and edits one profile at a time
 * in a form whose auth choices and extra settings follow the selected protocol provider. Picking a
 * list entry loads a clone into _current through Show, so edits stay off the listed object until
 * Collect writes the form back and the site store saves it. Save, Connect and Duplicate all run
 * Collect first and stop if it rejects the form. Reload then rebuilds the list and can reselect by
 * Id. Connect returns a clone of the saved profile through ConnectTo and closes with a true dialog
 * result.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using Microsoft.Win32;
using WelneLix.Core.Logging;
using WelneLix.Core.Protocols;
using WelneLix.Core.Sites;

namespace WelneLix.App.Views;

/// <summary>WinSCP-style Site Manager: a folder tree, profile editor, DPAPI passwords.</summary>
public partial class SiteManagerWindow : Window
{
    /// <summary>
    /// Pairs each AuthMethod with its combo-box label. The auth box holds only these strings, so
    /// SelectedAuth maps back by matching label text, and the order here is the display order.
    /// </summary>
    private static readonly (AuthMethod, string)[] AuthLabels =
    {
        (AuthMethod.Password, "Normal (user + saved password)"),
        (AuthMethod.AskPassword, "Ask for password"),
        (AuthMethod.KeyFile, "Key file (.ppk / OpenSSH)"),
        (AuthMethod.KeyFileAndPassword, "Key file + password"),
        (AuthMethod.Agent, "SSH agent (Pageant / OpenSSH agent)"),
        (AuthMethod.Anonymous, "Anonymous"),
    };

    /// <summary>Set when the user chose Connect: the (saved) profile to connect with.</summary>
    public SiteProfile? ConnectTo { get; private set; }

    /// <summary>
    /// Sorted snapshot of the store's sites, rebuilt by Reload, backing the grouped list view.
    /// </summary>
    private List<SiteProfile> _sites = new();
    /// <summary>
    /// Profile being edited: a clone when it comes from the list, or a new unsaved profile from
    /// New_Click.
    /// </summary>
    private SiteProfile? _current;
    /// <summary>
    /// True while Show fills the controls, so ProtocolBox_SelectionChanged does not rebuild the
    /// auth UI from a half-loaded form.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Inputs for the provider's extra settings, keyed by setting key; RefreshProtocolUi rebuilds
    /// them and Collect reads them into Extra.
    /// </summary>
    private readonly Dictionary<string, Control> _extraInputs = new();

    public SiteManagerWindow()
    {
        InitializeComponent();
        ProtocolBox.ItemsSource = AppServices.Registry.Providers;
        FtpModeBox.ItemsSource = Enum.GetValues<FtpDataMode>();
        EncodingBox.ItemsSource = new[] { "utf-8", "windows-1252", "iso-8859-1", "shift_jis", "gb2312" };
        Reload();
        // With an empty store the form starts on a new profile so _current is set; otherwise
        // selecting index 0 fires SelectionChanged, which loads that site.
        if (_sites.Count == 0) New_Click(this, new RoutedEventArgs());
        else SiteList.SelectedIndex = 0;
    }

    /// <summary>
    /// Orders sites by folder, then by name ignoring case, and binds them through a view grouped by
    /// folder. Passing an Id reselects that profile, which fires SelectionChanged and reloads the
    /// form from a fresh clone.
    /// </summary>
    private void Reload(Guid? select = null)
    {
        _sites = AppServices.Sites.Sites.OrderBy(s => s.Folder)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var view = new ListCollectionView(_sites);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(SiteProfile.Folder),
            new FolderNameConverter()));
        // Search.Text is read each time the filter runs, so Search_TextChanged only needs Refresh.
        // Empty text shows every site; otherwise a case-insensitive substring of name, host or
        // user matches, e.g. "prod" matches host "prod.example.org".
        view.Filter = o => o is SiteProfile s && (Search.Text.Length == 0
            || s.Name.Contains(Search.Text, StringComparison.OrdinalIgnoreCase)
            || s.Host.Contains(Search.Text, StringComparison.OrdinalIgnoreCase)
            || s.User.Contains(Search.Text, StringComparison.OrdinalIgnoreCase));
        SiteList.ItemsSource = view;
        // Folder suggestions for the editor:
        FolderBox.ItemsSource = _sites.Select(s => s.Folder).Where(f => f.Length > 0).Distinct().OrderBy(f => f).ToList();
        // If no site has that Id, FirstOrDefault gives null and the selection is just cleared.
        if (select != null) SiteList.SelectedItem = _sites.FirstOrDefault(s => s.Id == select);
    }

    /// <summary>
    /// Group header text: an empty folder shows as "My sites". One-way only.
    /// </summary>
    private sealed class FolderNameConverter : IValueConverter
    {
        public object Convert(object value, Type t, object? p, System.Globalization.CultureInfo c) =>
            value is string s && s.Length > 0 ? s : "My sites";
        public object ConvertBack(object value, Type t, object? p, System.Globalization.CultureInfo c) =>
            throw new NotSupportedException();
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e) =>
        (SiteList.ItemsSource as ICollectionView)?.Refresh();

    private void SiteList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A clone keeps form edits out of the listed object until they are saved.
        if (SiteList.SelectedItem is SiteProfile s) Show(s.Clone());
    }

    private void SiteList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-click behaves like Connect, including validation and saving.
        if (SiteList.SelectedItem is SiteProfile) Connect_Click(sender, e);
    }

    /// <summary>
    /// Password and passphrase boxes are always emptied here; stored secrets are never put back
    /// into the form, only reported through the hint in UpdateAuthUi. An unknown protocol falls
    /// back to the first provider.
    /// </summary>
    private void Show(SiteProfile s)
    {
        _loading = true;
        _current = s;
        NameBox.Text = s.Name;
        FolderBox.Text = s.Folder;
        var provider = AppServices.Registry.Find(s.Protocol) ?? AppServices.Registry.Providers[0];
        ProtocolBox.SelectedItem = provider;
        HostBox.Text = s.Host;
        // Port 0 means the provider default and shows as an empty box; the tooltip names the
        // default.
        PortBox.Text = s.Port > 0 ? s.Port.ToString() : "";
        UserBox.Text = s.User;
        PasswordBox.Password = "";
        ClearPassword.IsChecked = false;
        KeyBox.Text = s.KeyFile ?? "";
        PassphraseBox.Password = "";
        FtpModeBox.SelectedItem = s.FtpDataMode;
        RemoteDirBox.Text = s.RemoteDirectory ?? "";
        LocalDirBox.Text = s.LocalDirectory ?? "";
        TimeoutBox.Text = s.TimeoutSeconds.ToString();
        KeepAliveBox.Text = s.KeepAliveSeconds.ToString();
        MaxConnBox.Text = s.MaxConnections.ToString();
        EncodingBox.Text = s.Encoding;
        NotesBox.Text = s.Notes;
        RefreshProtocolUi(provider, s.Auth);
        _loading = false;
    }

    /// <summary>
    /// If the given auth is not supported by the provider, the label of its first supported method
    /// is selected; e.g. Anonymous on a provider offering only Password and KeyFile selects "Normal
    /// (user + saved password)".
    /// </summary>
    private void RefreshProtocolUi(IProtocolProvider provider, AuthMethod auth)
    {
        AuthBox.ItemsSource = AuthLabels.Where(a => provider.SupportedAuth.Contains(a.Item1)).Select(a => a.Item2).ToList();
        var label = AuthLabels.FirstOrDefault(a => a.Item1 == auth).Item2;
        AuthBox.SelectedItem = provider.SupportedAuth.Contains(auth) ? label
            : AuthLabels.First(a => a.Item1 == provider.SupportedAuth[0]).Item2;
        // Any provider id starting with "ftp" counts as FTP and shows the data mode box.
        var isFtp = provider.Id.StartsWith("ftp");
        FtpModeLabel.Visibility = FtpModeBox.Visibility = isFtp ? Visibility.Visible : Visibility.Collapsed;
        PortBox.ToolTip = $"Default {provider.DefaultPort}";

        // Clearing panel and dictionary together keeps _extraInputs matching the rows shown.
        ExtraPanel.Children.Clear();
        _extraInputs.Clear();
        foreach (var setting in provider.Settings)
        {
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            var lab = new Label { Content = setting.Label, Width = 170 };
            DockPanel.SetDock(lab, Dock.Left);
            row.Children.Add(lab);
            // Uses the profile's stored Extra value, else the setting default.
            var current = _current?.Extra.GetValueOrDefault(setting.Key) ?? setting.DefaultValue;
            // Settings with choices become a combo box; a stored value not among the choices falls
            // back to the first choice.
            Control input = setting.Choices is { Count: > 0 }
                ? new ComboBox { ItemsSource = setting.Choices, SelectedItem =
                    setting.Choices.Contains(current) ? current : setting.Choices[0] }
                : new TextBox { Text = current };
            input.ToolTip = setting.Help;
            row.Children.Add(input);
            ExtraPanel.Children.Add(row);
            _extraInputs[setting.Key] = input;
        }
        ExtraLabel.Visibility = provider.Settings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateAuthUi();
    }

    /// <summary>
    /// With no selection, FirstOrDefault returns a default tuple, so the result is AuthMethod's
    /// zero value.
    /// </summary>
    private AuthMethod SelectedAuth =>
        AuthLabels.FirstOrDefault(a => a.Item2 == AuthBox.SelectedItem as string).Item1;

    /// <summary>
    /// Password row shows for Password and KeyFileAndPassword, key and passphrase rows for KeyFile
    /// and KeyFileAndPassword, and the user box is disabled for Anonymous.
    /// </summary>
    private void UpdateAuthUi()
    {
        var auth = SelectedAuth;
        var pass = auth is AuthMethod.Password or AuthMethod.KeyFileAndPassword;
        var key = auth is AuthMethod.KeyFile or AuthMethod.KeyFileAndPassword;
        PasswordLabel.Visibility = PasswordRow.Visibility = pass ? Visibility.Visible : Visibility.Collapsed;
        KeyLabel.Visibility = KeyRow.Visibility = PassphraseLabel.Visibility = PassphraseBox.Visibility =
            key ? Visibility.Visible : Visibility.Collapsed;
        UserBox.IsEnabled = auth != AuthMethod.Anonymous;
        var hasPassword = _current?.ProtectedPassword != null;
        PasswordHint.Text = pass
            ? hasPassword ? "A password is stored (encrypted with Windows DPAPI for your account). Leave empty to keep it."
                          : "The password is encrypted with Windows DPAPI; only your Windows account can read it."
            : auth == AuthMethod.Agent ? "Keys are taken from Pageant or the Windows OpenSSH agent (ssh-agent service)."
            : "";
    }

    private void ProtocolBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped during Show, which calls RefreshProtocolUi itself with the profile's saved auth.
        if (_loading || ProtocolBox.SelectedItem is not IProtocolProvider provider) return;
        // Carries the current auth choice over to the new provider when it supports it.
        RefreshProtocolUi(provider, SelectedAuth);
    }

    private void AuthBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateAuthUi();

    /// <summary>Pull the form into the current profile. Returns false when invalid.</summary>
    private bool Collect()
    {
        // Writes the form into _current in place. It fails only with no current profile or an
        // empty host on a protocol other than "file"; numeric fields are clamped or defaulted
        // rather than rejected.
        if (_current == null) return false;
        if (string.IsNullOrWhiteSpace(HostBox.Text) && (ProtocolBox.SelectedItem as IProtocolProvider)?.Id != "file")
        { MessageBox.Show(this, "Enter a host name.", "Site Manager"); return false; }
        var s = _current;
        // An empty name takes the trimmed host text as typed, before any URL parsing below.
        s.Name = string.IsNullOrWhiteSpace(NameBox.Text) ? HostBox.Text.Trim() : NameBox.Text.Trim();
        // Surrounding slashes are dropped: "/Work/Prod/" becomes "Work/Prod".
        s.Folder = FolderBox.Text.Trim().Trim('/');
        s.Protocol = (ProtocolBox.SelectedItem as IProtocolProvider)?.Id ?? "sftp";
        // The host box accepts protocol://user@host:port URLs; the URI wins where it differs.
        var host = HostBox.Text.Trim();
        // A parsed URL sets host and protocol; its port overwrites the port box, but its user only
        // fills an empty user box.
        if (host.Contains("://") && SiteUri.TryParse(host, AppServices.Registry, out var uri, out _, out _))
        {
            host = uri.Host;
            s.Protocol = uri.Protocol;
            if (uri.Port > 0) PortBox.Text = uri.Port.ToString();
            if (uri.User.Length > 0 && UserBox.Text.Length == 0) UserBox.Text = uri.User;
        }
        else if (host.Count(c => c == ':') == 1 && int.TryParse(host[(host.IndexOf(':') + 1)..], out var portFromHost))
        {
            // Pasted "ftp.example.com:2121": keep the port, don't break IPv6 literals (two colons).
            PortBox.Text = portFromHost.ToString();
            // Non-numeric text after the colon, as in "host:abc", fails the parse and the whole
            // text stays the host.
            host = host[..host.IndexOf(':')];
        }
        s.Host = host;
        // Non-numeric or out-of-range ports such as 70000 are stored as 0, the provider default.
        s.Port = int.TryParse(PortBox.Text, out var port) && port > 0 && port < 65536 ? port : 0;
        s.Auth = SelectedAuth;
        s.User = UserBox.Text.Trim();
        // Order matters: clear first, then a typed password replaces the stored one, then methods
        // that use no password drop it, even one just typed.
        if (ClearPassword.IsChecked == true) s.ProtectedPassword = null;
        if (PasswordBox.Password.Length > 0) AppServices.Sites.SetPassword(s, PasswordBox.Password);
        if (s.Auth is not (AuthMethod.Password or AuthMethod.KeyFileAndPassword)) s.ProtectedPassword = null;  // e.g. switched to key auth
        s.KeyFile = string.IsNullOrWhiteSpace(KeyBox.Text) ? null : KeyBox.Text.Trim();
        // An empty passphrase box keeps whatever passphrase is stored.
        if (PassphraseBox.Password.Length > 0) AppServices.Sites.SetKeyPassphrase(s, PassphraseBox.Password);
        if (FtpModeBox.SelectedItem is FtpDataMode m) s.FtpDataMode = m;
        s.RemoteDirectory = string.IsNullOrWhiteSpace(RemoteDirBox.Text) ? null : RemoteDirBox.Text.Trim();
        s.LocalDirectory = string.IsNullOrWhiteSpace(LocalDirBox.Text) ? null : LocalDirBox.Text.Trim();
        // Out-of-range values are clamped, not rejected: "2" gives 5, "900" gives 600, "abc" gives
        // 30.
        s.TimeoutSeconds = int.TryParse(TimeoutBox.Text, out var t) ? Math.Clamp(t, 5, 600) : 30;
        s.KeepAliveSeconds = int.TryParse(KeepAliveBox.Text, out var k) ? Math.Clamp(k, 0, 600) : 30;
        s.MaxConnections = int.TryParse(MaxConnBox.Text, out var mc) ? Math.Clamp(mc, 0, 16) : 0;
        s.Encoding = string.IsNullOrWhiteSpace(EncodingBox.Text) ? "utf-8" : EncodingBox.Text.Trim();
        s.Notes = NotesBox.Text;
        // A combo box with no selection stores an empty string.
        foreach (var (key, input) in _extraInputs)
            s.Extra[key] = input is ComboBox cb ? cb.SelectedItem as string ?? "" : ((TextBox)input).Text;
        // Only logged; saving goes on.
        if (s.Protocol == "ftp" && s.Auth == AuthMethod.Password)
            Log.Warn("sites", $"{s.Name}: plain FTP sends the password unencrypted");
        return true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!Collect()) return;
        // Reselecting by Id reloads the form from the store's saved profile.
        AppServices.Sites.Save(_current!);
        Reload(_current!.Id);
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (!Collect()) return;
        AppServices.Sites.Save(_current!);
        // A clone, so the caller's profile is separate from the window's _current.
        ConnectTo = _current!.Clone();
        DialogResult = true;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // A new site takes the selected entry's folder and is stored only on Save, Connect or
        // Duplicate.
        var folder = (SiteList.SelectedItem as SiteProfile)?.Folder ?? "";
        var s = new SiteProfile { Name = "New site", Folder = folder };
        Show(s);
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        // The form's edits go into _current and then into the copy; only the copy is saved here.
        if (!Collect()) return;
        var copy = _current!.Clone();
        // A fresh Id makes the copy a separate profile rather than the same one.
        copy.Id = Guid.NewGuid();
        copy.Name += " (copy)";
        AppServices.Sites.Save(copy);
        Reload(copy.Id);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (SiteList.SelectedItem is not SiteProfile s) return;
        if (MessageBox.Show(this, $"Delete site \"{s.Name}\"?", "Site Manager",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        AppServices.Sites.Delete(s.Id);
        Reload();
        // After deleting the last site a new profile is opened, so the form no longer shows the
        // deleted one.
        if (SiteList.Items.Count > 0) SiteList.SelectedIndex = 0; else New_Click(sender, e);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Filter = "WelneLix sites (*.json)|*.json",
            FileName = "welnelix-sites.json" };
        if (dlg.ShowDialog(this) != true) return;
        File.WriteAllText(dlg.FileName, AppServices.Sites.Export(AppServices.Sites.Sites));
        MessageBox.Show(this, "Exported. Passwords and passphrases are not included.", "Site Manager");
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "WelneLix sites (*.json)|*.json|All files|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Reading or import errors show a message and leave the list as it was.
            var n = AppServices.Sites.Import(File.ReadAllText(dlg.FileName));
            Reload();
            MessageBox.Show(this, $"Imported {n} site(s). Enter their passwords before connecting.",
                "Site Manager");
        }
        catch (Exception ex) { MessageBox.Show(this, $"Import failed: {ex.Message}", "Site Manager"); }
    }

    private void BrowseKey_Click(object sender, RoutedEventArgs e)
    {
        // Starts in the user's .ssh folder if it exists; otherwise null leaves the dialog's
        // default folder.
        var dlg = new OpenFileDialog
        {
            Filter = "Private keys (*.ppk;id_*;*.pem;*.key)|*.ppk;id_*;*.pem;*.key|All files|*.*",
            InitialDirectory = Directory.Exists(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile), ".ssh"))
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh") : null!,
        };
        if (dlg.ShowDialog(this) == true) KeyBox.Text = dlg.FileName;
    }

    private void BrowseLocal_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog();
        if (dlg.ShowDialog(this) == true) LocalDirBox.Text = dlg.FolderName;
    }
}
