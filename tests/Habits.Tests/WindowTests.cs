using Avalonia.Headless.XUnit;
using Xunit;
using static ZaldaDex.Habits.Tests.TestApp;

namespace ZaldaDex.Habits.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void SignedOutWindowShowsTheNavigationAndTheSignInPage()
    {
        var window = new MainWindow();
        window.Show();
        Until(() => Texts(window).Contains("Sign in to Habits"));
        var texts = Texts(window);
        Assert.Subset(texts.ToHashSet(), new HashSet<string> { "Today", "Habits", "Journal", "Account", "E-mail", "Password", "Sign in" });
        window.Close();
    }
}
