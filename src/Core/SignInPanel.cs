/*
 * Builds the sign-in form as one StackPanel holding provider buttons, e-mail and password boxes, a
 * hidden error line, a submit button and links. Create wires one local Submit routine to both the
 * button click and Enter in the password box. Submit calls the account's password sign-in, then
 * either clears the password and runs afterPassword or shows a localized error chosen by
 * ErrorText. Provider buttons are drawn at once from the account's known providers and redrawn on
 * the UI thread when ProvidersAsync returns. Every provider button and link goes through the
 * browser callback.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZaldaDex.Core;

/// The sign-in form: e-mail plus password, against the providers the account offers.
/// Provider options and links open the sign-in in the browser.
public static class SignInPanel
{
    public static StackPanel Create(Account account,
        Func<bool, string?, Task> browser, Func<Task> afterPassword)
    {
        var panel = new StackPanel { Spacing = 10, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left };

        var providers = new StackPanel { Spacing = 8 };
        var email = new TextBox { Watermark = L10n.L("account_email") };
        var password = new TextBox { Watermark = L10n.L("account_password"), PasswordChar = '•' };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Colors.IndianRed), IsVisible = false };
        var submit = new Button { Content = L10n.L("account_sign_in"), Classes = { "accent" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };

        async Task Submit()
        {
            // Nothing happens while the account is busy, when the e-mail is blank after trimming,
            // or when the password is empty; the password is not trimmed, so one made only of
            // spaces is still sent.
            if (account.Busy || (email.Text ?? "").Trim().Length == 0 || (password.Text ?? "").Length == 0) return;
            error.IsVisible = false;
            // Disabling the button stops repeat clicks during the await, but Enter in the password
            // box still reaches Submit, where the Busy check is the only guard.
            submit.IsEnabled = false;
            var code = await account.SignInWithPasswordAsync(email.Text!, password.Text!);
            submit.IsEnabled = true;
            // A null code means success; any other code is an error code turned into text.
            if (code is null) { password.Text = ""; await afterPassword(); }
            else { error.Text = ErrorText(code); error.IsVisible = true; }
        }

        submit.Click += async (_, _) => await Submit();
        password.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Submit(); };

        // Fill clears the provider area first, so running it twice leaves no duplicates; the "or"
        // separator shows whenever the set is non-empty, even if it holds neither apple nor
        // google.
        void Fill(IReadOnlySet<string> offered)
        {
            providers.Children.Clear();
            if (offered.Contains("apple"))
                providers.Children.Add(Wide(L10n.L("account_with_apple"), () => browser(false, "apple")));
            if (offered.Contains("google"))
                providers.Children.Add(Wide("G  " + L10n.L("account_with_google"), () => browser(false, "google")));
            if (offered.Count > 0)
                providers.Children.Add(new TextBlock { Text = L10n.L("account_or"), Opacity = 0.6, HorizontalAlignment = HorizontalAlignment.Center });
        }
        // The cached set fills the form at once; the fetched set is posted back because Avalonia
        // controls may only be changed on the UI thread. The task is discarded, so a failure in
        // ProvidersAsync is not observed here.
        Fill(account.KnownProviders);
        _ = Task.Run(async () =>
        {
            var offered = await account.ProvidersAsync();
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Fill(offered));
        });

        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        links.Children.Add(Link(L10n.L("account_forgot"), () => browser(false, null)));
        links.Children.Add(Link(L10n.L("account_on_web"), () => browser(false, null)));

        panel.Children.Add(providers);
        panel.Children.Add(email);
        panel.Children.Add(password);
        panel.Children.Add(error);
        panel.Children.Add(submit);
        panel.Children.Add(links);
        // This is the only browser call passing true; every other one passes false.
        panel.Children.Add(Link(L10n.L("account_no_account"), () => browser(true, null)));
        return panel;
    }

    private static Button Wide(string text, Func<Task> onClick)
    {
        var button = new Button
        {
            Content = text, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center, FontWeight = FontWeight.SemiBold,
        };
        button.Click += async (_, _) => await onClick();
        return button;
    }

    /// <summary>
    /// A transparent, borderless, zero-padded button with underlined text, so it looks like a
    /// hyperlink.
    /// </summary>
    private static Button Link(string text, Func<Task> onClick)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = text, TextDecorations = TextDecorations.Underline },
            Background = Brushes.Transparent, Padding = new Avalonia.Thickness(0), BorderThickness = new Avalonia.Thickness(0),
        };
        button.Click += async (_, _) => await onClick();
        return button;
    }

    /// <summary>
    /// "not_activated" and "mail" share one message, and any code not listed falls back to the
    /// account_error_invalid text.
    /// </summary>
    private static string ErrorText(string code) => code switch
    {
        "locked" => L10n.L("account_error_locked"),
        "throttled" => L10n.L("account_error_throttled"),
        "disabled" => L10n.L("account_error_disabled"),
        "not_activated" or "mail" => L10n.L("account_error_not_activated"),
        "useBrowser" => L10n.L("account_error_use_browser"),
        "offline" => L10n.L("account_error_offline"),
        _ => L10n.L("account_error_invalid"),
    };
}
