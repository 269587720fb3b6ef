using System.Windows;
using System.Windows.Controls;
using WelneLix.App.Converters;
using WelneLix.Core.Transfers;

namespace WelneLix.App.Views;

/// <summary>The overwrite dialog with its five answers and "apply to rest."</summary>
public static class OverwriteDialog
{
    public static OverwriteAnswer Ask(TransferItem item, ExistingFileInfo existing)
    {
        var w = DialogKit.Make("Target file exists", 520);
        // Closing the window without pressing a button returns this default: skip this file and
        // ask again on the next conflict.
        OverwriteAnswer answer = new(OverwriteAction.Skip, false, null);

        var p = new StackPanel() { Margin = new Thickness(16) };
        p.Children.Add(DialogKit.Text("The target file already exists", true));
        p.Children.Add(DialogKit.Mono(
            $"Source:  {item.Source}\n" +
            $"         {Format.Bytes(item.Size)}, {item.SourceModifiedUtc?.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n" +
            $"Target:  {item.Destination}\n" +
            $"         {Format.Bytes(existing.Size)}, {existing.ModifiedUtc?.ToLocalTime():yyyy-MM-dd HH:mm:ss}"));

        var all = new CheckBox { Content = "Do this for all remaining conflicts in the queue" };
        p.Children.Add(all);

        void Pick(OverwriteAction a)
        {
            // The checkbox is read when a button is pressed, so toggling it before choosing is
            // what counts. Skip is also the Esc answer.
            answer = new OverwriteAnswer(a, all.IsChecked == true, null);
            w.DialogResult = true;
        }
        p.Children.Add(DialogKit.Buttons(
            DialogKit.Btn("Overwrite", () => Pick(OverwriteAction.Overwrite), isDefault: true),
            DialogKit.Btn("If newer", () => Pick(OverwriteAction.OverwriteIfNewer)),
            DialogKit.Btn("Resume", () => Pick(OverwriteAction.Resume)),
            DialogKit.Btn("Rename", () => Pick(OverwriteAction.Rename)),
            DialogKit.Btn("Skip", () => Pick(OverwriteAction.Skip), isCancel: true)));
        w.Content = p;

        w.ShowDialog();
        return answer;
    }
}
