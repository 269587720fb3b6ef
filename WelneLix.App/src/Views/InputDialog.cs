using System.Windows;
using System.Windows.Controls;

namespace WelneLix.App.Views;

/// <summary>One-line questions: a secret (password box) or a name. Null on Cancel or close.</summary>
public static class InputDialog
{
    public static string? AskSecret(string title, string prompt)
    {
        var box = new PasswordBox();
        return Ask(title, prompt, box, () => box.Password);
    }

    public static string? Ask(string title, string prompt, string initial = "")
    {
        var box = new TextBox { Text = initial };
        box.SelectAll();
        return Ask(title, prompt, box, () => box.Text);
    }

    private static string? Ask(string title, string prompt, Control box, Func<string> value)
    {
        var w = DialogKit.Make(title, 420);
        string? result = null;

        var p = new StackPanel { Margin = new Thickness(16) };
        p.Children.Add(DialogKit.Text(prompt));
        p.Children.Add(box);
        p.Children.Add(DialogKit.Buttons(
            DialogKit.Btn("OK", () => { result = value(); w.DialogResult = true; }, isDefault: true),
            DialogKit.Btn("Cancel", () => w.DialogResult = false, isCancel: true)));
        w.Content = p;
        w.Loaded += (_, _) => box.Focus();

        w.ShowDialog();
        return result;
    }
}
