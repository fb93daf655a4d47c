/*
 * Restores a window's width and height from the shared application defaults, then writes its size
 * back through caller-supplied accessors when it is resized in the normal state or when it closes.
 * Attach applies the stored values before subscribing to events, so the handlers are not yet
 * connected while the stored sizes are assigned. Saves during resizing go through the debounced
 * path, and the save on closing is immediate. A maximized window stores its restore bounds, and a
 * minimized window stores nothing.
 */
using System;
using System.Windows;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>
/// Restores and records resizable content-window dimensions without affecting
/// each window's existing placement behavior.
/// </summary>
internal static class WindowSizePersistence
{
    /// <summary>Attaches dimension persistence to the specified window.</summary>
    public static void Attach(
        Window window,
        Func<AppDefaults, double> getWidth,
        Func<AppDefaults, double> getHeight,
        Action<AppDefaults, double, double> setSize)
    {
        Registration registration = new(window, getWidth, getHeight, setSize);
        registration.Apply();
        registration.Attach();
    }

    private sealed class Registration
    {
        private readonly Window _window;
        private readonly Func<AppDefaults, double> _getWidth;
        private readonly Func<AppDefaults, double> _getHeight;
        private readonly Action<AppDefaults, double, double> _setSize;

        public Registration(
            Window window,
            Func<AppDefaults, double> getWidth,
            Func<AppDefaults, double> getHeight,
            Action<AppDefaults, double, double> setSize)
        {
            _window = window;
            _getWidth = getWidth;
            _getHeight = getHeight;
            _setSize = setSize;
        }

        public void Apply()
        {
            AppDefaults defaults = AppDefaults.shared;
            // A stored value that is non-finite or not positive falls back to the window's current
            // size, and the result is then raised to the minimum. For example, stored 0 with
            // current 800 and MinWidth 600 gives 800, and stored 400 with MinWidth 600 gives 600.
            _window.Width = StoredDimensionOrDefault(_getWidth(defaults), _window.Width, _window.MinWidth);
            _window.Height = StoredDimensionOrDefault(_getHeight(defaults), _window.Height, _window.MinHeight);
        }

        public void Attach()
        {
            _window.SizeChanged += Window_SizeChanged;
            _window.Closing += Window_Closing;
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Skips resizes that happen before the window has loaded or while it is minimized or
            // maximized. A maximized size reaches storage only through the closing save.
            if (!_window.IsLoaded || _window.WindowState != WindowState.Normal)
            {
                return;
            }

            Save(true);
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            Save(false);
        }

        private void Save(bool debounced)
        {
            if (_window.WindowState == WindowState.Minimized)
            {
                return;
            }

            // While the window is maximized, RestoreBounds gives its normal-state size, so closing
            // a maximized window stores the size it would return to.
            Rect bounds = _window.WindowState == WindowState.Maximized
                ? _window.RestoreBounds
                : new Rect(_window.Left, _window.Top, _window.ActualWidth, _window.ActualHeight);

            // Sizes that are non-finite or below the minimum are dropped, not clamped, so the
            // previously stored values stay in place.
            if (!IsUsableDimension(bounds.Width, _window.MinWidth)
                || !IsUsableDimension(bounds.Height, _window.MinHeight))
            {
                return;
            }

            AppDefaults defaults = AppDefaults.shared;
            _setSize(defaults, bounds.Width, bounds.Height);
            if (debounced)
            {
                // Resizing raises many events in a row, so these saves go through SaveDebounced
                // with 250. The closing save calls Save directly.
                defaults.SaveDebounced(250);
            }
            else
            {
                defaults.Save();
            }
        }

        private static double StoredDimensionOrDefault(double stored, double fallback, double minimum)
        {
            double value = double.IsFinite(stored) && stored > 0 ? stored : fallback;
            return Math.Max(minimum, value);
        }

        private static bool IsUsableDimension(double value, double minimum)
        {
            return double.IsFinite(value) && value >= minimum;
        }
    }
}
