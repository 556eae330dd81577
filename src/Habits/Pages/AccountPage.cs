/*
 * Builds the account screen: a profile card showing the signed-in user with a confirmed sign-out,
 * or a guest sign-in panel, then a theme chooser and the app version. The sign-in panel comes from
 * a static factory that other pages also use. After a successful sign-in, the profile's theme and
 * language are applied before the window reloads. The theme is kept in settings under "theme",
 * where null stands for automatic.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZaldaDex.Core;

namespace ZaldaDex.Habits.Pages;

public sealed class AccountPage : UserControl
{
    readonly MainWindow window;

    public AccountPage(MainWindow window)
    {
        this.window = window;
        Content = Ui.Page(Ui.Stack(16,
            Ui.Title(L10n.L("dq_account")), ProfileCard(), AppearanceCard(),
            Ui.Card(Ui.Stack(4, Ui.Strong(L10n.L("version")), Ui.Body($"{App.Version} ({App.Build})", true)))));
    }

    /// <summary>
    /// Both callbacks end in AfterSignInAsync: the first runs the browser sign-in, passing signUp
    /// and with through, and reports its result; the second is treated as an already successful
    /// sign-in.
    /// </summary>
    public static StackPanel Panel(MainWindow window) => SignInPanel.Create(App.Account, async (signUp, with) =>
    {
        var ok = await App.Account.SignInAsync(signUp, L10n.L("account_browser_done_title"), L10n.L("account_browser_done_text"), with);
        await AfterSignInAsync(window, ok);
    }, () => AfterSignInAsync(window, true));

    static async Task AfterSignInAsync(MainWindow window, bool ok)
    {
        if (ok && App.Account.Profile is { } p)
        {
            // "automatic" is stored as null so that AppearanceCard's fallback of Get("theme") ??
            // "automatic" reads it back as automatic.
            App.Settings.Set("theme", p.Theme == "automatic" ? null : p.Theme);
            L10n.Use(p.Language);
            App.ApplyTheme();
        }
        // A missing profile name gives an empty string in the greeting; the second argument is
        // true only on failure.
        window.Say(ok ? L10n.L("account_signed_in", App.Account.Profile?.Name ?? "") : L10n.L("account_sign_in_failed"), !ok);
        await window.ReloadAsync();
    }

    Control ProfileCard()
    {
        if (App.Account.Profile is { } p)
            return Ui.Card(Ui.Stack(6, Ui.Subtitle(p.Name), Ui.Body(p.Email, true),
                Ui.Plain(L10n.L("account_sign_out"), async (_, _) =>
                {
                    // Signing out runs only after the user confirms; after the reload, the account
                    // page is shown again.
                    if (!await Dialogs.ConfirmAsync(window, L10n.L("account_sign_out_text"), L10n.L("account_sign_out"))) return;
                    await App.Account.SignOutAsync();
                    await window.ReloadAsync();
                    window.Show("account");
                })));
        return Ui.Card(Ui.Stack(6, Ui.Subtitle(L10n.L("account_guest")), Panel(window)));
    }

    Control AppearanceCard()
    {
        var c = Ui.Stack(6, Ui.Strong(L10n.L("appearance")));
        var current = App.Settings.Get("theme") ?? "automatic";
        foreach (var (key, label) in new[] { ("automatic", "dq_theme_automatic"), ("light", "dq_theme_light"), ("dark", "dq_theme_dark") })
        {
            var radio = new RadioButton { Content = L10n.L(label), GroupName = "theme", IsChecked = current == key };
            radio.IsCheckedChanged += (_, _) =>
            {
                // The handler also fires on uncheck, so it acts only for the newly checked button,
                // and only when its key differs from the stored theme.
                if (radio.IsChecked != true || key == (App.Settings.Get("theme") ?? "automatic")) return;
                App.Settings.Set("theme", key == "automatic" ? null : key);
                App.ApplyTheme();
            };
            c.Children.Add(radio);
        }
        return Ui.Card(c);
    }
}
