using System.Windows;
using System.Windows.Controls;
using WelneLix.Core.Protocols;

namespace WelneLix.App.Views;

/// <summary>The permissions dialog: 3x3 checkbox grid plus editable octal, with the recursive options.</summary>
public static class PermissionsDialog
{
    public sealed record Result(int Mode, bool Recursive, bool ApplyToFiles, bool ApplyToDirs);

    /// <summary>
    /// Returns null on Cancel or window close. OK only closes once the octal text parses.
    /// </summary>
    public static Result? Ask(string target, int? current, bool anyDirectory)
    {
        var w = DialogKit.Make("Change permissions", 380);
        Result? result = null;

        var p = new StackPanel() { Margin = new Thickness(16) };
        p.Children.Add(DialogKit.Text(target, true, size: 12));

        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        for (int i = 0; i < 4; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 0 ? new GridLength(70) : GridLength.Auto });
        for (int i = 0; i < 4; i++)
            grid.RowDefinitions.Add(new RowDefinition());

        string[] rows = { "Owner", "Group", "Others" };
        string[] cols = { "Read", "Write", "Execute" };
        var boxes = new CheckBox[9];
        // Set while code writes boxes or text, so the Click and TextChanged handlers don't feed
        // each other's changes back.
        bool updating = false;
        var octal = new TextBox { Width = 60, HorizontalAlignment = HorizontalAlignment.Left };

        for (int c = 0; c < 3; c++)
        {
            var h = DialogKit.Text(cols[c], size: 12);
            h.Margin = new Thickness(6, 0, 6, 2);
            Grid.SetColumn(h, c + 1);
            grid.Children.Add(h);
        }
        for (int r = 0; r < 3; r++)
        {
            var lab = DialogKit.Text(rows[r], size: 12);
            Grid.SetRow(lab, r + 1);
            grid.Children.Add(lab);
            for (int c = 0; c < 3; c++)
            {
                var box = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center };
                box.Click += (_, _) => { if (!updating) octal.Text = UnixMode.ToOctal(Collect()); };
                boxes[r * 3 + c] = box;
                Grid.SetRow(box, r + 1);
                Grid.SetColumn(box, c + 1);
                grid.Children.Add(box);
            }
        }
        p.Children.Add(grid);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(DialogKit.Text("Numeric value:  ", size: 12));
        row.Children.Add(octal);
        p.Children.Add(row);

        void Apply(int mode)
        {
            updating = true;
            // Box i maps to bit 1 << (8 - i): box 0 (owner read) is 0o400 = 256, and box 8 (others
            // execute) is 1. For example, 0o644 = 420 checks boxes 0, 1, 3 and 6.
            for (int i = 0; i < 9; i++) boxes[i].IsChecked = (mode & (1 << (8 - i))) != 0;
            octal.Text = UnixMode.ToOctal(mode);
            updating = false;
        }
        int Collect()
        {
            int m = 0;
            for (int i = 0; i < 9; i++) if (boxes[i].IsChecked == true) m |= 1 << (8 - i);
            return m;
        }

        octal.TextChanged += (_, _) =>
        {
            // Text that doesn't parse leaves the boxes as they were. The OK button then rejects
            // it.
            if (!updating && UnixMode.TryParseOctal(octal.Text, out int v))
            {
                updating = true;
                for (int i = 0; i < 9; i++) boxes[i].IsChecked = (v & (1 << (8 - i))) != 0;
                updating = false;
            }
        };

        var recursive = new CheckBox { Content = "Apply to everything inside the folder(s)", Visibility = anyDirectory ? Visibility.Visible : Visibility.Collapsed };
        var files = new CheckBox { Content = "files", IsChecked = true, Margin = new Thickness(24, 2, 0, 2) };
        var dirs = new CheckBox { Content = "folders", IsChecked = true, Margin = new Thickness(24, 2, 0, 2) };
        // The files and folders options are clickable only while the recursive option is checked.
        // Their values are still returned when it isn't.
        files.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding("IsChecked") { Source = recursive });
        dirs.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding("IsChecked") { Source = recursive });
        if (anyDirectory)
        {
            p.Children.Add(recursive);
            p.Children.Add(files);
            p.Children.Add(dirs);
        }

        // With no known mode, the dialog starts at 0o644 (420). This must run after all handlers
        // exist, and Apply's updating flag keeps TextChanged from syncing back.
        Apply(current ?? Convert.ToInt32("644", 8));

        p.Children.Add(DialogKit.Buttons(
            DialogKit.Btn("OK", () =>
            {
                // The mode comes from the text rather than the boxes, so any value the text parses
                // to is what gets returned.
                if (!UnixMode.TryParseOctal(octal.Text, out int mode))
                {
                    MessageBox.Show(w, "Enter an octal value like 644 or 0755.");
                    return;
                }
                result = new Result(mode, recursive.IsChecked == true,
                    files.IsChecked == true, dirs.IsChecked == true);
                w.DialogResult = true;
            }, isDefault: true),
            DialogKit.Btn("Cancel", () => w.DialogResult = false, isCancel: true)));
        w.Content = p;

        return w.ShowDialog() == true ? result : null;
    }
}
