/*
 * Shows a modal one-line text prompt. Prompt builds the dialog, fills in the message and the
 * initial text, and returns the typed text only when the OK handler has set DialogResult to true.
 */
using System.Windows;

namespace RalreVia.App.Windows;

/// <summary>Asks for one line of text.</summary>
public partial class InputDialog : Window
{
    private InputDialog()
    {
        InitializeComponent();
        // Focus and select-all wait for Loaded, so typing replaces the initial text at once.
        Loaded += (_, _) =>
        {
            InputText.Focus();
            InputText.SelectAll();
        };
    }

    /// <summary>The text entered, or null when the user cancelled.</summary>
    public static string? Prompt(Window? owner, string title, string msg, string initial)
    {
        var dialog = new InputDialog { Owner = owner, Title = title };
        dialog.MessageText.Text = msg;
        dialog.InputText.Text = initial;
        return dialog.ShowDialog() == true ? dialog.InputText.Text : null;
    }

    private void actionOK(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
