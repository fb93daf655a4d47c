using System.Windows;

namespace RalreVia.App.Windows;

/// <summary>
/// Centralizes behavior for activating persistent windows. Restore a minimized
/// window before activation, and show a hidden window.
/// </summary>
internal static class WindowActivation
{
    /// <summary>
    /// Raises the specified window so it is visible, not minimized, and active.
    /// </summary>
    /// <param name="window">The window to raise. A null value is ignored.</param>
    public static void RestoreAndActivate(Window window)
    {
        if (window == null)
        {
            return;
        }

        // Order matters: a hidden window is shown first and a minimized one restored to Normal, so
        // Activate always acts on a visible window.
        if (!window.IsVisible)
        {
            window.Show();
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }
}
