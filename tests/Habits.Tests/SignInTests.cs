/*
 * Drives the sign-in page of a headless window against the test server. It covers the password
 * form and its errors, provider buttons and sign-up through the browser script, and profile
 * settings that replace local ones. It also covers sign-out with its confirmation, a sign-in kept
 * over a restart (even when the keyring helper hangs), and sign-out after an app API call answers
 * 401.
 */
using Avalonia.Styling;
using Xunit;
using Avalonia.Headless.XUnit;
using ZaldaDex.Core;
using static ZaldaDex.Habits.Tests.TestApp;

namespace ZaldaDex.Habits.Tests;

public class SignInTests
{
    [AvaloniaFact]
    public void PasswordSignInGreetsByNameAndTheAccountPageShowsTheProfile()
    {
        var window = SignedOutWindow();
        Field(window, "E-mail").Text = "ana@example.com";
        // An empty password sends nothing and shows no error.
        Click(window, "Sign in");
        // Waiting until Account is no longer busy makes sure any request has finished before
        // checking for the absence of an error.
        Until(() => !App.Account.Busy);
        Assert.False(Shows(window, "do not match"));
        Field(window, "Password").Text = "not her password";
        Click(window, "Sign in");
        Until(() => Shows(window, "That e-mail and password do not match an account."));
        Assert.False(App.Account.SignedIn);

        // This is the password the test server accepts; SignedInWindow uses the same one.
        Field(window, "Password").Text = "habits123";
        Click(window, "Sign in");
        Until(() => Shows(window, "Welcome, Ana Pop"));
        Tab(window, "Account");
        Until(() => Shows(window, "ana@example.com"));
        Assert.True(Shows(window, "Ana Pop") && Shows(window, "Sign out"));
        window.Close();
    }

    [AvaloniaFact]
    public void ProvidersAndLinksSignInThroughTheBrowser()
    {
        var window = SignedOutWindow();
        Assert.True(Shows(window, "Continue with Apple"));
        // Button matches the caption exactly, including the leading letter and the two spaces.
        Click(window, "G  Continue with Google");
        // The browser round trip gets 20 seconds instead of the default 10.
        Until(() => App.Account.SignedIn, 20);
        Assert.Equal("ana@example.com", App.Account.Profile!.Email);

        window.Close();
        window = SignedOutWindow();
        Click(window, "No account? Sign up");
        Until(() => App.Account.SignedIn, 20);
        // A new account from sign-up has a name starting with "New Person".
        Assert.StartsWith("New Person", App.Account.Profile!.Name);
        window.Close();
    }

    [AvaloniaFact]
    public void TheProfilesThemeAndLanguageReplaceTheLocalOnes()
    {
        // The local theme is set to light first, so a switch to dark can only come from the
        // profile.
        App.Settings.Set("theme", "light");
        var window = SignedInWindow("jonas@example.com");
        Until(() => App.Settings.Get("theme") == "dark");
        Assert.Equal(ThemeVariant.Dark, App.Current!.RequestedThemeVariant);
        Assert.Equal("de", L10n.Language);
        Until(() => Shows(window, "Heute") && Shows(window, "Konto"));
        // The profile switched the global language, so it is put back for later tests.
        L10n.Use("en");
        window.Close();
    }

    [AvaloniaFact]
    public void SignOutNeedsConfirmingAndASignInSurvivesARestart()
    {
        var window = SignedInWindow("ana@example.com", "Account");
        // The typed e-mail shows in the sign-in form too, so this waits for the profile card.
        Until(() => Shows(window, "Sign out"));
        Click(window, "Sign out");
        // Cancel keeps the account signed in, which the fresh Account below confirms.
        Click(Dialog(window), "Cancel");
        Until(() => window.OwnedWindows.Count == 0);
        // A new Account over the same settings folder is the program started again.
        Assert.True(new Account(App.AppId, App.Settings).SignedIn);
        // A keyring prompt nobody answers: secret-tool never exits, and after five seconds the
        // token file answers instead.
        var keyring = Directory.CreateTempSubdirectory("habits-keyring").FullName;
        // The fake secret-tool sleeps for a minute, so only the fallback to the token file can
        // answer in time.
        File.WriteAllText(Path.Combine(keyring, "secret-tool"), "#!/bin/sh\nexec sleep 60\n");
        // The script must be executable to run in place of the real one.
        File.SetUnixFileMode(Path.Combine(keyring, "secret-tool"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the folder first in PATH makes it shadow any installed secret-tool.
        Environment.SetEnvironmentVariable("PATH", keyring + ":" + path);
        try
        {
            // Running on another thread lets the test give up after 15 seconds instead of hanging
            // on the keyring.
            var restarted = Task.Run(() => new Account(App.AppId, App.Settings).SignedIn);
            Assert.True(restarted.Wait(TimeSpan.FromSeconds(15)) && restarted.Result);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        Click(window, "Sign out");
        Click(Dialog(window), "Sign out");
        Until(() => Shows(window, "Guest"));
        // After a confirmed sign-out, a fresh Account over the same folder finds no sign-in.
        Assert.False(new Account(App.AppId, App.Settings).SignedIn);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A401FromTheAppsApiSignsTheProgramOut()
    {
        var window = SignedInWindow("ana@example.com");
        // The server forgets the token, as when the device is signed out elsewhere.
        var token = File.ReadAllText(Path.Combine(App.Settings.Folder, "token"));
        using var request = new HttpRequestMessage(HttpMethod.Post, Stub + "/api/app/v1/auth/sign-out");
        request.Headers.Authorization = new("Bearer", token);
        (await Http.SendAsync(request)).EnsureSuccessStatusCode();

        // With the token gone on the server, any app API call answers 401, and Account signs
        // itself out without being asked.
        var (status, _) = await App.Account.AppApiAsync(HttpMethod.Get, "/app/state");
        Assert.Equal(401, status);
        Assert.False(App.Account.SignedIn);
        Until(() => Shows(window, "Sign in to Habits"));
        window.Close();
    }
}
