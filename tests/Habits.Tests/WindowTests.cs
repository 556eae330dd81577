/*
 * Checks that a signed-out window shows the navigation entries and the sign-in form's title, field
 * hints and button together.
 */
using Avalonia.Headless.XUnit;
using Xunit;
using static ZaldaDex.Habits.Tests.TestApp;

namespace ZaldaDex.Habits.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void SignedOutWindowShowsTheNavigationAndTheSignInPage()
    {
        var window = SignedOutWindow();
        var texts = Texts(window);
        Assert.Subset(texts.ToHashSet(), new HashSet<string> { "Today", "Habits", "Journal", "Account", "Sign in to Habits", "E-mail", "Password", "Sign in" });
        window.Close();
    }
}
