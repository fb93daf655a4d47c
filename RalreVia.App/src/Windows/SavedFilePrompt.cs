using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace RalreVia.App.Windows;

/// <summary>
/// Asks whether to open a newly saved file and opens it with the default application.
/// </summary>
internal static class SavedFilePrompt
{
    public static void Show(Window owner, string filePath)
    {
        if (new SavedFilePromptWindow(owner, filePath).ShowDialog() == true)
        {
            try
            {
                // UseShellExecute makes the file open with its associated application instead of
                // being started as a program.
                Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true });
            }
            catch (Exception e)
            {
                MessageBox.Show(owner,
                                "Unable to open file:\n\n" + filePath + "\n\n" + e.Message,
                                "Open File",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
        }
    }
}
