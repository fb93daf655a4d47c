/*
 * Holds two WPF binding converters. The first turns an int colour value into a frozen brush
 * through the app's colour settings. The second receives a selected chart and the current page
 * type, and returns either that chart's title or the brush to draw it with, depending on whether
 * the parameter is "Foreground".
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RalreVia.App.Converters
{
    public class LongIntToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed int is converted, and any other value, null included, yields black. The
            // reverse-video and monochrome settings are read on each call, so a new binding
            // evaluation uses their current values.
            if (value is int)
            {
                var brush = new SolidColorBrush(
                    RalreVia.Rendering.Wheels.WheelColor.FromLongInt(
                        RalreVia.Common.Colors.ColorAppearance.colorFromForeLongInt(
                            (int)value,
                            RalreVia.Common.Settings.AppDefaults.shared.defReverseVideo,
                            RalreVia.Common.Settings.AppDefaults.shared.monochromeOverrideIsOn)));
                // Freezing makes the brush immutable, so it can be shared across threads without
                // change tracking.
                brush.Freeze();
                return brush;
            }
            return System.Windows.Media.Brushes.Black;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class SelectedChartTitleConverter : IMultiValueConverter
    {
        /// <summary>
        /// These are expression-bodied, so the theme resource is looked up again on each access. A
        /// missing key, or a resource that is not a SolidColorBrush, falls back to frozen black.
        /// </summary>
        private static SolidColorBrush NormalBrush => ThemeBrush("Theme.TextPrimary");
        private static SolidColorBrush DisabledBrush => ThemeBrush("Theme.TextDisabled");

        private static SolidColorBrush ThemeBrush(string key)
        {
            return System.Windows.Application.Current?.TryFindResource(key) as SolidColorBrush
                ?? FrozenBrush(System.Windows.Media.Colors.Black);
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Without a SelectedChart in the first slot, the converter returns the normal brush in
            // foreground mode and an empty title otherwise.
            if (values.Length == 0 || values[0] is not RalreVia.Common.ChartFiles.SelectedChart selectedChart)
            {
                return parameter as string == "Foreground" ? NormalBrush : "";
            }

            var pageType = values.Length > 1 && values[1] is RalreVia.App.Controls.PageTypeMainView currentPageType
                ? currentPageType
                : RalreVia.App.Controls.PageTypeMainView.PageType_Unknown;
            // Clamped to at least 1, so a zero count still treats index 0 as both the first and
            // the last chart.
            var chartCount = System.Math.Max(1, AppController.shared.numChartsSelected);
            var isNotInGrid = IsNotInGrid(selectedChart, pageType, chartCount);

            if (parameter as string == "Foreground")
            {
                return isNotInGrid ? DisabledBrush : NormalBrush;
            }

            return TitleFor(selectedChart, pageType, chartCount);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static string TitleFor(
            RalreVia.Common.ChartFiles.SelectedChart selectedChart,
            RalreVia.App.Controls.PageTypeMainView pageType,
            int chartCount)
        {
            var selectionIndex = selectedChart.selectionIndex;
            var ranking = selectionIndex + 1;

            // Dial pages use the ring name, and so does an unknown page type, which is used when
            // the second value is missing; an empty ring name falls back to "Chart".
            if (pageType == RalreVia.App.Controls.PageTypeMainView.PageType_Dial ||
                pageType == RalreVia.App.Controls.PageTypeMainView.PageType_Unknown)
            {
                var ringName = RalreVia.Rendering.ChartWheelView.RingNameForRingIndex(selectionIndex, chartCount);
                if (ringName.Length == 0)
                {
                    ringName = "Chart";
                }
                return $"{ranking} - {ringName}";
            }

            // With chartCount 3, index 0 gives "1 - Across Grid", index 2 gives "3 - Down Grid"
            // and index 1 gives "2 - Not in Grid". With one chart, index 0 is tested first and
            // gives "1 - Chart".
            if (selectedChart.selectionIndex == 0)
            {
                return chartCount == 1
                    ? $"{ranking} - Chart"
                    : $"{ranking} - Across Grid";
            }
            if (selectedChart.selectionIndex == chartCount - 1)
            {
                return $"{ranking} - Down Grid";
            }
            return $"{ranking} - Not in Grid";
        }

        private static bool IsNotInGrid(
            RalreVia.Common.ChartFiles.SelectedChart selectedChart,
            RalreVia.App.Controls.PageTypeMainView pageType,
            int chartCount)
        {
            // Only grid pages grey a title out, so other non-dial page types can show "Not in
            // Grid" in the normal brush.
            return pageType == RalreVia.App.Controls.PageTypeMainView.PageType_Grid
                && selectedChart.selectionIndex != 0
                && selectedChart.selectionIndex != chartCount - 1;
        }

        private static SolidColorBrush FrozenBrush(System.Windows.Media.Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
