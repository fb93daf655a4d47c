/*
 * Loads the shared app defaults into this page's radio buttons, combo box and check boxes each
 * time the control loads, and writes each user edit back. Edits go through Apply, which changes
 * the shared defaults, asks for a delayed save and raises PreferencesChanged. Appearance edits
 * also re-apply the app appearance, and font or display-monochrome edits invalidate chart
 * appearance. A flag raised during loading stops the control assignments in Load from being
 * treated as user edits.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalreVia.App.Windows;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows.Preferences {
    public partial class PrefsHomePage : UserControl {

        public event EventHandler? PreferencesChanged;
        /// <summary>
        /// True only while Load sets control values, so the Checked and Changed handlers those
        /// assignments fire leave the defaults untouched.
        /// </summary>
        bool _suppressEvents;
        readonly AppDefaults _defaults = AppDefaults.shared;

        public PrefsHomePage() {
            InitializeComponent();
            // WPF can raise Loaded more than once, so the controls are re-read from the defaults
            // each time the page is shown.
            Loaded += (_, _) => Load();
        }

        void Load() {
            _suppressEvents = true;
            try {
                // A mode outside these three cases leaves every radio button as it was.
                switch(_defaults.defAppearanceMode) {
                    case AppearanceMode.AppearanceMode_Light: AppearanceLightRadio.IsChecked = true; break;
                    case AppearanceMode.AppearanceMode_Dark: AppearanceDarkRadio.IsChecked = true; break;
                    case AppearanceMode.AppearanceMode_Automatic: AppearanceAutoRadio.IsChecked = true; break;
                }
                FontStyleCombo.ItemsSource = new[] {
                    new OptionItem<AstroSymbolsType>("Sans Serif", AstroSymbolsType.AstroSymbols_Classic),
                    new OptionItem<AstroSymbolsType>("Styled", AstroSymbolsType.AstroSymbols_Alternate)
                };
                FontStyleCombo.DisplayMemberPath = "Label";
                FontStyleCombo.SelectedValuePath = "Value";
                // This matches the stored enum against each item's Value, so both paths must be
                // set before this line.
                FontStyleCombo.SelectedValue = _defaults.defAstroSymbolsFontType;
                DisplayMonoCheck.IsChecked = _defaults.displayWithMonochrome;
                PrintMonoCheck.IsChecked = _defaults.printWithMonochrome;
            } finally { _suppressEvents = false; }
        }

        void Apply(Action mutate) {
            if (_suppressEvents) return;
            mutate();
            _defaults.SaveDebounced(250);
            PreferencesChanged?.Invoke(this, EventArgs.Empty);
        }

        void AppearanceLightRadio_Checked(object sender, RoutedEventArgs e) => ApplyAppearance(AppearanceMode.AppearanceMode_Light);
        void AppearanceDarkRadio_Checked(object sender, RoutedEventArgs e) => ApplyAppearance(AppearanceMode.AppearanceMode_Dark);
        void AppearanceAutoRadio_Checked(object sender, RoutedEventArgs e) => ApplyAppearance(AppearanceMode.AppearanceMode_Automatic);

        void ApplyAppearance(AppearanceMode mode) {
            // The early return also skips AppearanceManager.Apply during Load, which Apply's own
            // check would not cover.
            if (_suppressEvents) return;
            Apply(() => _defaults.defAppearanceMode = mode);
            AppearanceManager.shared.Apply();
        }

        void FontStyleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // The type pattern skips events that leave no item selected.
            if (FontStyleCombo.SelectedValue is AstroSymbolsType t) {
                Apply(() => _defaults.defAstroSymbolsFontType = t);
                AppController.shared.invalidateChartAppearance();
            }
        }
        void DisplayMonoCheck_Changed(object sender, RoutedEventArgs e) {
            // IsChecked == true maps an indeterminate (null) state to false.
            Apply(() => _defaults.displayWithMonochrome = DisplayMonoCheck.IsChecked == true);
            AppController.shared.invalidateChartAppearance();
        }
        /// <summary>
        /// The print setting only saves and notifies, since on-screen charts do not depend on it.
        /// </summary>
        void PrintMonoCheck_Changed(object sender, RoutedEventArgs e)
            => Apply(() => _defaults.printWithMonochrome = PrintMonoCheck.IsChecked == true);
    }
}
