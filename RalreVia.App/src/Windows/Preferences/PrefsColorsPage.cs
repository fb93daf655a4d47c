/*
 * Shows the wheel tint, per-chart-type color and color-set preferences in controls, and writes
 * user edits back to the shared AppDefaults. Load runs with _suppressEvents set, so filling the
 * controls does not write back, and Apply skips its whole body while that flag is set. Tint and
 * intensity edits go through Apply, which saves, raises PreferencesChanged, and then re-tints the
 * wheels. A single ColorSelectVC popover is created on first use and moved to whichever of the
 * four color-set buttons was clicked. Its events save, re-tint and refresh the button captions.
 */
#nullable disable
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using RalreVia.Common.Colors;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Wheels;

namespace RalreVia.App.Windows.Preferences
{
    /// <summary>
    /// Preferences > Colors: the master wheel tint combo + intensity slider, and the four color-set
    /// buttons that open the shared ColorSelectVC popover. Editing the tint or a color set edits the Default.
    /// </summary>
    public partial class PrefsColorsPage : UserControl
    {
        /// <summary>Curated tint-scheme choices: (label, hue of wheel-theme color 240, baked intensity).</summary>
        static readonly (string Label, double Hue240, double Intensity)[] TintSchemes =
        {
            ("Classic Gold",   30, 1.0),
            ("Light Gold",     31, 0.20),
            ("Light Green",    60, 0.20),
            ("Mid Green",      90, 0.20),
            ("Cyan",          120, 0.20),
            ("Blue",          150, 0.20),
            ("Purple",        180, 0.20),
            ("Pink",          210, 0.20),
            ("Rose",            0, 0.20)
        };

        /// <summary>
        /// Every read and write on this page goes to this one shared defaults object, so changes
        /// are seen by the rest of the app.
        /// </summary>
        readonly AppDefaults _defaults = AppDefaults.shared;
        /// <summary>
        /// True while the page sets control values itself, so that the change handlers do not treat
        /// those values as user edits.
        /// </summary>
        bool _suppressEvents;
        /// <summary>
        /// Created together with _colorSelectPopup by EnsureColorSelectPopup and reused for all
        /// four color-set buttons.
        /// </summary>
        ColorSelectVC _colorSelectVC;
        Popup _colorSelectPopup;

        public PrefsColorsPage()
        {
            InitializeComponent();
            // Runs on every Loaded event, so the controls are re-read from the defaults each time
            // the page is shown.
            Loaded += (_, _) => Load();
        }

        /// <summary>
        /// Raised only by Apply; the color-set popover handlers save and redraw without raising it.
        /// </summary>
        public event EventHandler PreferencesChanged;

        void Load()
        {
            // The finally block clears the flag even if a step throws, which keeps later user
            // edits from being ignored.
            _suppressEvents = true;
            try
            {
                TintColorCombo.ItemsSource = TintSchemes
                    .Select((s, i) => new OptionItem<int>(s.Label, i))
                    .ToList();
                TintColorCombo.DisplayMemberPath = "Label";
                TintColorCombo.SelectedValuePath = "Value";

                // Looks for a scheme whose hue is within 0.5 and intensity within 0.05 of the
                // stored values. For example, hue 31 with intensity 0.20 gives index 1.
                var match = Array.FindIndex(TintSchemes,
                    s => Math.Abs(s.Hue240 - _defaults.defWheelTintSchemeHue240) < 0.5 &&
                         Math.Abs(s.Intensity - _defaults.defWheelTintSchemeIntensity) < 0.05);
                // Falls back to matching the hue alone. For example, hue 30 with intensity 0.20
                // finds no exact match and picks index 0, and the slider below keeps the stored
                // 0.20.
                if (match < 0)
                    match = Array.FindIndex(TintSchemes, s => Math.Abs(s.Hue240 - _defaults.defWheelTintSchemeHue240) < 0.5);
                TintColorCombo.SelectedIndex = match >= 0 ? match : 0;

                // The slider works in percent, so a stored 0.20 shows as 20.
                TintIntensitySlider.Value = _defaults.defWheelTintSchemeIntensity * 100;
                RefreshColorSetButtonCaptions();
                ApplyChartTypeColorsCheck.IsChecked = _defaults.defApplyChartTypeColors;
                RefreshChartTypeSwatches();
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        /// <summary>
        /// Runs the change, queues a save and notifies listeners, in that order. While
        /// _suppressEvents is set it does nothing.
        /// </summary>
        void Apply(Action mutate)
        {
            if (_suppressEvents)
                return;
            mutate();
            _defaults.SaveDebounced();
            PreferencesChanged?.Invoke(this, EventArgs.Empty);
        }

        // Tint scheme pick -> set hue + intensity, then re-tint the wheels
        void TintColorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Through SelectedValuePath, SelectedValue is the OptionItem's Value, which is the
            // scheme's index in TintSchemes.
            if (TintColorCombo.SelectedValue is int i && i >= 0 && i < TintSchemes.Length)
            {
                var scheme = TintSchemes[i];
                Apply(() =>
                {
                    _defaults.defWheelTintSchemeHue240 = scheme.Hue240;
                    _defaults.defWheelTintSchemeIntensity = scheme.Intensity;
                });
                // Restores the previous flag instead of forcing it to false, so a call made during
                // Load leaves the flag set. Moving the slider here would otherwise write the
                // intensity a second time through its own handler.
                var wasSuppressed = _suppressEvents;
                _suppressEvents = true;
                try { TintIntensitySlider.Value = scheme.Intensity * 100; }
                finally { _suppressEvents = wasSuppressed; }
                RetintAndRedraw();
            }
        }

        void TintIntensitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressEvents)
                return;
            // Converts percent to a fraction, so 35 becomes 0.35. The combo's hue selection is
            // left unchanged.
            Apply(() => _defaults.defWheelTintSchemeIntensity = TintIntensitySlider.Value / 100);
            RetintAndRedraw();
        }

        /// <summary>
        /// Marks the wheel colors for reapplying, then invalidates the chart appearance so the
        /// chart redraws with them.
        /// </summary>
        static void RetintAndRedraw()
        {
            WheelDefinition.postNeedsColorsReapplied();
            AppController.shared.invalidateChartAppearance();
        }

        // Per-chart-type colors: each chart type gets a background color and a darkened text color.
        void ApplyChartTypeColorsCheck_Changed(object sender, RoutedEventArgs e)
        {
            Apply(() => _defaults.defApplyChartTypeColors = ApplyChartTypeColorsCheck.IsChecked == true);
            RefreshChartTypeSwatches();
        }

        /// <summary>
        /// A swatch is colored only when the option is on and its index exists in
        /// defChartTypeColors. Otherwise it shows a neutral black or white background chosen by the
        /// reverse-video setting.
        /// </summary>
        void RefreshChartTypeSwatches()
        {
            var swatches = new (Border Swatch, TextBlock Text, int Idx)[]
            {
                (StaticSwatch, StaticSwatchText, 0), (TransitsSwatch, TransitsSwatchText, 1),
                (ProgressionsSwatch, ProgressionsSwatchText, 2), (DirectionsSwatch, DirectionsSwatchText, 3),
            };
            bool on = _defaults.defApplyChartTypeColors;
            bool reverse = _defaults.defReverseVideo;
            bool mono = _defaults.monochromeOverrideIsOn;
            foreach (var (swatch, text, idx) in swatches)
            {
                if (on && idx < _defaults.defChartTypeColors.Length)
                {
                    var backPacked = _defaults.defChartTypeColors[idx];
                    // The text color is derived from the background color, darkened by a 0.50
                    // factor.
                    var forePacked = AppDefaults.darkenedLongInt(backPacked, 0.50);
                    swatch.Background = new SolidColorBrush(PackedToColor(ColorAppearance.colorFromBackLongInt(backPacked, reverse, mono)));
                    text.Foreground = new SolidColorBrush(PackedToColor(ColorAppearance.colorFromForeLongInt(forePacked, reverse, mono)));
                }
                else
                {
                    swatch.Background = new SolidColorBrush(reverse ? Colors.Black : Colors.White);
                    text.Foreground = new SolidColorBrush(reverse ? System.Windows.Media.Color.FromRgb(0xAA, 0xAA, 0xAA) : System.Windows.Media.Color.FromRgb(0x50, 0x50, 0x50));
                }
            }
        }

        /// <summary>
        /// Takes red from bits 0–7, green from 8–15 and blue from 16–23, and ignores the top byte.
        /// For example, 0x102030 gives R=0x30, G=0x20, B=0x10.
        /// </summary>
        static System.Windows.Media.Color PackedToColor(int packed)
        {
            // Packed int is RGB with R in the low byte.
            byte r = (byte)(packed & 0xFF);
            byte g = (byte)((packed >> 8) & 0xFF);
            byte b = (byte)((packed >> 16) & 0xFF);
            return System.Windows.Media.Color.FromRgb(r, g, b);
        }

        #region Color set popovers

        /// <summary>
        /// Only the first call builds anything, so initialTarget matters just once.
        /// OpenColorPopover retargets the popup on each later call, and the popup is parented on
        /// RootCanvas.
        /// </summary>
        void EnsureColorSelectPopup(Button initialTarget)
        {
            if (_colorSelectPopup != null)
                return;
            _colorSelectVC = new ColorSelectVC();
            _colorSelectVC.ColorChanged += ColorSelect_ColorChanged;
            _colorSelectVC.ColorSetNameChanged += ColorSelect_ColorSetNameChanged;
            _colorSelectVC.ColorDialogOpening += ColorSelect_ColorDialogOpening;
            _colorSelectVC.ColorDialogClosed += ColorSelect_ColorDialogClosed;
            _colorSelectPopup = PopupHosting.CreatePopover(
                initialTarget, _colorSelectVC, _colorSelectVC.Chrome, _colorSelectVC.BodyTarget,
                new Thickness(14, 12, 14, 22), PopoverPreferredPlacement.Above);
            _colorSelectPopup.Closed += ColorSelectPopup_Closed;
            RootCanvas.Children.Add(_colorSelectPopup);
        }

        void ColorsPlanetsButton_Click(object sender, RoutedEventArgs e) =>
            OpenColorPopover(ColorsPlanetsButton, ColorSetType.ColorSet_Points);

        void ColorsSignsButton_Click(object sender, RoutedEventArgs e) =>
            OpenColorPopover(ColorsSignsButton, ColorSetType.ColorSet_SignGlyphs);

        void ColorsSignFillsButton_Click(object sender, RoutedEventArgs e) =>
            OpenColorPopover(ColorsSignFillsButton, ColorSetType.ColorSet_SignFills);

        void ColorsAspectsButton_Click(object sender, RoutedEventArgs e) =>
            OpenColorPopover(ColorsAspectsButton, ColorSetType.ColorSet_Aspects);

        /// <summary>
        /// The order matters: the popup must exist before it is retargeted, and colorSetType must
        /// be set before Reload so the popover loads the right category.
        /// </summary>
        void OpenColorPopover(Button source, ColorSetType type)
        {
            EnsureColorSelectPopup(source);
            PopupHosting.UpdateTarget(_colorSelectPopup, source);
            _colorSelectVC.colorSetType = type;
            _colorSelectVC.Reload();
            PopupHosting.OpenDeferred(_colorSelectPopup);
        }

        /// <summary>
        /// Clears StaysOpen in case the popup closed while a color dialog had set it. The captions
        /// are refreshed because the default set may have changed.
        /// </summary>
        void ColorSelectPopup_Closed(object sender, EventArgs e)
        {
            if (_colorSelectPopup != null)
                _colorSelectPopup.StaysOpen = false;
            RefreshColorSetButtonCaptions();
        }

        /// <summary>
        /// Keeps the popover open while its color dialog is in use, so that interacting with the
        /// dialog does not dismiss it.
        /// </summary>
        void ColorSelect_ColorDialogOpening(object sender, EventArgs e)
        {
            if (_colorSelectPopup != null)
                _colorSelectPopup.StaysOpen = true;
        }

        void ColorSelect_ColorDialogClosed(object sender, EventArgs e)
        {
            if (_colorSelectPopup != null)
                _colorSelectPopup.StaysOpen = false;
        }

        /// <summary>
        /// Not routed through Apply, so this runs even while _suppressEvents is set.
        /// </summary>
        void ColorSelect_ColorChanged(object sender, EventArgs e)
        {
            // The popover already mutated the stored color set; persist, re-tint and redraw.
            _defaults.SaveDebounced();
            RetintAndRedraw();
        }

        void ColorSelect_ColorSetNameChanged(object sender, EventArgs e)
        {
            RefreshColorSetButtonCaptions();
            _defaults.SaveDebounced();
            RetintAndRedraw();
        }

        /// <summary>
        /// Each button caption shows the name of the default set in its category.
        /// </summary>
        void RefreshColorSetButtonCaptions()
        {
            ColorsPlanetsButton.Content = _defaults.pointColorSets.nameOfSetDefault;
            ColorsSignsButton.Content = _defaults.signColorSets.nameOfSetDefault;
            ColorsSignFillsButton.Content = _defaults.signFillColorSets.nameOfSetDefault;
            ColorsAspectsButton.Content = _defaults.aspectColorSets.nameOfSetDefault;
        }

        #endregion
    }
}
