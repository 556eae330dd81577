using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ZaldaDex.Core;

namespace ZaldaDex.Habits;

/// <summary>Small controls that make the pages shorter to read.</summary>
public static class Ui
{
    public static TextBlock Title(string text) => new()
    {
        Text = text, FontSize = 28, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap,
    };

    public static TextBlock Subtitle(string text) => new()
    {
        Text = text, FontSize = 20, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
    };

    public static TextBlock Body(string text, bool muted = false) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Opacity = muted ? 0.7 : 1.0,
    };

    public static TextBlock Strong(string text) => new()
    {
        Text = text, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>A rounded panel behind a block of content.</summary>
    public static Border Card(Control child, double padding = 16) => new()
    {
        Child = child,
        Padding = new Thickness(padding),
        CornerRadius = new CornerRadius(12),
        Background = new SolidColorBrush(Color.FromArgb(20, 128, 128, 128)),
        BorderBrush = new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)),
        BorderThickness = new Thickness(1),
    };

    public static StackPanel Stack(double spacing, params Control[] children)
    {
        var s = new StackPanel { Spacing = spacing };
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    /// <summary>Controls laid out side by side with the given gap between them.</summary>
    public static StackPanel Row(double spacing, params Control[] children)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    /// <summary>Left content with a control at the right edge; left gets the remaining space.</summary>
    public static Grid Line(Control left, Control right)
    {
        // The star column gives the left control all the width the right one does not use.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        g.Children.Add(left);
        Grid.SetColumn(right, 1);
        g.Children.Add(right);
        return g;
    }

    public static Button Accent(string text, EventHandler<RoutedEventArgs> onClick)
    {
        var b = new Button { Content = text };
        b.Classes.Add("accent");
        b.Click += onClick;
        return b;
    }

    public static Button Plain(string text, EventHandler<RoutedEventArgs> onClick)
    {
        var b = new Button { Content = text };
        b.Click += onClick;
        return b;
    }

    /// <summary>Wraps page content so it scrolls when the window is short, and keeps it readable when it is wide.</summary>
    public static ScrollViewer Page(Control content) => new()
    {
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        Content = new Border
        {
            Padding = new Thickness(32, 24, 32, 32),
            MaxWidth = 964,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = content,
        },
    };

    /// <summary>A date written the way this person reads it.</summary>
    public static string Day(string day) =>
        DateOnly.TryParseExact(day, "yyyy-MM-dd", out var d)
            ? d.ToString("d MMM yyyy", L10n.Culture) : day;

    /// <summary>Opens a web page in the browser the person set up as theirs.</summary>
    public static void Open(string url)
    {
        // This relies on xdg-open being present. If the launch fails, nothing happens and no error
        // is shown.
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("xdg-open", url) { UseShellExecute = false });
        }
        catch (Exception) { }
    }
}

/// <summary>A window that is built from whatever the caller puts in it, closed by a button at the bottom.</summary>
public static class Dialogs
{
    /// <returns>Whether the primary button was pressed.</returns>
    public static async Task<bool> ShowAsync(Window owner, string title, Control content,
        string? primary, string close, double width = 520, double height = 0)
    {
        var dialog = new Window
        {
            Title = title, Width = width, CanResize = height > 0,
            SizeToContent = height > 0 ? SizeToContent.Manual : SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        if (height > 0)
            dialog.Height = height;
        // This is set only by the primary button. Closing the window any other way leaves it
        // false.
        var result = false;
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0),
        };
        if (primary is not null)
        {
            var ok = Ui.Accent(primary, (_, _) => { result = true; dialog.Close(); });
            buttons.Children.Add(ok);
        }
        var cancel = Ui.Plain(close, (_, _) => dialog.Close());
        buttons.Children.Add(cancel);
        var page = new DockPanel { Margin = new Thickness(24) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        // The buttons are added before the content so the dock places them at the bottom and the
        // scroller fills what is left.
        page.Children.Add(buttons);
        page.Children.Add(new ScrollViewer { Content = content });
        dialog.Content = page;
        await dialog.ShowDialog(owner);
        return result;
    }

    public static Task<bool> ConfirmAsync(Window owner, string text, string button) =>
        ShowAsync(owner, "", Ui.Body(text), button, L10n.L("cancel"), 440);
}
