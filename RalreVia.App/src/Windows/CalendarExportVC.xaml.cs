/*
 * Lets the user export a dynamic run's future events to an iCalendar (.ics) file, with options for
 * interpretations, alarms and event titles. On load it fills the controls from AppDefaults.shared
 * while the _isLoading guard is set. It then counts the exportable events to enable the save
 * button and sets which fields are enabled. Each option change updates the enabled fields and
 * writes the control values back to the shared defaults. Saving first stores the defaults and
 * builds options from the controls. It then generates the calendar text, and only after that asks
 * for a path and writes the file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Settings;
using Microsoft.Win32;

namespace RalreVia.App.Windows
{
    public partial class CalendarExportVC : UserControl
    {
        /// <summary>
        /// The run whose events are counted and exported; its chart and job names also form the
        /// default file name.
        /// </summary>
        private readonly DynamicRun _dynamicRun;
        /// <summary>
        /// True while LoadDefaults assigns control values, so the change handlers those assignments
        /// fire do not write half-loaded values back to the defaults.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Event count from the last refresh; a count of zero disables the save button.
        /// </summary>
        private int _eventCount;

        public CalendarExportVC(DynamicRun dynamicRun)
        {
            this._dynamicRun = dynamicRun;
            this.InitializeComponent();
            // Items must exist before LoadDefaults sets SelectedIndex, and their order must match
            // the enum values, because CurrentTitleType and CurrentAlarmUnit cast the selected
            // index directly.
            this.ConfigureCombos();
        }

        public FrameworkElement BodyTarget
        {
            get { return this.BodyGrid; }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Defaults load first so that UpdateUi sets enabled states from the loaded values.
            this.LoadDefaults();
            this.RefreshEventCounts();
            this.UpdateUi();
        }

        private void ConfigureCombos()
        {
            foreach (string title in new[] { "Abbreviated", "Full Names", "Fixed Text" })
            {
                this.TitleTypeCombo.Items.Add(title);
            }

            foreach (string unit in new[] { "Mins", "Hours", "Days" })
            {
                this.AlarmUnitsCombo.Items.Add(unit);
            }
        }

        private void LoadDefaults()
        {
            this._isLoading = true;
            try
            {
                AppDefaults defaults = AppDefaults.shared;
                this.IncludeInterpsCheck.IsChecked = defaults.calendarIncludeInterps;
                this.SetNotificationsCheck.IsChecked = defaults.calendarIncludeAlarms;
                // Stored intervals outside 0..99 are clamped, e.g. 150 shows as 99 and -5 as 0.
                this.AlarmIntervalTextBox.Text = ClampAlarmInterval(defaults.calendarAlarmInterval).ToString(CultureInfo.InvariantCulture);
                // Stored indexes are clamped to the three combo items, e.g. 7 selects index 2.
                this.AlarmUnitsCombo.SelectedIndex = ClampIndex(defaults.calendarAlarmUnits, 0, 2);
                this.TitleTypeCombo.SelectedIndex = ClampIndex(defaults.calendarEventTitleType, 0, 2);
                this.TitleTextBox.Text = string.IsNullOrWhiteSpace(defaults.calendarEventTitleText)
                    ? "Astro Event"
                    : defaults.calendarEventTitleText;
            }
            finally
            {
                this._isLoading = false;
            }
        }

        private void RefreshEventCounts()
        {
            this._eventCount = DynamicCalendarExportService.CountExportableEvents(this._dynamicRun, null);
            this.EventsToAddCountText.Text = this._eventCount.ToString(CultureInfo.InvariantCulture);
            this.SaveIcsButton.IsEnabled = this._eventCount > 0;
        }

        private void UpdateUi()
        {
            bool alarmEnabled = this.SetNotificationsCheck.IsChecked == true;
            this.AlarmIntervalTextBox.IsEnabled = alarmEnabled;
            this.AlarmUnitsCombo.IsEnabled = alarmEnabled;

            // The Full Names and abbreviated modes show a disabled sample starting "e.g.". Fixed
            // Text puts the stored title back when the box is blank or still holds a sample.
            switch (this.CurrentTitleType())
            {
                case CalendarEventTitleType.FullNames:
                    this.TitleTextBox.IsEnabled = false;
                    this.TitleTextBox.Text = "e.g. Neptune Square Moon";
                    break;
                case CalendarEventTitleType.FixedText:
                    this.TitleTextBox.IsEnabled = true;
                    if (string.IsNullOrWhiteSpace(this.TitleTextBox.Text) || this.TitleTextBox.Text.StartsWith("e.g.", StringComparison.Ordinal))
                    {
                        this.TitleTextBox.Text = AppDefaults.shared.calendarEventTitleText;
                    }
                    break;
                default:
                    this.TitleTextBox.IsEnabled = false;
                    this.TitleTextBox.Text = "e.g. Tr Nep Sqr Ra Mon";
                    break;
            }
        }

        private void SaveDefaults()
        {
            if (this._isLoading)
            {
                return;
            }

            AppDefaults defaults = AppDefaults.shared;
            defaults.calendarIncludeInterps = this.IncludeInterpsCheck.IsChecked == true;
            defaults.calendarIncludeAlarms = this.SetNotificationsCheck.IsChecked == true;
            defaults.calendarAlarmInterval = this.CurrentAlarmInterval();
            // An index of -1 (nothing selected) is stored as 0.
            defaults.calendarAlarmUnits = this.AlarmUnitsCombo.SelectedIndex < 0 ? 0 : this.AlarmUnitsCombo.SelectedIndex;
            defaults.calendarEventTitleType = this.TitleTypeCombo.SelectedIndex < 0 ? 0 : this.TitleTypeCombo.SelectedIndex;

            // Title text is stored only in Fixed Text mode, so sample text shown in the other
            // modes never overwrites the saved title.
            if (this.CurrentTitleType() == CalendarEventTitleType.FixedText)
            {
                defaults.calendarEventTitleText = string.IsNullOrWhiteSpace(this.TitleTextBox.Text)
                    ? "Astro Event"
                    : this.TitleTextBox.Text.Trim();
            }

            // This runs on every keystroke through the text-changed handlers, so the write goes
            // through SaveDebounced.
            defaults.SaveDebounced(250);
        }

        private DynamicCalendarExportOptions CurrentOptions()
        {
            AppDefaults defaults = AppDefaults.shared;
            // FixedTitle starts from the stored title, or "Astro Event" if that is blank. Live box
            // text replaces it only in Fixed Text mode and only when the text is not blank and not
            // a sample.
            var titleSettings = new CalendarEventTitleSettings
            {
                EventTitleType = this.CurrentTitleType(),
                FixedTitle = string.IsNullOrWhiteSpace(defaults.calendarEventTitleText) ? "Astro Event" : defaults.calendarEventTitleText
            };
            if (titleSettings.EventTitleType == CalendarEventTitleType.FixedText
                && !string.IsNullOrWhiteSpace(this.TitleTextBox.Text)
                && !this.TitleTextBox.Text.StartsWith("e.g.", StringComparison.Ordinal))
            {
                titleSettings.FixedTitle = this.TitleTextBox.Text.Trim();
            }

            return new DynamicCalendarExportOptions
            {
                IncludeInterpretations = this.IncludeInterpsCheck.IsChecked == true,
                AlarmSettings = new CalendarAlarmSettings(
                    this.SetNotificationsCheck.IsChecked == true,
                    this.CurrentAlarmInterval(),
                    this.CurrentAlarmUnit()),
                EventTitleSettings = titleSettings
            };
        }

        private CalendarEventTitleType CurrentTitleType()
        {
            // An index of -1 clamps to 0, the first item.
            return (CalendarEventTitleType)ClampIndex(this.TitleTypeCombo.SelectedIndex, 0, 2);
        }

        private CalendarAlarmUnit CurrentAlarmUnit()
        {
            return (CalendarAlarmUnit)ClampIndex(this.AlarmUnitsCombo.SelectedIndex, 0, 2);
        }

        private int CurrentAlarmInterval()
        {
            // Empty or non-numeric text such as "abc" gives 0, and "250" clamps to 99.
            if (!int.TryParse(this.AlarmIntervalTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int interval))
            {
                return 0;
            }
            return ClampAlarmInterval(interval);
        }

        private void SaveIcsButton_Click(object sender, RoutedEventArgs e)
        {
            // Defaults are stored before anything else, so they persist even if no events exist or
            // the dialog is cancelled.
            this.SaveDefaults();
            DynamicCalendarExportOptions options = this.CurrentOptions();
            var product = new DynamicCalendarProductInfo("Example Vendor", "RalreVia", AppVersion.FullVersion);
            DynamicCalendarExportResult result = DynamicCalendarExportService.CreateICalendar(
                this._dynamicRun,
                options,
                product,
                InterpretationProvider);

            // With nothing to export, the count is taken again so the shown number and the button
            // state match the result.
            if (result.EventCount == 0)
            {
                MessageBox.Show(
                    Window.GetWindow(this),
                    "There are no future dynamic events available to export.",
                    "Send to Calendar",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                this.RefreshEventCounts();
                return;
            }

            string directory = DefaultDirectory();
            // The folder is created before the dialog so that InitialDirectory points at an
            // existing path.
            Directory.CreateDirectory(directory);

            var dialog = new SaveFileDialog
            {
                Title = "Save iCalendar File",
                Filter = "iCalendar File (*.ics)|*.ics|All files (*.*)|*.*",
                InitialDirectory = directory,
                FileName = this.DefaultFileName(),
                AddExtension = true,
                DefaultExt = ".ics",
                OverwritePrompt = true
            };

            Window owner = Window.GetWindow(this);
            // ShowDialog returns false or null on cancel; only true continues.
            if (dialog.ShowDialog(owner) != true)
            {
                return;
            }

            // Appends ".ics" when the chosen name lacks it, e.g. "Chart" becomes "Chart.ics".
            // "Chart.ICS" is kept as is.
            string filePath = EnsureExtension(dialog.FileName, ".ics");
            try
            {
                // UTF8Encoding(false) writes the text without a byte order mark.
                File.WriteAllText(filePath, result.Text, new UTF8Encoding(false));
                // The saved-file prompt needs an owner window, so it is skipped when the control
                // is not hosted in one.
                if (owner != null)
                {
                    SavedFilePrompt.Show(owner, filePath);
                }
            }
            catch (Exception ex)
            {
                // Any write failure is shown with the path and message and is not rethrown.
                MessageBox.Show(
                    owner,
                    "Unable to save calendar file:\n\n" + filePath + "\n\n" + ex.Message,
                    "Unable to Save",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Passed into CreateICalendar to supply interpretation text for each event; returns null
        /// when none is found.
        /// </summary>
        private static string InterpretationProvider(TDynamicEvent dynEvent, DynamicRun dynamicRun)
        {
            return InterpsPopupController.TryGetDynEventInterpText(dynEvent, dynamicRun, out string interpText)
                ? interpText
                : null;
        }

        private string DefaultFileName()
        {
            // The null-conditional steps fall back to "Dynamic Listing", so with no chart or job
            // the name is "Dynamic Listing - Dynamic Listing".
            string chartName = this._dynamicRun.dynReportRun?.radixPosChart?.chart?.StoredChart.NatalDetails.ChartName ?? "Dynamic Listing";
            string jobName = this._dynamicRun.dynReportRun?.dynReportJob?.name ?? "Dynamic Listing";
            return ExportShareService.SanitizeFileName(chartName + " - " + jobName);
        }

        private static string DefaultDirectory()
        {
            return Path.Combine(ExportShareService.DefaultRalreViaDocumentsFolder(), "Dynamic Listings");
        }

        private void TitleTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this._isLoading)
            {
                return;
            }
            // UpdateUi runs before SaveDefaults, so switching into Fixed Text replaces the sample
            // text before the title is read and saved.
            this.UpdateUi();
            this.SaveDefaults();
        }

        private void TitleTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text set by UpdateUi in the other modes also fires this handler; the mode check
            // keeps that sample from being saved.
            if (!this._isLoading && this.CurrentTitleType() == CalendarEventTitleType.FixedText)
            {
                this.SaveDefaults();
            }
        }

        private void OptionsChanged(object sender, RoutedEventArgs e)
        {
            if (this._isLoading)
            {
                return;
            }
            // Updates dependent fields, e.g. alarm interval and units are disabled when
            // notifications are unchecked.
            this.UpdateUi();
            this.SaveDefaults();
        }

        private void AlarmIntervalTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!this._isLoading)
            {
                // The text is saved through CurrentAlarmInterval, so partial or invalid input
                // stores 0 until corrected.
                this.SaveDefaults();
            }
        }

        private void AlarmIntervalTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Rewrites the box with the parsed, clamped value, e.g. "abc" becomes "0" and "120"
            // becomes "99".
            this.AlarmIntervalTextBox.Text = this.CurrentAlarmInterval().ToString(CultureInfo.InvariantCulture);
        }

        private static int ClampAlarmInterval(int value)
        {
            return Math.Clamp(value, 0, 99);
        }

        private static int ClampIndex(int value, int min, int max)
        {
            return Math.Clamp(value, min, max);
        }

        private static string EnsureExtension(string filePath, string extension)
        {
            // The extension check ignores case.
            return string.Equals(Path.GetExtension(filePath), extension, StringComparison.OrdinalIgnoreCase)
                ? filePath
                : filePath + extension;
        }
    }
}
