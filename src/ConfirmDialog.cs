/*
 * Builds a borderless confirmation or info window entirely in code and shows it modally. The
 * window stacks a headline, an optional body, detail lines and a warning above a button row. Ask
 * offers OK and Cancel and reports which was chosen. Info shows one full-width OK button and
 * discards the result. Show sets the owner from the process's main window handle and falls back to
 * screen centring when there is none or the lookup throws.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;

namespace DesignGrabberDocker {

// A themed, rounded confirmation / info dialog. It shows a brand-coloured
// headline, body text, an optional detail list and an optional warning line.
internal class ConfirmDialog : Window {

    private ConfirmDialog(string title, string body,
                          IList<string> details, string warning, string okText, bool showCancel) {
        Title = title;
        // WPF throws if AllowsTransparency is true while WindowStyle is anything but None, so
        // these two settings must stay together.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // The width stays fixed at 420 and the height follows the content, so long text wraps and
        // each extra detail line makes the window taller.
        SizeToContent = SizeToContent.Height;
        Width = 420;
        // A transparent window background lets the rounded corners of the outer Border show
        // through cleanly.
        Background = Brushes.Transparent;
        AllowsTransparency = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 12;
        Styles.Apply(this);
        Theme.Apply(this);

        var sp = new StackPanel();

        var head = new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.Bold,
                                   Foreground = Theme.Brand(), TextWrapping = TextWrapping.Wrap,
                                   Margin = new Thickness(0,0,0,8) };
        // With no title bar, dragging the headline is the only way to move the window.
        head.MouseLeftButtonDown += delegate { DragMove(); };
        sp.Children.Add(head);

        // A null or empty body adds no block, so no blank gap appears.
        if (!string.IsNullOrEmpty(body))
            sp.Children.Add(new TextBlock { Text = body, Foreground = Theme.B(Theme.Txt),
                                            TextWrapping = TextWrapping.Wrap,
                                            Margin = new Thickness(0,0,0,8) });

        // Info passes null here, so null means no detail lines.
        if (details != null) {
            foreach (var d in details)
                sp.Children.Add(new TextBlock { Text = d, Foreground = Theme.B(Theme.Txt2),
                                                FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                                                Margin = new Thickness(0,0,0,3) });
        }

        if (!string.IsNullOrEmpty(warning))
            sp.Children.Add(new TextBlock { Text = warning, Foreground = Theme.B(Theme.Gold),
                                            FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                                            Margin = new Thickness(0,8,0,0) });

        // ---- actions ----
        var cancel = new Button { Content = "Cancel", Height = 34, Background = Theme.B(Theme.Panel2),
                                  Foreground = Theme.B(Theme.Txt), BorderBrush = Theme.B(Theme.Line2),
                                  IsCancel = true };
        // Setting DialogResult closes the modal window and becomes the value that ShowDialog
        // returns.
        cancel.Click += delegate { DialogResult = false; };

        var ok = new Button { Content = okText, Height = 34, Background = Theme.Brand(),
                              Foreground = Brushes.White, BorderBrush = Brushes.Transparent,
                              IsDefault = true, FontWeight = FontWeights.Bold };
        ok.Click += delegate { DialogResult = true; };

        // There are three columns: column 0 holds Cancel by default, column 1 is an 8px gap and
        // column 2 holds OK.
        var btnRow = new Grid { Margin = new Thickness(0,14,0,0) };
        btnRow.ColumnDefinitions.Add(new ColumnDefinition());
        btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        btnRow.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(ok, 2);
        if (showCancel)
            btnRow.Children.Add(cancel);
        else {
            // When there is no Cancel button, OK starts at column 0 and spans all three columns,
            // taking the full width.
            Grid.SetColumn(ok, 0);
            Grid.SetColumnSpan(ok, 3);
        }
        btnRow.Children.Add(ok);
        sp.Children.Add(btnRow);

        Content = new Border {
            Background = Theme.B(Theme.Panel), BorderBrush = Theme.B(Theme.Line2),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 16, 18, 16), Child = sp };
        // When showCancel is false, the IsCancel button is never added to the window, so this
        // handler still lets Escape close it.
        KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.Key == Key.Escape) DialogResult = false; };
    }

    // Modal confirm with Cancel. Returns true only if the user clicks the OK button.
    public static bool Ask(string title, string body, IList<string> details,
                           string warning, string okText = "Run") {
        return Show(new ConfirmDialog(title, body, details, warning, okText, true));
    }

    // Parents the dialog to this process's main window when there is one,
    // otherwise centers it on the screen, then shows it modally.
    static bool Show(ConfirmDialog dlg) {
        try { var owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            // Setting the Win32 owner is what makes CenterOwner centre the dialog over the main
            // window.
            if (owner != IntPtr.Zero) { new System.Windows.Interop.WindowInteropHelper(dlg).Owner = owner; }
            else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        } catch { dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen; }
        // ShowDialog returns a nullable bool, so both null and false become false.
        return dlg.ShowDialog() == true;
    }

    public static void Info(string title, string body) {
        // The result is ignored because Info has only one outcome to report.
        Show(new ConfirmDialog(title, body, null, null, "OK", false));
    }
}
}
