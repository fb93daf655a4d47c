using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using RalreVia.Licensing;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace RalreVia.App.Windows;

// The registration window. When the app is already registered it shows the "Registered" view
// (name + a "Change License Key…" button that swaps to the entry view); otherwise it opens straight
// in the entry view.
//
// After the first render it invokes a redundant Width change at Background priority, which forces a
// re-layout and a full repaint.
public partial class RegistrationWindow : Window
{
    private bool _firstPaintFixed = false;

    // Set once the user clicks "Change License Key…" so the entry view stays put.
    private bool _forceEntry = false;

    public RegistrationWindow()
    {
        InitializeComponent();

        ContentRendered += RegistrationWindow_ContentRendered;
        // Must follow InitializeComponent because ShowState writes to the named controls.
        ShowState();
    }

    // Show the "Registered" view (already-registered licence + Change License Key… button) or the entry
    // view, and size/focus the controls accordingly.
    private void ShowState()
    {
        var app = AppController.shared;
        bool registered = app.isRegistered && !_forceEntry;   // user can still chase a code → show the entry view

        RegisteredPanel.Visibility = registered ? Visibility.Visible : Visibility.Collapsed;
        EntryPanel.Visibility      = registered ? Visibility.Collapsed : Visibility.Visible;
        // Enter submits only in the entry view; the "Registered" view has no default button.
        RegisterButton.IsDefault   = !registered;

        if (registered)
        {
            RegisteredToText.Text = "Registered to " + app.registeredName + ".";
            return;
        }

        // Reached only after "Change License Key…" on a registered app; the current name is
        // prefilled for editing.
        if (app.isRegistered)
        {
            StatusText.Text = "Currently registered to " + app.registeredName + ". Enter a different name and code to re-register.";
            NameBox.Text    = app.registeredName;
        }
        else if (app.isBeta)
        {
            StatusText.Text = "This is a beta build — all features are enabled for another " + AppVersion.BetaDaysRemainingText
                              + ", until " + AppVersion.BetaExpiryDate.ToString("d MMMM yyyy") + ".";
        }
        else
        {
            StatusText.Text = "Running in demo mode. Enter your registration below to unlock the full app.";
        }

        NameBox.Focus();
    }

    // One-time layout-to-paint invalidation — see the header comment.
    private void RegistrationWindow_ContentRendered(object sender, EventArgs e)
    {
        if (_firstPaintFixed)
        {
            return;
        }
        _firstPaintFixed = true;

        // Widen by one pixel, then restore at Background priority so the restore runs only after
        // pending layout and render work has drained. The guard above keeps this to the first
        // render.
        double originalWidth = Width;
        Width = originalWidth + 1;

        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            Width = originalWidth;
        }));
    }

    // Escape closes the window.
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // Back to the entry view so the user can enter a different registration.
    private void ChangeLicense_Click(object sender, RoutedEventArgs e)
    {
        _forceEntry = true;
        ShowState();
    }

    private void Register_Click(object sender, RoutedEventArgs e)
    {
        if (AppController.shared.applyRegistration(NameBox.Text, CodeBox.Text))
        {
            // Clearing the flag lets ShowState pick the "Registered" view whenever the app reports
            // registered.
            _forceEntry = false;
            ShowState();   // switch to the "Registered" view
        }
        else
        {
            MessageBox.Show(this,
                "That name and code did not match. Please check for typos, or use “Smart Paste” to fill the details from your registration email.",
                "Registration not valid", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Pull name + code out of pasted email text and fill the boxes.
    private void SmartPaste_Click(object sender, RoutedEventArgs e)
    {
        string clip;
        try
        {
            // A clipboard without text leaves both boxes untouched.
            if (!Clipboard.ContainsText())
            {
                return;
            }
            clip = Clipboard.GetText();
        }
        catch
        {
            // Clipboard access can throw while another process holds the clipboard.
            return;   // clipboard busy/unavailable
        }

        var parsed = LicenseTextParser.Parse(clip);
        // Only non-empty parsed fields overwrite a box, so a paste containing just a code keeps
        // the typed name.
        if (!string.IsNullOrEmpty(parsed.Name))
        {
            NameBox.Text = parsed.Name;
        }
        if (!string.IsNullOrEmpty(parsed.Code))
        {
            CodeBox.Text = parsed.Code;
        }
    }

    private void BuyNow_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser; without it,
            // Process.Start treats the string as an executable path and throws.
            Process.Start(new ProcessStartInfo("https://sites.fastspring.com/ralrevia/product/ralrevia") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't open the store page.\n\nhttps://sites.fastspring.com/ralrevia/product/ralrevia\n\n" + ex.Message,
                            "RalreVia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
