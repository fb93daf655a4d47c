using System.Windows;

namespace RalreVia.App.Windows;

/// <summary>Tells where a file was saved; its dialog result is true when the user chooses to open it (see <see cref="SavedFilePrompt"/>).</summary>
public partial class SavedFilePromptWindow : Window
{
    public SavedFilePromptWindow(Window owner, string filePath)
    {
        InitializeComponent();
        Owner = owner;
        PathTextBlock.Text = filePath;
    }

    /// <summary>
    /// Setting DialogResult also closes the window; closing any other way leaves the result false,
    /// so the file is not opened.
    /// </summary>
    private void Open_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
