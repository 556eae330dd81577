/*
 * A signed-out notice above the same sign-in panel that AccountPage uses.
 */
using Avalonia.Controls;
using ZaldaDex.Core;

namespace ZaldaDex.Habits.Pages;

public sealed class SignedOutPage : UserControl
{
    public SignedOutPage(MainWindow window) => Content = Ui.Page(Ui.Stack(12, Ui.Title(L10n.L("signed_out_title")), Ui.Body(L10n.L("signed_out_body"), false), AccountPage.Panel(window)));
}
