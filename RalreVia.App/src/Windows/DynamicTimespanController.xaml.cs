/*
 * A modal WPF window edits a dynamic time span on a cloned working copy and copies the edits back
 * to the original object only when Save is pressed. Setting the timeSpan property stores the
 * original, clones it and refreshes the controls. The Loaded handler fills the four popups and
 * refreshes again, because SetFields does nothing before the window is loaded. Selection handlers
 * and the fixed-date field write into the working copy, guarded by _isLoading so that the code's
 * own control updates are not read back. Cancel, Escape or closing the window leave the original
 * untouched.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using RalreVia.Common;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dynamic;

namespace RalreVia.App.Windows
{
    public partial class DynamicTimespanController : Window
    {
        /// <summary>
        /// Caller's object, written to only in actionSave.
        /// </summary>
        private RalreVia.Common.Dynamic.TimeSpan _timeSpan;
        /// <summary>
        /// Clone that the controls edit; it is null when timeSpan is set to null, which makes every
        /// handler return early.
        /// </summary>
        private RalreVia.Common.Dynamic.TimeSpan _timeSpanWorking;
        /// <summary>
        /// True while the code itself fills controls, so selection-changed handlers ignore the
        /// events this raises.
        /// </summary>
        private bool _isLoading;

        public bool runModal { get; set; }

        public RalreVia.Common.Dynamic.TimeSpan timeSpan
        {
            get => _timeSpan;
            set
            {
                _timeSpan = value;
                // Cloning keeps edits off the caller's object until Save.
                _timeSpanWorking = value?.Clone();
                SetFields();
            }
        }

        public DynamicTimespanController()
        {
            InitializeComponent();
            Loaded += DynamicTimespanController_Loaded;
        }

        /// <summary>
        /// Returns true only if the window closed with DialogResult true, which only actionSave
        /// sets; the passed object is then changed in place.
        /// </summary>
        public static bool ShowDialogFor(System.Windows.Window owner, RalreVia.Common.Dynamic.TimeSpan timeSpan)
        {
            var window = new DynamicTimespanController
            {
                Owner = owner,
                timeSpan = timeSpan
            };
            return window.ShowDialog() == true;
        }

        private void DynamicTimespanController_Loaded(object sender, RoutedEventArgs e)
        {
            _isLoading = true;
            try
            {
                popupAdjustByUnit.ItemsSource = DynamicConstants.TimeAdjustUnitNames;
                popupStartOf.ItemsSource = DynamicConstants.TimeStartUnitNames;
                // Only the first three duration units are offered, so SetFields clamps the index
                // to 2, e.g. a stored unit of 4 shows as index 2.
                popupDurationUnit.ItemsSource = DynamicConstants.DurationUnitNames.Take(3).ToList();
                // Selected indexes are cast straight to TimeSpanBaseDateType, so this order must
                // match that enum's values.
                popupBaseDate.ItemsSource = new[] { "Current Date", "Specified Date", "Chart Date" };
            }
            finally
            {
                _isLoading = false;
            }
            SetFields();
        }

        private void SetFields()
        {
            // The timeSpan setter can run before the window is shown, so this returns early and
            // the Loaded handler calls it again.
            if (!IsLoaded || _timeSpanWorking == null) return;
            _isLoading = true;
            try
            {
                popupStartOf.SelectedIndex = (int)_timeSpanWorking.startOfUnit;
                popupAdjustByUnit.SelectedIndex = (int)_timeSpanWorking.adjustUnits;
                popupDurationUnit.SelectedIndex = Math.Min((int)_timeSpanWorking.durationUnits, 2);
                popupBaseDate.SelectedIndex = (int)_timeSpanWorking.baseDateType;
                textFieldFixedDate.Text = _timeSpanWorking.specifiedCalendarDate.dateAsString();
                textFieldFixedDate.Visibility = _timeSpanWorking.baseDateType == TimeSpanBaseDateType.TimeSpanBaseDate_UseSpecifiedDate
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                textFieldAdjustAmount.Text = _timeSpanWorking.adjustAmount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                textFieldDurationAmount.Text = _timeSpanWorking.duration.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            finally
            {
                _isLoading = false;
            }
        }

        private void actionCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void actionSave(object sender, RoutedEventArgs e)
        {
            // Text boxes are read only here and on base-date change; unparseable text keeps the
            // previous amount. gotoStartOf and thenAdjust are set to true whatever the earlier
            // values.
            if (_timeSpan != null && _timeSpanWorking != null)
            {
                _timeSpanWorking.duration = ParseInt(textFieldDurationAmount.Text, _timeSpanWorking.duration);
                _timeSpanWorking.adjustAmount = ParseInt(textFieldAdjustAmount.Text, _timeSpanWorking.adjustAmount);

                _timeSpan.baseDateType = _timeSpanWorking.baseDateType;
                _timeSpan.specifiedEventDetails = _timeSpanWorking.specifiedEventDetails;
                _timeSpan.durationUnits = _timeSpanWorking.durationUnits;
                _timeSpan.duration = _timeSpanWorking.duration;
                _timeSpan.gotoStartOf = true;
                _timeSpan.startOfUnit = _timeSpanWorking.startOfUnit;
                _timeSpan.thenAdjust = true;
                _timeSpan.adjustUnits = _timeSpanWorking.adjustUnits;
                _timeSpan.adjustAmount = _timeSpanWorking.adjustAmount;
            }

            // Reports success even when no time span was set.
            DialogResult = true;
            Close();
        }

        private void actionSelectStartOf(object sender, RoutedEventArgs e)
        {
            if (_isLoading || _timeSpanWorking == null || popupStartOf.SelectedIndex < 0) return;
            _timeSpanWorking.startOfUnit = (TTimeAdjustUnits)popupStartOf.SelectedIndex;
        }

        private void actionSelectAdjustBy(object sender, RoutedEventArgs e)
        {
            if (_isLoading || _timeSpanWorking == null || popupAdjustByUnit.SelectedIndex < 0) return;
            _timeSpanWorking.adjustUnits = (TTimeAdjustUnits)popupAdjustByUnit.SelectedIndex;
        }

        private void actionSelectDurationUnit(object sender, RoutedEventArgs e)
        {
            if (_isLoading || _timeSpanWorking == null || popupDurationUnit.SelectedIndex < 0) return;
            _timeSpanWorking.durationUnits = (TDurationUnits)popupDurationUnit.SelectedIndex;
        }

        private void actionSelectDateType(object sender, RoutedEventArgs e)
        {
            if (_isLoading || _timeSpanWorking == null || popupBaseDate.SelectedIndex < 0) return;
            _timeSpanWorking.baseDateType = (TimeSpanBaseDateType)popupBaseDate.SelectedIndex;
            // Typed amounts are saved before SetFields rewrites both text boxes from the working
            // copy; otherwise unsaved typing would be lost.
            _timeSpanWorking.duration = ParseInt(textFieldDurationAmount.Text, _timeSpanWorking.duration);
            _timeSpanWorking.adjustAmount = ParseInt(textFieldAdjustAmount.Text, _timeSpanWorking.adjustAmount);
            SetFields();
        }

        private void textFieldFixedDate_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_timeSpanWorking == null) return;
            // The time is forced to 00:00:01 and the text is rewritten in the date's own format,
            // so the field shows what was stored.
            var date = new ETDateTime();
            date.setFromDateString(textFieldFixedDate.Text);
            date.Hour = 0;
            date.Minute = 0;
            date.Second = 1;
            textFieldFixedDate.Text = date.dateAsString();
            _timeSpanWorking.specifiedCalendarDate = date;
        }

        private static int ParseInt(string text, int fallback)
        {
            // Integer style allows surrounding whitespace and a leading sign, so " -3" gives -3,
            // while "1.5" or an empty string returns the fallback.
            return int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : fallback;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape takes the same path as the Cancel button.
            if (e.Key == Key.Escape)
            {
                actionCancel(sender, e);
            }
        }
    }
}
