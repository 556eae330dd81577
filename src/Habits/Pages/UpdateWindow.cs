/*
 * Shows an update dialog with a required notice when flagged, then the notes for each new version;
 * choosing the update button opens the latest release URL.
 */
using Avalonia.Controls;
using ZaldaDex.Core;

namespace ZaldaDex.Habits.Pages;

public static class UpdateWindow
{
    public static async Task ShowAsync(Window owner, UpdateInfo info)
    {
        var body = Ui.Stack(8);
        if (info.Required) body.Children.Add(Ui.Strong(L10n.L("update_required")));
        foreach (var entry in info.NewEntries)
        {
            body.Children.Add(Ui.Strong(L10n.L("update_version", entry.Version)));
            foreach (var note in entry.Notes) body.Children.Add(Ui.Body("• " + note));
        }
        body.Children.Add(Ui.Body(L10n.L("update_how"), true));
        if (await Dialogs.ShowAsync(owner, L10n.L("update_title"), body, L10n.L("update_now"), L10n.L("close"), 560, 480))
            Ui.Open(info.Latest.Url);
    }
}
