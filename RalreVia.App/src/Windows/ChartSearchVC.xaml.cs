/*
 * A WPF panel that builds a chart search out of one or more conditions. Each condition is either a
 * details criterion (name, place, comments, date, latitude, longitude or chart type) or an astro
 * criterion (sign, house, aspect or speed). On Loaded it refills every control from AppDefaults,
 * restores the last saved criteria group and makes sure the default search location is in the MRU
 * list. User edits go through actionReplace, which builds a criterion from the visible fields,
 * stores it at searchCriterionIndex and then reloads the menu, fields and criteria lines from the
 * group. suppressUpdate and isSwitchingTabs stop the change handlers from writing back changes
 * that the code makes to controls itself. Searching saves the group and hands copies of it and of
 * the first MRU location to searchHandler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.ChartSearch;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows
{
    /// <summary>
    /// Interaction logic for ChartSearchVC.xaml
    /// </summary>
    public partial class ChartSearchVC : UserControl
    {
        /// <summary>
        /// Called by ActionSearch with a Copy() of the prepared group and a Clone() of the first
        /// MRU location. When it is null, the search is still saved and recorded as latest used,
        /// but nothing runs it.
        /// </summary>
        public Action<ChartSearchCriteriaGroup, SearchLocations> searchHandler { get; set; }

        /// <summary>
        /// Raised by ResizeForCriteriaCount after the control's height changes, so a host can
        /// resize itself to fit.
        /// </summary>
        public event EventHandler ContentResized;

        private const bool kReplaceWithButton = false;
        /// <summary>
        /// Height of the control when one criterion line is shown. Each further line adds
        /// kCriteriaLineHeight, so three lines give 272 + 2 × 21 = 314.
        /// </summary>
        private const double kBaseViewHeight = 272.0;
        private const double kCriteriaLineHeight = 21.0;
        /// <summary>
        /// Fixed canvas top of the criteria box. Only the search location canvas below it moves
        /// when lines are added.
        /// </summary>
        private const double kCriteriaBoxTop = 208.0;
        private const double kSearchLocationTop = 238.0;

        /// <summary>
        /// Rebuilt on Loaded from the charts root folder. It is the fallback when the MRU list is
        /// empty and the start folder for the folder and file dialogs.
        /// </summary>
        private SearchLocations defaultSearchLocation = new SearchLocations();
        /// <summary>
        /// Reassigned from the shared instance again on Loaded. Every location menu and label reads
        /// this object, and locations[0] is the one a search uses.
        /// </summary>
        private MRUSearchLocations mruSearchLocations = MRUSearchLocations.sharedInstance;
        /// <summary>
        /// Filled by populatePopupWithAspects. indexOfAspectDef and BuildAspectCriterion look
        /// aspects up here, so the aspect popup must be populated before either runs.
        /// </summary>
        private TAspectSet aspectSetAll = new TAspectSet();

        /// <summary>
        /// The group being edited. Its criteria and nestingAndBooleanTypes lists are indexed in
        /// parallel by searchCriterionIndex.
        /// </summary>
        private ChartSearchCriteriaGroup searchCriteriaGroup = new ChartSearchCriteriaGroup();
        /// <summary>
        /// Recently used searches that ActionMRUList lists. ActionSearch and mruItemSelected move
        /// an entry to latest, and "Clear Recently Used" empties the list.
        /// </summary>
        private readonly ChartSearchesList chartSearchesList = new ChartSearchesList();

        /// <summary>
        /// Working details criterion. After setFieldsFromCriterionAtIndex it refers to the group's
        /// own criterion object. The Build methods write its searchParameters and return a Copy(),
        /// which then replaces that entry in the group.
        /// </summary>
        private ChartDetailsSearchCriterion detailsCriterion = new ChartDetailsSearchCriterion();
        /// <summary>
        /// Working astro criterion. It is used the same way as detailsCriterion, and its
        /// criterionType backs astroSearchType.
        /// </summary>
        private ChartAstroSearchCriterion astroCriterion = new ChartAstroSearchCriterion();

        /// <summary>
        /// Index of the condition being edited. The mouse handler, ActionAdd and ActionRemove keep
        /// it within 0..criteriaCount-1, and actionReplace and the AND/OR and NOT actions index
        /// both group lists with it.
        /// </summary>
        private int searchCriterionIndex;
        /// <summary>
        /// True only while the chartSearchType setter runs. The tab, text and generic change
        /// handlers ignore the check and visibility changes the setter causes.
        /// </summary>
        private bool isSwitchingTabs;
        /// <summary>
        /// True while controls are filled from stored values (Loaded,
        /// setFieldsFromCriterionAtIndex, updateCriterionSelectionMenu). Handlers that see it skip
        /// actionReplace, so a programmatic change does not overwrite the criterion being loaded.
        /// </summary>
        private bool suppressUpdate;

        /// <summary>
        /// The getter reads BtnAstro alone, and an indeterminate (null) state counts as Details.
        /// The setter checks exactly one of the two buttons, shows only the matching tab view and
        /// saves the choice as an int.
        /// </summary>
        private ChartSearchType chartSearchType
        {
            get => (BtnAstro.IsChecked ?? false) ? ChartSearchType.ChartSearchType_Astro : ChartSearchType.ChartSearchType_Details;
            set
            {
                // Set before the toggle and visibility changes, which can raise change handlers,
                // and cleared only after the value is saved.
                isSwitchingTabs = true;
                BtnDetails.IsChecked = value == ChartSearchType.ChartSearchType_Details;
                BtnAstro.IsChecked = value == ChartSearchType.ChartSearchType_Astro;
                TabViewDetails.Visibility = value == ChartSearchType.ChartSearchType_Details ? Visibility.Visible : Visibility.Collapsed;
                TabViewAstro.Visibility = value == ChartSearchType.ChartSearchType_Astro ? Visibility.Visible : Visibility.Collapsed;
                AppDefaults.shared.chartSearchType = (int)value;
                AppDefaults.shared.SaveDebounced();
                isSwitchingTabs = false;
            }
        }

        /// <summary>
        /// Stored as an int in detailsCriterion.criterionType. It therefore follows whichever
        /// object detailsCriterion currently refers to, including a group entry after
        /// setFieldsFromCriterionAtIndex.
        /// </summary>
        private ChartDetailsSearchCriterionType detailsSearchType
        {
            get => (ChartDetailsSearchCriterionType)detailsCriterion.criterionType;
            set
            {
                detailsCriterion.criterionType = (int)value;
            }
        }

        /// <summary>
        /// Same scheme as detailsSearchType, backed by astroCriterion.criterionType.
        /// </summary>
        private ChartAstroSearchCriterionType astroSearchType
        {
            get => (ChartAstroSearchCriterionType)astroCriterion.criterionType;
            set
            {
                astroCriterion.criterionType = (int)value;
            }
        }

        /// <summary>
        /// Controls are filled in ChartSearchVC_Loaded, not here.
        /// </summary>
        public ChartSearchVC()
        {
            InitializeComponent();
            Loaded += ChartSearchVC_Loaded;
        }

        /// <summary>
        /// Rebuilds the criteria text lines, which read defReverseVideo on every rebuild, so
        /// calling this after a settings change updates their colours.
        /// </summary>
        public void invalidateAppearance()
        {
            updateCriteriaLabel();
        }

        /// <summary>
        /// WPF can raise Loaded more than once, for example when the control is re-added to a
        /// visual tree. The flag check only stops re-entry while this method runs, so each later
        /// Loaded repeats the full restore.
        /// </summary>
        private void ChartSearchVC_Loaded(object sender, RoutedEventArgs e)
        {
            if (suppressUpdate)
            {
                return;
            }

            // Keeps the control changes below from reaching actionReplace while the panel is still
            // half filled.
            suppressUpdate = true;

            // New working criteria that carry only the sub-types saved last time; their parameters
            // come from the group restored later.
            detailsCriterion = new ChartDetailsSearchCriterion
            {
                criterionType = AppDefaults.shared.chartDetailsSearchCriterionType
            };

            astroCriterion = new ChartAstroSearchCriterion
            {
                criterionType = AppDefaults.shared.chartAstroSearchCriterionType
            };

            // Raw text as last typed. A null preference becomes an empty field.
            TextNameString.Text = AppDefaults.shared.chartSearchName ?? "";
            TextPlaceString.Text = AppDefaults.shared.chartSearchPlace ?? "";
            TextCommentsString.Text = AppDefaults.shared.chartSearchComments ?? "";
            TextFromDate.Text = AppDefaults.shared.chartSearchFromDate ?? "";
            TextToDate.Text = AppDefaults.shared.chartSearchToDate ?? "";
            TextFromLat.Text = AppDefaults.shared.chartSearchFromLat ?? "";
            TextToLat.Text = AppDefaults.shared.chartSearchToLat ?? "";
            TextFromLon.Text = AppDefaults.shared.chartSearchFromLon ?? "";
            TextToLon.Text = AppDefaults.shared.chartSearchToLon ?? "";

            // The popups must be filled before the saved selections below can be matched against
            // their item values.
            PopulateChartTypes();
            repopulatePointsPopups();
            populatePopupWithSigns(PopupSigns);
            populatePopupWithHouses(PopupHouses);
            populatePopupWithAspects(PopupAspects);
            populatePopupWithSpeeds(PopupSpeed);

            // Saved tags are clamped between the lowest allowed value and the last item's value. A
            // saved sign tag of 0 therefore selects tag 1. The upper bound assumes item values
            // rise in list order.
            SelectComboByValue(PopupSigns, Constrain(AppDefaults.shared.chartSearchSignTag, 1, LastValue(PopupSigns)));
            SelectComboByValue(PopupHouses, Constrain(AppDefaults.shared.chartSearchHouseTag, 1, LastValue(PopupHouses)));
            SelectComboByValue(PopupAspects, Constrain(AppDefaults.shared.chartSearchAspectTag, 1, LastValue(PopupAspects)));
            // Speed values start at 0 because populatePopupWithSpeeds uses array positions.
            SelectComboByValue(PopupSpeed, Constrain(AppDefaults.shared.chartSearchSpeedTag, 0, LastValue(PopupSpeed)));

            // The saved sub-type doubles as the tab index. A stored 9 with 7 tabs is clamped to 6.
            int criterionID = Constrain((int)detailsSearchType, 0, TabViewDetails.Items.Count - 1);
            int astroID = Constrain((int)astroSearchType, 0, TabViewAstro.Items.Count - 1);

            TabViewDetails.SelectedIndex = criterionID;
            TabViewAstro.SelectedIndex = astroID;

            // A negative index means the default location is not yet in the MRU list. Adding it
            // gives the location menu and label at least one entry.
            mruSearchLocations = MRUSearchLocations.sharedInstance;
            defaultSearchLocation = DefaultSearchLocation();
            if (mruSearchLocations.indexOfMRULocation(defaultSearchLocation) < 0)
            {
                mruSearchLocations.setMRULocation(defaultSearchLocation);
            }
            updateSearchLocationLabel();

            // Replaces the group and loads its first criterion into the fields, which also sets
            // chartSearchType to that criterion's kind.
            restoreLastSearch();

            // Runs after restoreLastSearch, so the saved Details/Astro choice wins over the kind
            // of the first restored criterion. Values outside 0..1 are clamped.
            chartSearchType = (ChartSearchType)Constrain(AppDefaults.shared.chartSearchType, 0, 1);

            // updateCriterionSelectionMenu runs again with the flag cleared. It sets
            // suppressUpdate itself while it fills controls.
            suppressUpdate = false;
            updateCriterionSelectionMenu();
        }

        /// <summary>
        /// Uses the charts root folder of the default chart file path. When that is blank or
        /// whitespace, it uses a RalreVia folder under Documents instead.
        /// </summary>
        private static SearchLocations DefaultSearchLocation()
        {
            string chartRoot = MRUChartFiles.chartsRootFolder(AppDefaults.shared.defChartFilePath);

            if (string.IsNullOrWhiteSpace(chartRoot))
            {
                chartRoot = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "RalreVia");
            }

            var locations = new SearchLocations();

            // paths and titles are parallel lists, so each path gets its short display title at
            // the same position.
            locations.paths.Add(chartRoot);
            locations.titles.Add(MRUChartFiles.briefDisplayPath(chartRoot));

            return locations;
        }
        /// <summary>
        /// Builds five check boxes tagged 0 to 4. A box starts checked when its tag is in the saved
        /// list, and types 0, 1 and 2 are used when nothing is saved.
        /// </summary>
        private void PopulateChartTypes()
        {
            StackChartTypes.Children.Clear();
            // The saved list only decides which boxes start checked. The boxes are recreated on
            // every call.
            var selected = AppDefaults.shared.chartSearchChartTypes ?? new List<int> { 0, 1, 2 };

            for (int i = 0; i <= 4; ++i)
            {
                var box = new CheckBox
                {
                    Content = PointTables.EventTypeName[i],
                    Tag = i,
                    Margin = new Thickness(0, 0, 16, 4),
                    VerticalAlignment = VerticalAlignment.Center,
                    IsChecked = selected.Contains(i)
                };
                // Handlers are attached after IsChecked is set in the initializer, so the initial
                // state does not trigger actionReplace.
                box.Checked += ChartTypes_Changed;
                box.Unchecked += ChartTypes_Changed;
                StackChartTypes.Children.Add(box);
            }
        }
        /// <summary>
        /// Each item's value is the point's position in pointsDefaultDisplayed, not an identifier.
        /// PointDefinitionAtIndex turns it back into a point, so the list must not change between
        /// filling and reading.
        /// </summary>
        private void populatePopupWithRadixPoints(ComboBox popup)
        {
            popup.Items.Clear();

            var points = TChartPointSets.shared.pointsDefaultDisplayed;

            for (int i = 0; i < points.Count; ++i)
            {
                // The value i is a position; indexOfPointDef maps a stored point back to the same
                // kind of position.
                popup.Items.Add(new OptionItem<int>(points[i].getNoTheNameFull(), i));
            }

            if (popup.Items.Count > 0)
            {
                popup.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Refills all five point popups and reselects each saved position, clamped to 0..last
        /// position. If the point list shrank, a saved position past the end selects the last
        /// point.
        /// </summary>
        private void repopulatePointsPopups()
        {
            populatePopupWithRadixPoints(PopupPointsForSigns);
            SelectComboByValue(PopupPointsForSigns,
                Constrain(AppDefaults.shared.chartSearchSignPointsTag, 0,
                LastValue(PopupPointsForSigns)));

            populatePopupWithRadixPoints(PopupPointsForHouses);
            SelectComboByValue(PopupPointsForHouses,
                Constrain(AppDefaults.shared.chartSearchHousePointsTag, 0,
                LastValue(PopupPointsForHouses)));

            populatePopupWithRadixPoints(PopupPoint1ForAspects);
            SelectComboByValue(PopupPoint1ForAspects,
                Constrain(AppDefaults.shared.chartSearchAspectPoints1Tag, 0,
                LastValue(PopupPoint1ForAspects)));
            populatePopupWithRadixPoints(PopupPoint2ForAspects);
            SelectComboByValue(PopupPoint2ForAspects,
                Constrain(AppDefaults.shared.chartSearchAspectPoints2Tag, 0,
                LastValue(PopupPoint2ForAspects)));

            populatePopupWithRadixPoints(PopupPointsForSpeed);
            SelectComboByValue(PopupPointsForSpeed,
                Constrain(AppDefaults.shared.chartSearchSpeedPointsTag, 0,
                LastValue(PopupPointsForSpeed)));
        }

        /// <summary>
        /// Item values are the tags from signNamesAndTags, not positions, so selection and reading
        /// use those tags.
        /// </summary>
        private static void populatePopupWithSigns(ComboBox popup)
        {
            popup.Items.Clear();
            foreach (var item in ChartAstroSearchCriterion.signNamesAndTags())
            {
                var (tag, name) = item;
                popup.Items.Add(new OptionItem<int>(name, tag));
            }
            // Selects tag 1, or the first item when no item has tag 1.
            SelectComboByValue(popup, 1);
        }

        private static void populatePopupWithHouses(ComboBox popup)
        {
            popup.Items.Clear();
            foreach (var item in ChartAstroSearchCriterion.houseNamesAndTags())
            {
                var (tag, name) = item;
                popup.Items.Add(new OptionItem<int>(name, tag));
            }
            SelectComboByValue(popup, 1);
        }

        /// <summary>
        /// Rebuilds aspectSetAll from a clone of the shared default set, or an empty set, plus the
        /// minor aspects. Every longitude aspect is switched on. Each item holds a new TAspectDefn,
        /// and its Tag is the AspectID, so ValueAsInt gives the ID, not the position.
        /// </summary>
        private void populatePopupWithAspects(ComboBox popup)
        {
            popup.Items.Clear();

            // Cloning leaves the shared default set untouched by the setIsOn calls below.
            aspectSetAll = RalreVia.Common.Aspects.Aspects.shared.defaultAspectSet?.Clone() ?? new TAspectSet();
            aspectSetAll.addMinorAspectsFromDicts(TAspectSet.minorAspectDicts);

            foreach (TAspectDefn aspectDefn in aspectSetAll.AspectRecsLongitude)
            {
                aspectDefn.setIsOn(true);
                // Items are added in AspectRecsLongitude order. That is why indexOfAspectDef can
                // return a list position and use it directly as the popup's SelectedIndex.
                popup.Items.Add(new OptionItem<TAspectDefn>(
                    RalreVia.Common.Aspects.Aspects.aspectNameAsVerb(aspectDefn.Name),
                    new TAspectDefn(aspectDefn.AspectDefn),
                    (int)aspectDefn.AspectID));
            }

            if (popup.Items.Count > 0)
            {
                popup.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Item values are positions in speedCategoryNames, starting at 0. BuildSpeedCriterion
        /// stores that position as the speed parameter.
        /// </summary>
        private static void populatePopupWithSpeeds(ComboBox popup)
        {
            popup.Items.Clear();
            string[] speedCategories = ChartAstroSearchCriterion.speedCategoryNames;
            for (int i = 0; i < speedCategories.Length; i++)
            {
                popup.Items.Add(new OptionItem<int>(speedCategories[i], i));
            }
            SelectComboByValue(popup, 0);
        }

        /// <summary>
        /// Records the details sub-type chosen by tab index, saves it and turns the current
        /// condition into that sub-type.
        /// </summary>
        private void TabViewDetails_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so selectors nested in the tab pages
            // also arrive here. Only the TabControl's own change, outside programmatic updates, is
            // handled.
            if (sender != e.OriginalSource || suppressUpdate || isSwitchingTabs) { return; }

            // A SelectedIndex of -1, meaning no tab is selected, is treated as tab 0.
            detailsSearchType = (ChartDetailsSearchCriterionType)Math.Max(0, TabViewDetails.SelectedIndex);
            AppDefaults.shared.chartDetailsSearchCriterionType = (int)detailsSearchType;
            AppDefaults.shared.SaveDebounced();
            actionReplace();
        }

        private void TabViewAstro_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender != e.OriginalSource || suppressUpdate || isSwitchingTabs) { return; }

            astroSearchType = (ChartAstroSearchCriterionType)Math.Max(0, TabViewAstro.SelectedIndex);
            AppDefaults.shared.chartAstroSearchCriterionType = (int)astroSearchType;
            AppDefaults.shared.SaveDebounced();
            actionReplace();
        }

        /// <summary>
        /// Generic change handler. Outside programmatic updates it rebuilds the current condition
        /// from the fields.
        /// </summary>
        private void AnyControlChanged(object sender, EventArgs e)
        {
            if (suppressUpdate || isSwitchingTabs) { return; }
            actionReplace();
        }

        /// <summary>
        /// Unlike the other handlers this checks only suppressUpdate, so check box changes during a
        /// tab switch still call actionReplace.
        /// </summary>
        private void ChartTypes_Changed(object sender, RoutedEventArgs e)
        {
            if (suppressUpdate) { return; }
            actionReplace();
        }

        /// <summary>
        /// On leaving a text box, normalises its text first and then stores the condition, so the
        /// stored criterion is built from the formatted text.
        /// </summary>
        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox box || suppressUpdate || isSwitchingTabs) { return; }
            FormatTextField(box);
            actionReplace();
        }

        /// <summary>
        /// Enter applies a text box the same way as losing focus. This path does not check
        /// suppressUpdate or isSwitchingTabs.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is TextBox box)
                {
                    FormatTextField(box);
                    actionReplace();
                    // Marks Enter as handled so it goes no further once the condition is updated.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Picks the parser from the control's Name. Other fields, such as name, place and
        /// comments, are left as typed.
        /// </summary>
        private static void FormatTextField(TextBox field)
        {
            switch (field.Name)
            {
                case "TextFromDate":
                case "TextToDate":
                    {
                        // Date fields are reparsed and rewritten even when empty, so a blank date
                        // shows whatever dateAsString returns for a freshly built ETDateTime.
                        var dateTime = new ETDateTime();
                        dateTime.setFromDateString(field.Text);
                        field.Text = dateTime.dateAsString();
                        break;
                    }

                case "TextFromLat":
                case "TextToLat":
                    // Latitude and longitude are rewritten only when text is present, so an empty
                    // bound stays empty and later reads as the default 0.
                    if (field.Text.Length > 0)
                    {
                        var place = new ETPlace();
                        place.setFromLatLongString(field.Text, LatLongType.LatLong_Latitude);
                        field.Text = place.latAsString();
                    }
                    break;

                case "TextFromLon":
                case "TextToLon":
                    if (field.Text.Length > 0)
                    {
                        var place = new ETPlace();
                        place.setFromLatLongString(field.Text, LatLongType.LatLong_Longitude);
                        field.Text = place.longAsString();
                    }
                    break;
            }
        }

        /// <summary>
        /// Blank or whitespace text returns defValue without parsing. Other text is parsed as a
        /// latitude through ETPlace and its Lati is returned.
        /// </summary>
        private double geoLatFromString(string value, double defValue)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return defValue;
            }

            var place = new ETPlace();
            place.setFromLatLongString(value, LatLongType.LatLong_Latitude);
            return place.Lati;
        }

        /// <summary>
        /// Narrowed to float for ETPlace.stringFromLat, so the shown text has float precision.
        /// </summary>
        private string geoLatToString(double value)
        {
            return ETPlace.stringFromLat((float)value);
        }

        private double geoLonFromString(string value, double defValue)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return defValue;
            }

            var place = new ETPlace();
            place.setFromLatLongString(value, LatLongType.LatLong_Longitude);
            return place.Longi;
        }

        private string geoLonToString(double value)
        {
            return ETPlace.stringFromLon((float)value);
        }

        /// <summary>
        /// Finds the position of a matching point in the displayed list with isSamePoint. A point
        /// that is not listed maps to position 0, so the first point gets selected.
        /// </summary>
        private int indexOfPointDef(TChartPointDefinition pointDef)
        {
            int index = TChartPointSets.shared.pointsDefaultDisplayed
                .FindIndex(point => point.isSamePoint(pointDef));

            // FindIndex returns -1 when nothing matches.
            return index >= 0 ? index : 0;
        }

        /// <summary>
        /// Linear search by AspectID through the same list the aspect popup was filled from. An
        /// unknown ID returns position 0.
        /// </summary>
        private int indexOfAspectDef(TAspectDefn aspectDef)
        {
            for (int i = 0; i < aspectSetAll.AspectRecsLongitude.Count; i++)
            {
                if (aspectSetAll.AspectRecsLongitude[i].AspectID == aspectDef.AspectID)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Copies one stored criterion into the controls and switches to its tab and sub-tab. The
        /// parameter layouts read here must match what the Build methods write: strings in slot 0;
        /// date or coordinate bounds in slots 0 and 1; a chart type list in slot 0; point, value,
        /// or point-aspect-point for astro criteria.
        /// </summary>
        private void setFieldsFromCriterionAtIndex(int index)
        {
            // With an empty group there is nothing to show, and criterionAtIndex would have no
            // entry.
            if (searchCriteriaGroup.criteriaCount == 0) { return; }

            // Stops handlers raised by the control changes below from calling actionReplace and
            // overwriting the criterion being shown.
            suppressUpdate = true;
            ChartGenericSearchCriterion criterion = searchCriteriaGroup.criterionAtIndex(index);

            // The casts below assume searchType agrees with the criterion's concrete class.
            if (criterion.searchType == ChartSearchType.ChartSearchType_Details)
            {
                chartSearchType = ChartSearchType.ChartSearchType_Details;
                // From here on the working criterion is the group's own object.
                detailsCriterion = (ChartDetailsSearchCriterion)criterion;

                detailsSearchType = (ChartDetailsSearchCriterionType)criterion.criterionType;
                // The sub-type value is also the tab index.
                TabViewDetails.SelectedIndex = (int)detailsSearchType;

                switch (detailsSearchType)
                {
                    case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Name:
                        TextNameString.Text = criterion.searchParameters[0]?.ToString() ?? "";
                        break;

                    case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Date:
                        TextFromDate.Text = ((ETDateTime)criterion.searchParameters[0]).dateAsString();
                        TextToDate.Text = ((ETDateTime)criterion.searchParameters[1]).dateAsString();
                        break;

                    case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Place:
                        TextPlaceString.Text = criterion.searchParameters[0]?.ToString() ?? "";
                        break;

                    case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Lat:
                        TextFromLat.Text = geoLatToString(Convert.ToDouble(criterion.searchParameters[0]));
                        TextToLat.Text = geoLatToString(Convert.ToDouble(criterion.searchParameters[1]));
                        break;

                    case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Lon:
                        TextFromLon.Text = geoLonToString(Convert.ToDouble(criterion.searchParameters[0]));
                        TextToLon.Text = geoLonToString(Convert.ToDouble(criterion.searchParameters[1]));
                        break;

                    case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Type:
                        // Slot 0 holds the chosen type tags. Each box is checked exactly when its
                        // Tag is in that set, so boxes for tags missing from the set are cleared.
                        var selectedTypes =
                            ((IEnumerable<int>)criterion.searchParameters[0]).ToHashSet();
                        foreach (var box in StackChartTypes.Children.OfType<CheckBox>())
                        {
                            // A box whose Tag is not an int is unchecked.
                            box.IsChecked = box.Tag is int value && selectedTypes.Contains(value);
                        }
                        break;

                    case ChartDetailsSearchCriterionType.ChartDetailsCriterion_Comments:
                        TextCommentsString.Text = criterion.searchParameters[0]?.ToString() ?? "";
                        break;
                }
            }
            else
            {
                chartSearchType = ChartSearchType.ChartSearchType_Astro;
                astroCriterion = (ChartAstroSearchCriterion)criterion;

                astroSearchType = (ChartAstroSearchCriterionType)criterion.criterionType;
                TabViewAstro.SelectedIndex = (int)astroSearchType;

                switch (astroSearchType)
                {
                    case ChartAstroSearchCriterionType.ChartAstroCriterion_Placement_Sign:
                        // Point popups are selected by position, so the stored point is first
                        // mapped to its position in the displayed list.
                        SelectComboByValue(PopupPointsForSigns, indexOfPointDef((TChartPointDefinition)criterion.searchParameters[0]));
                        SelectComboByValue(PopupSigns, Convert.ToInt32(criterion.searchParameters[1]));
                        break;

                    case ChartAstroSearchCriterionType.ChartAstroCriterion_Placement_House:
                        SelectComboByValue(PopupPointsForHouses, indexOfPointDef((TChartPointDefinition)criterion.searchParameters[0]));
                        SelectComboByValue(PopupHouses, Convert.ToInt32(criterion.searchParameters[1]));
                        break;

                    case ChartAstroSearchCriterionType.ChartAstroCriterion_Aspect:
                        SelectComboByValue(PopupPoint1ForAspects, indexOfPointDef((TChartPointDefinition)criterion.searchParameters[0]));
                        // Selected by SelectedIndex, a position, because the aspect items' values
                        // are aspect IDs rather than positions.
                        PopupAspects.SelectedIndex = indexOfAspectDef((TAspectDefn)criterion.searchParameters[1]);
                        SelectComboByValue(PopupPoint2ForAspects, indexOfPointDef((TChartPointDefinition)criterion.searchParameters[2]));
                        break;

                    case ChartAstroSearchCriterionType.ChartAstroCriterion_Speed_Category:
                        SelectComboByValue(PopupPointsForSpeed, indexOfPointDef((TChartPointDefinition)criterion.searchParameters[0]));
                        SelectComboByValue(PopupSpeed, Convert.ToInt32(criterion.searchParameters[1]));
                        break;
                }
            }

            suppressUpdate = false;
        }

        /// <summary>
        /// Copies the parameters from the panel to create a new critierion.
        /// </summary>
        private ChartGenericSearchCriterion criterionFromFields()
        {
            // Each Build method also saves its raw field values to AppDefaults, so building a
            // criterion persists the panel too. A sub-type without a case gets a Copy() of the
            // working criterion with whatever parameters it already holds.
            switch (chartSearchType)
            {
                case ChartSearchType.ChartSearchType_Details:
                    return detailsSearchType switch
                    {
                        ChartDetailsSearchCriterionType.ChartDetailsCriterion_Name =>
                            BuildDetailsStringCriterion(TextNameString.Text, "chartSearchName"),

                        ChartDetailsSearchCriterionType.ChartDetailsCriterion_Place =>
                            BuildDetailsStringCriterion(TextPlaceString.Text, "chartSearchPlace"),

                        ChartDetailsSearchCriterionType.ChartDetailsCriterion_Comments =>
                            BuildDetailsStringCriterion(TextCommentsString.Text, "chartSearchComments"),

                        ChartDetailsSearchCriterionType.ChartDetailsCriterion_Date =>
                            BuildDateCriterion(),

                        ChartDetailsSearchCriterionType.ChartDetailsCriterion_Lat =>
                            BuildLatCriterion(),

                        ChartDetailsSearchCriterionType.ChartDetailsCriterion_Lon =>
                            BuildLonCriterion(),

                        ChartDetailsSearchCriterionType.ChartDetailsCriterion_Type =>
                            BuildTypeCriterion(),

                        _ =>
                            detailsCriterion.Copy(),
                    };

                case ChartSearchType.ChartSearchType_Astro:
                    return astroSearchType switch
                    {
                        ChartAstroSearchCriterionType.ChartAstroCriterion_Placement_Sign =>
                            BuildSignCriterion(),

                        ChartAstroSearchCriterionType.ChartAstroCriterion_Placement_House =>
                            BuildHouseCriterion(),

                        ChartAstroSearchCriterionType.ChartAstroCriterion_Aspect =>
                            BuildAspectCriterion(),

                        ChartAstroSearchCriterionType.ChartAstroCriterion_Speed_Category =>
                            BuildSpeedCriterion(),

                        _ =>
                            astroCriterion.Copy()
                    };

                // Only reached if chartSearchType yields a value other than Details or Astro.
                default:
                    return detailsCriterion.Copy();
            }
        }

        /// <summary>
        /// preferenceName chooses which AppDefaults entry receives the text. An unknown name stores
        /// nothing, but the save still runs.
        /// </summary>
        private ChartDetailsSearchCriterion BuildDetailsStringCriterion(string value,
        string preferenceName)
        {
            if (preferenceName == "chartSearchName")
            {
                AppDefaults.shared.chartSearchName = value;
            }
            else if (preferenceName == "chartSearchPlace")
            {
                AppDefaults.shared.chartSearchPlace = value;
            }
            else if (preferenceName == "chartSearchComments")
            {
                AppDefaults.shared.chartSearchComments = value;
            }
            AppDefaults.shared.SaveDebounced();

            // The single parameter is the text exactly as entered, with no trimming, even when
            // empty.
            detailsCriterion.searchParameters = [value];
            return (ChartDetailsSearchCriterion)detailsCriterion.Copy();
        }

        /// <summary>
        /// An empty bound leaves a freshly built ETDateTime in its slot. Slot 0 is From and slot 1
        /// is To, which setFieldsFromCriterionAtIndex reads back.
        /// </summary>
        private ChartDetailsSearchCriterion BuildDateCriterion()
        {
            var dateFrom = new ETDateTime();
            if (TextFromDate.Text.Length > 0)
            {
                dateFrom.setFromDateString(TextFromDate.Text);
            }

            // The raw text, not the parsed date, is what gets saved as the preference.
            var dateTo = new ETDateTime();
            if (TextToDate.Text.Length > 0)
            {
                dateTo.setFromDateString(TextToDate.Text);
            }

            detailsCriterion.searchParameters = [dateFrom, dateTo];

            AppDefaults.shared.chartSearchFromDate = TextFromDate.Text;
            AppDefaults.shared.chartSearchToDate = TextToDate.Text;
            AppDefaults.shared.SaveDebounced();

            return (ChartDetailsSearchCriterion)detailsCriterion.Copy();
        }

        /// <summary>
        /// A blank bound becomes 0.0. With From empty and To filled, the parameters are [0.0,
        /// parsed To].
        /// </summary>
        private ChartDetailsSearchCriterion BuildLatCriterion()
        {
            double latFrom = geoLatFromString(TextFromLat.Text, 0);
            double latTo = geoLatFromString(TextToLat.Text, 0);

            detailsCriterion.searchParameters = [latFrom, latTo];

            AppDefaults.shared.chartSearchFromLat = TextFromLat.Text;
            AppDefaults.shared.chartSearchToLat = TextToLat.Text;
            AppDefaults.shared.SaveDebounced();

            return (ChartDetailsSearchCriterion)detailsCriterion.Copy();
        }

        private ChartDetailsSearchCriterion BuildLonCriterion()
        {
            double lonFrom = geoLonFromString(TextFromLon.Text, 0);
            double lonTo = geoLonFromString(TextToLon.Text, 0);

            detailsCriterion.searchParameters = [lonFrom, lonTo];

            AppDefaults.shared.chartSearchFromLon = TextFromLon.Text;
            AppDefaults.shared.chartSearchToLon = TextToLon.Text;
            AppDefaults.shared.SaveDebounced();

            return (ChartDetailsSearchCriterion)detailsCriterion.Copy();
        }

        /// <summary>
        /// Collects the tags of checked boxes in panel order; boxes 0 and 3 checked give [0, 3].
        /// The same List instance goes into the criterion's parameters and into AppDefaults.
        /// </summary>
        private ChartDetailsSearchCriterion BuildTypeCriterion()
        {
            var types = StackChartTypes.Children.OfType<CheckBox>()
                .Where(box => box.IsChecked == true && box.Tag is int)
                .Select(box => (int)box.Tag)
                .ToList();

            detailsCriterion.searchParameters = [types];
            AppDefaults.shared.chartSearchChartTypes = types;
            AppDefaults.shared.SaveDebounced();
            return (ChartDetailsSearchCriterion)detailsCriterion.Copy();
        }

        /// <summary>
        /// The point popup's value is a list position, with 0 when nothing is selected; the sign
        /// value is its tag, with 1 when nothing is selected. Parameters are [point clone, sign
        /// tag].
        /// </summary>
        private ChartAstroSearchCriterion BuildSignCriterion()
        {
            int pointTag = SelectedValue(PopupPointsForSigns, 0);
            int signTag = SelectedValue(PopupSigns, 1);
            TChartPointDefinition point = PointDefinitionAtIndex(pointTag);

            // The stored point is a Clone() of the list entry, not the entry in the shared list.
            astroCriterion.searchParameters = [point.Clone(), signTag];

            AppDefaults.shared.chartSearchSignPointsTag = pointTag;
            AppDefaults.shared.chartSearchSignTag = signTag;
            AppDefaults.shared.SaveDebounced();
            return (ChartAstroSearchCriterion)astroCriterion.Copy();
        }

        private ChartAstroSearchCriterion BuildHouseCriterion()
        {
            int pointTag = SelectedValue(PopupPointsForHouses, 0);
            int houseTag = SelectedValue(PopupHouses, 1);
            TChartPointDefinition point = PointDefinitionAtIndex(pointTag);

            astroCriterion.searchParameters = [point.Clone(), houseTag];

            AppDefaults.shared.chartSearchHousePointsTag = pointTag;
            AppDefaults.shared.chartSearchHouseTag = houseTag;
            AppDefaults.shared.SaveDebounced();
            return (ChartAstroSearchCriterion)astroCriterion.Copy();
        }

        /// <summary>
        /// The point values are positions, while the aspect value is an AspectID through
        /// OptionItem.Tag, with 1 when nothing is selected. Parameters are [point 1, aspect, point
        /// 2], the order setFieldsFromCriterionAtIndex reads.
        /// </summary>
        private ChartAstroSearchCriterion BuildAspectCriterion()
        {
            int pt1Tag = SelectedValue(PopupPoint1ForAspects, 0);
            int pt2Tag = SelectedValue(PopupPoint2ForAspects, 0);
            int aspectTag = SelectedValue(PopupAspects, 1);
            TChartPointDefinition pt1 = PointDefinitionAtIndex(pt1Tag);
            TChartPointDefinition pt2 = PointDefinitionAtIndex(pt2Tag);
            // An ID not in aspectSetAll falls back to the first longitude aspect. First() throws
            // InvalidOperationException when that list is empty.
            TAspectDefn aspect = aspectSetAll.aspectDefnForID((TAspectID)aspectTag) ??
                aspectSetAll.AspectRecsLongitude.First();

            // A new TAspectDefn built from the definition is stored, not the instance held by
            // aspectSetAll.
            astroCriterion.searchParameters = [pt1.Clone(), new TAspectDefn(aspect.AspectDefn), pt2.Clone()];

            AppDefaults.shared.chartSearchAspectPoints1Tag = pt1Tag;
            AppDefaults.shared.chartSearchAspectTag = aspectTag;
            AppDefaults.shared.chartSearchAspectPoints2Tag = pt2Tag;
            AppDefaults.shared.SaveDebounced();
            return (ChartAstroSearchCriterion)astroCriterion.Copy();
        }

        /// <summary>
        /// Both values are positions, with 0 when nothing is selected. The speed value indexes
        /// speedCategoryNames.
        /// </summary>
        private ChartAstroSearchCriterion BuildSpeedCriterion()
        {
            int pointTag = SelectedValue(PopupPointsForSpeed, 0);
            int speedTag = SelectedValue(PopupSpeed, 0);
            TChartPointDefinition point = PointDefinitionAtIndex(pointTag);

            astroCriterion.searchParameters = [point.Clone(), speedTag];

            AppDefaults.shared.chartSearchSpeedPointsTag = pointTag;
            AppDefaults.shared.chartSearchSpeedTag = speedTag;
            AppDefaults.shared.SaveDebounced();

            return (ChartAstroSearchCriterion)astroCriterion.Copy();
        }

        /// <summary>
        /// Clamps the position into the list, so 12 with 10 points returns points[9].
        /// </summary>
        private static TChartPointDefinition PointDefinitionAtIndex(int index)
        {
            var points = TChartPointSets.shared.pointsDefaultDisplayed;
            if (points.Count == 0)
            {
                // Fallback used only when no points are displayed.
                return TChartPointDefinition.AsPoint(3);
            }
            return points[Constrain(index, 0, points.Count - 1)];
        }

        /// <summary>
        /// Loads the saved group and selects its first condition.
        /// </summary>
        private void restoreLastSearch()
        {
            searchCriteriaGroup = ChartSearchesList.restoreLastSearch();
            // A group with no criteria gets one default details criterion, so index 0 is always
            // valid afterwards.
            if (searchCriteriaGroup.criteriaCount == 0)
            {
                searchCriteriaGroup.addCriterion(new ChartDetailsSearchCriterion(),
                    new ChartSearchNestingAndBooleanType());
            }
            // The menu refresh loads this condition into the fields and redraws the lines.
            searchCriterionIndex = 0;
            updateCriterionSelectionMenu();
        }

        /// <summary>
        /// Stores the whole group as the last search, which restoreLastSearch reads back on the
        /// next load.
        /// </summary>
        private void saveSearch()
        {
            ChartSearchesList.saveLastSearch(searchCriteriaGroup);
        }

        /// <summary>
        /// Rebuilds one Border per criterion, at least one, and resizes the control to fit. Each
        /// Border's Tag is its row index, which TextCriteria_MouseDown reads. Then the buttons are
        /// updated for the current condition.
        /// </summary>
        private void updateCriteriaLabel()
        {
            // An empty group still gets one line, which criteriaTextBlockForIndex leaves blank.
            int lineCount = Math.Max(1, searchCriteriaGroup.criteriaCount);
            CriteriaLinesPanel.Children.Clear();
            for (int i = 0; i < lineCount; ++i)
            {
                var lineHost = new Border
                {
                    Height = kCriteriaLineHeight,
                    Background = Brushes.Transparent,
                    Tag = i
                };

                TextBlock block = criteriaTextBlockForIndex(i);
                lineHost.Child = block;
                lineHost.MouseDown += TextCriteria_MouseDown;
                CriteriaLinesPanel.Children.Add(lineHost);
            }
            ResizeForCriteriaCount(lineCount);

            // Switching conditions and removing need more than one condition, so a single
            // condition can never be removed.
            PopupCriterionSelection.IsEnabled = searchCriteriaGroup.criteriaCount > 1;
            BtnRemove.IsEnabled = searchCriteriaGroup.criteriaCount > 1;
            // The first condition has no operator joining it to an earlier one, so AND/OR is
            // disabled there.
            BtnAndOr.IsEnabled = searchCriterionIndex != 0;
            BtnAndOr.Content = (searchCriterionIndex > 0 &&
                searchCriteriaGroup.nestingAndBooleanTypes[searchCriterionIndex].booleanType ==
                ChartSearchCriteriaBooleanType.ChartSearchCriteriaOperator_OR) ? "OR" : "AND";
            // The count check guards the index before reading negate. Bold marks a negated
            // condition.
            BtnNot.FontWeight = ((searchCriteriaGroup.nestingAndBooleanTypes.Count > searchCriterionIndex) &&
                searchCriteriaGroup.nestingAndBooleanTypes[searchCriterionIndex].negate) ? FontWeights.SemiBold : FontWeights.Normal;
        }

        /// <summary>
        /// Builds one line of inline runs: "FIND " for row 0 and " AND " or " OR " for later rows.
        /// A negated row 1 joined by OR reads " OR ( NOT(" + text + ") )". The row being edited is
        /// bold and highlighted, and the colours depend on defReverseVideo.
        /// </summary>
        private TextBlock criteriaTextBlockForIndex(int index)
        {
            const byte kYellowRed = 0xFF;
            const byte kDarkRed = 0x88;
            const byte kBlackValue = 0x11;
            const byte kWhiteValue = 0xEE;

            bool reverseVideo = AppDefaults.shared.defReverseVideo;

            var textBlock = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = new SolidColorBrush(reverseVideo ?
                    Color.FromRgb(kWhiteValue, kWhiteValue, kWhiteValue) :
                    Color.FromRgb(kBlackValue, kBlackValue, kBlackValue)),
            };

            // An out-of-range index, such as 0 for an empty group, returns the empty styled block.
            if ((index < 0) || (index >= searchCriteriaGroup.criteria.Count))
            {
                return textBlock;
            }
            ChartGenericSearchCriterion criterion = searchCriteriaGroup.criteria[index];
            ChartSearchNestingAndBooleanType nestingAndBooleanType =
                searchCriteriaGroup.nestingAndBooleanTypes[index];

            // The operator stored on entry 0 is never shown; row 0 always starts with FIND.
            if (index == 0)
            {
                textBlock.Inlines.Add(new Run("FIND "));
            }
            else
            {
                textBlock.Inlines.Add(new Run(nestingAndBooleanType.booleanType == ChartSearchCriteriaBooleanType.ChartSearchCriteriaOperator_OR ? " OR " : " AND "));
            }

            // NOT wraps the condition's parentheses in an extra pair, which closes with " )" after
            // the text.
            if (nestingAndBooleanType.negate)
            {
                textBlock.Inlines.Add(new Run("( NOT"));
            }

            textBlock.Inlines.Add(new Run("("));

            // Provide feedback for the highlighted criterion
            var run = new Run(criterion.criterionAsText);
            if (index == searchCriterionIndex)
            {
                run.FontWeight = FontWeights.SemiBold;
                run.Background = new SolidColorBrush(reverseVideo ?
                    Color.FromRgb(kDarkRed, kDarkRed, 0) :
                    Color.FromRgb(kYellowRed, kYellowRed, 0));
            }
            textBlock.Inlines.Add(run);

            textBlock.Inlines.Add(new Run(")"));

            if (nestingAndBooleanType.negate)
            {
                textBlock.Inlines.Add(new Run(" )"));
            }

            return textBlock;
        }

        /// <summary>
        /// With 3 lines: extraHeight is 42, the criteria box is 63 high, the location canvas top is
        /// 238 + 42 = 280 and the control is 314 high. The new height is set on both RootGrid and
        /// the control before ContentResized is raised.
        /// </summary>
        private void ResizeForCriteriaCount(int lineCount)
        {
            int lines = Math.Max(1, lineCount);
            double extraHeight = (lines - 1) * kCriteriaLineHeight;
            double criteriaBoxHeight = lines * kCriteriaLineHeight;

            // Values below 1 were already raised to 1, so the smallest total is kBaseViewHeight.
            double totalHeight = kBaseViewHeight + extraHeight;

            CriteriaBox.Height = criteriaBoxHeight;
            Canvas.SetTop(CriteriaBox, kCriteriaBoxTop);
            Canvas.SetTop(SearchLocationCanvas, kSearchLocationTop + extraHeight);
            RootGrid.Height = totalHeight;
            Height = totalHeight;

            InvalidateMeasure();
            InvalidateArrange();
            InvalidateVisual();
            // Raised before the deferred layout pass below, so handlers see the new Height but
            // possibly stale ActualHeight values.
            ContentResized?.Invoke(this, EventArgs.Empty);

            // Queued at Render priority, so it runs after the current handler returns. It forces a
            // layout and redraw of the resized parts once the new sizes have been applied.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                CriteriaLinesPanel.UpdateLayout();
                CriteriaBox.UpdateLayout();
                SearchLocationCanvas.UpdateLayout();
                RootGrid.UpdateLayout();
                CriteriaLinesPanel.InvalidateVisual();
                CriteriaBox.InvalidateVisual();
                SearchLocationCanvas.InvalidateVisual();
                RootGrid.InvalidateVisual();
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Rebuilds the condition menu, selects the current index, then loads that condition into
        /// the fields and redraws the lines. actionReplace calls this after each edit, so the
        /// fields are always reloaded from the criterion just stored.
        /// </summary>
        private void updateCriterionSelectionMenu()
        {
            suppressUpdate = true;
            PopupCriterionSelection.Items.Clear();
            int count = Math.Max(1, searchCriteriaGroup.criteriaCount);

            for (int i = 0; i < count; ++i)
            {
                // A single condition is titled plainly. With more, conditions are numbered from 1,
                // so index 2 shows "Condition 3".
                string title = searchCriteriaGroup.criteriaCount > 1
                    ? $"Condition {i + 1}"
                    : "Condition";
                PopupCriterionSelection.Items.Add(new OptionItem<int>(title, i));
            }

            // Set under suppressUpdate so CriterionSelection_SelectionChanged ignores it. An index
            // past the end is clamped to the last item.
            PopupCriterionSelection.SelectedIndex = Constrain(
                searchCriterionIndex,
                0,
                PopupCriterionSelection.Items.Count - 1);
            suppressUpdate = false;

            // Called after suppressUpdate is cleared; setFieldsFromCriterionAtIndex sets the flag
            // again itself while it fills the controls.
            setFieldsFromCriterionAtIndex(searchCriterionIndex);
            updateCriteriaLabel();
        }

        /// <summary>
        /// A user pick from the condition menu makes that condition current and shows it. Clearing
        /// the menu, or selecting during a refresh, is ignored.
        /// </summary>
        private void CriterionSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null or not an OptionItem<int> while the items are being cleared.
            if (suppressUpdate || PopupCriterionSelection.SelectedItem is not OptionItem<int> item)
            {
                return;
            }

            searchCriterionIndex = item.Value;
            setFieldsFromCriterionAtIndex(searchCriterionIndex);
            updateCriteriaLabel();
        }

        /// <summary>
        /// Clicking a criteria line makes that line's condition current.
        /// </summary>
        private void TextCriteria_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (searchCriteriaGroup.criteriaCount <= 0)
            {
                return;
            }

            int rowIndex;
            // Each line's Border carries its row index in Tag.
            if (sender is FrameworkElement { Tag: int tag })
            {
                rowIndex = tag;
            }
            else
            {
                // Fallback from the click position: a 63-high box with 3 criteria gives 21 per
                // row, so Y = 45 is row 2. Max guards against dividing by a zero height before
                // layout.
                double rowHeight = Math.Max(1.0, CriteriaBox.ActualHeight / searchCriteriaGroup.criteriaCount);
                rowIndex = (int)Math.Floor(e.GetPosition(CriteriaBox).Y / rowHeight);
            }

            searchCriterionIndex = Constrain(rowIndex, 0, searchCriteriaGroup.criteriaCount - 1);
            updateCriterionSelectionMenu();
        }

        /// <summary>
        /// Replaces the condition at searchCriterionIndex with one built from the fields, then
        /// reloads the menu, fields and lines. Nothing happens when the group is empty.
        /// </summary>
        private void actionReplace()
        {
            if (searchCriteriaGroup.criteriaCount == 0)
            {
                return;
            }
            ChartGenericSearchCriterion criterion = criterionFromFields();
            // Assumes searchCriterionIndex is within the criteria list, which the add, remove and
            // selection paths maintain.
            searchCriteriaGroup.criteria[searchCriterionIndex] = criterion;
            updateCriterionSelectionMenu();
        }

        /// <summary>
        /// - Bound to Add Button
        /// </summary>
        private void ActionAdd(object sender, RoutedEventArgs e)
        {
            // The new condition has the same kind, details or astro, as the current one, and
            // default parameters and operator. It is appended and becomes current.
            ChartGenericSearchCriterion criterion = searchCriteriaGroup.criteria[searchCriterionIndex].searchType ==
                ChartSearchType.ChartSearchType_Details
                ? (ChartGenericSearchCriterion)new ChartDetailsSearchCriterion()
                : (ChartGenericSearchCriterion)new ChartAstroSearchCriterion();
            searchCriteriaGroup.addCriterion(criterion,
                new ChartSearchNestingAndBooleanType());
            // The appended condition is last, so it becomes the one being edited.
            searchCriterionIndex = searchCriteriaGroup.criteriaCount - 1;
            updateCriterionSelectionMenu();
        }

        /// <summary>
        /// - Bound to Remove Button
        /// </summary>
        private void ActionRemove(object sender, RoutedEventArgs e)
        {
            // At least one condition always stays in the group.
            if (searchCriteriaGroup.criteriaCount <= 1)
            {
                return;
            }
            searchCriteriaGroup.removeCriterionAtIndex(searchCriterionIndex);
            // Selects the previous condition after removal. Removing index 0 stays at 0, which is
            // now the next condition.
            --searchCriterionIndex;
            if (searchCriterionIndex < 0)
            {
                searchCriterionIndex = 0;
            }
            updateCriterionSelectionMenu();
        }

        /// <summary>
        /// - Bound to BtnAndOr
        /// </summary>
        private void ActionAndOr(object sender, RoutedEventArgs e)
        {
            // Flips the current entry's operator between AND and OR; any value other than AND
            // becomes AND. The button is disabled on the first condition, whose operator is not
            // shown.
            ChartSearchNestingAndBooleanType nestingAndBooleanType =
                searchCriteriaGroup.nestingAndBooleanTypes[searchCriterionIndex];
            nestingAndBooleanType.booleanType =
                nestingAndBooleanType.booleanType == ChartSearchCriteriaBooleanType.ChartSearchCriteriaOperator_AND
                ? ChartSearchCriteriaBooleanType.ChartSearchCriteriaOperator_OR
                : ChartSearchCriteriaBooleanType.ChartSearchCriteriaOperator_AND;
            updateCriteriaLabel();
        }

        /// <summary>
        /// - Bound to BtnNot
        /// </summary>
        private void ActionNot(object sender, RoutedEventArgs e)
        {
            // Toggles negation of the current entry. The criteria line then shows the extra NOT
            // parentheses, and BtnNot's weight follows it.
            ChartSearchNestingAndBooleanType nestingAndBooleanType =
                searchCriteriaGroup.nestingAndBooleanTypes[searchCriterionIndex];
            nestingAndBooleanType.negate = !nestingAndBooleanType.negate;
            updateCriteriaLabel();
        }

        /// <summary>
        /// - Bound to BtnDetails and BtnAstro
        /// </summary>
        private void ActionSearchType(object sender, RoutedEventArgs e)
        {
            // Switching tabs also replaces the current condition with one built from the newly
            // shown tab's fields, so its kind changes at once.
            if (suppressUpdate) { return; }
            chartSearchType = (sender == BtnAstro) ? ChartSearchType.ChartSearchType_Astro : ChartSearchType.ChartSearchType_Details;
            actionReplace();
        }

        /// <summary>
        /// - Bound to Search Button
        /// </summary>
        private void ActionSearch(object sender, RoutedEventArgs e)
        {
            // Stores the fields first, so an edit not yet committed by focus loss or Enter is
            // included in the search.
            ChartGenericSearchCriterion criterion = criterionFromFields();
            searchCriteriaGroup.criteria[searchCriterionIndex] = criterion;
            updateCriterionSelectionMenu();
            updateCriteriaLabel();

            // A negative index means no criterion reports an error.
            int indexOfFirstCriterionWithError = searchCriteriaGroup.indexOfFirstCriterionWithError();
            if (indexOfFirstCriterionWithError >= 0)
            {
                Exception exceptionInCriterion = searchCriteriaGroup
                    .criterionAtIndex(indexOfFirstCriterionWithError)
                    .errorInCriterion;

                // An error index with a null exception does not stop the search.
                if (exceptionInCriterion != null)
                {
                    MessageBox.Show(Window.GetWindow(this), exceptionInCriterion.Message, "Unable to Search",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // The search is saved and moved to the latest recent search before prepareForSearch
            // changes the group.
            saveSearch();
            chartSearchesList.setAsLatestUsedItem(searchCriteriaGroup);

            // Runs on the panel's own group, which the copy passed to searchHandler is taken from
            // afterwards.
            searchCriteriaGroup.prepareForSearch();

            // Makes sure locations[0] exists for the call below.
            if (mruSearchLocations.locations.Count == 0)
            {
                mruSearchLocations.setMRULocation(defaultSearchLocation);
            }

            // The handler receives a Copy() of the group and a Clone() of the first MRU location,
            // never the panel's own objects.
            searchHandler?.Invoke(searchCriteriaGroup.Copy(), mruSearchLocations.locations[0].Clone());
        }

        /// <summary>
        /// - Bound to BtnMRUList
        /// </summary>
        private void ActionMRUList(object sender, RoutedEventArgs e)
        {
            // Builds the menu anew on every click, so it always shows the current recent searches.
            // The two simple entries start a new one-condition group: 0 for name and 1 for sign.
            var menu = new ContextMenu
            {
                PlacementTarget = BtnMRUList,
                Placement = PlacementMode.Bottom
            };

            var simpleNameMenu = new MenuItem { Header = "Simple name search" };
            // Index 0 builds a details criterion; mruSimpleSearchSelected builds an astro one for
            // any other index.
            simpleNameMenu.Click += (_, _) => mruSimpleSearchSelected(0);
            menu.Items.Add(simpleNameMenu);
            var simpleSignMenu = new MenuItem { Header = "Simple sign search" };
            simpleSignMenu.Click += (_, _) => mruSimpleSearchSelected(1);
            menu.Items.Add(simpleSignMenu);

            menu.Items.Add(new Separator());
            // With no recent searches there is no Clear entry either.
            if (chartSearchesList.items.Count == 0)
            {
                menu.Items.Add(new MenuItem { Header = "No recent searches", IsEnabled = false });
            }
            else
            {
                menu.Items.Add(new MenuItem { Header = "Recently Used Searches", IsEnabled = false });
                for (int i = 0; i < chartSearchesList.items.Count; ++i)
                {
                    // Copied so each lambda captures its own index; the for loop variable is a
                    // single variable shared by all iterations.
                    var index = i;
                    var item = new MenuItem { Header = MenuText.Escape(chartSearchesList.items[index].criteriaAsText) };
                    item.Click += (_, _) => mruItemSelected(index);
                    menu.Items.Add(item);
                }
                menu.Items.Add(new Separator());

                var item2 = new MenuItem { Header = "Clear Recently Used" };
                // -1 is the clear signal handled in mruItemSelected.
                item2.Click += (_, _) => mruItemSelected(-1);
                menu.Items.Add(item2);
            }

            BtnMRUList.ContextMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Starts a new group with one default criterion: details for index 0, astro otherwise.
        /// Focus moves to the name box.
        /// </summary>
        private void mruSimpleSearchSelected(int index)
        {
            searchCriteriaGroup = new ChartSearchCriteriaGroup();

            // Replaces the group object; the recent search list is left unchanged.
            searchCriteriaGroup.addCriterion(index == 0 ? new ChartDetailsSearchCriterion() :
                new ChartAstroSearchCriterion(), new ChartSearchNestingAndBooleanType());

            searchCriterionIndex = 0;
            updateCriterionSelectionMenu();

            TextNameString.Focus();
        }

        /// <summary>
        /// Moves the chosen search to latest and edits a Copy() of it, so later edits change the
        /// copy rather than the entry in the list.
        /// </summary>
        private void mruItemSelected(int index)
        {
            // Clearing empties the recent list only; the group being edited is left as it is.
            if (index == -1)
            {
                chartSearchesList.clear();
                return;
            }

            // The item is read before setAsLatestUsedItem, so any reordering of the list does not
            // change which search is loaded.
            ChartSearchCriteriaGroup item = chartSearchesList.items[index];
            chartSearchesList.setAsLatestUsedItem(item);
            // Selection restarts at the first condition of the loaded search.
            searchCriteriaGroup = item.Copy();
            searchCriterionIndex = 0;
            updateCriterionSelectionMenu();
        }

        /// <summary>
        /// - Bound to BtnFilesOrFolders
        /// </summary>
        private void ActionFilesOrFolder(object sender, RoutedEventArgs e)
        {
            // Lists the MRU folder locations and then the single-file locations. The entry equal
            // to locations[0], the one a search uses, is checked. Choosing an entry or a dialog
            // result makes that location first.
            var menu = new ContextMenu
            {
                PlacementTarget = BtnFilesOrFolders,
                Placement = PlacementMode.Bottom
            };
            menu.Items.Add(new MenuItem { Header = "Folders", IsEnabled = false });

            foreach (var location in mruSearchLocations.locationsOfType(SearchLocationType.SearchLocation_Folders))
            {
                // Copied so each click lambda refers to its own location.
                var captured = location;
                // FirstOrDefault gives null for an empty MRU list, and isEqual then decides the
                // check mark.
                var item = new MenuItem
                {
                    Header = MenuText.Escape(location.combinedTitle),
                    IsCheckable = true,
                    IsChecked = location.isEqual(mruSearchLocations.locations.FirstOrDefault())
                };
                // Choosing an entry moves that location to the front of the MRU list.
                item.Click += (_, _) => selectMRULocation(captured);
                menu.Items.Add(item);
            }

            var folder = new MenuItem { Header = "Select Other Folder..." };
            folder.Click += (_, _) => selectFolderAction();
            menu.Items.Add(folder);
            menu.Items.Add(new Separator());

            menu.Items.Add(new MenuItem { Header = "Single Files", IsEnabled = false });
            foreach (var location in mruSearchLocations.locationsOfType(SearchLocationType.SearchLocation_Files))
            {
                var captured = location;
                var item = new MenuItem { Header = MenuText.Escape(location.combinedTitle), IsCheckable = true, IsChecked = location.isEqual(mruSearchLocations.locations.FirstOrDefault()) };
                item.Click += (_, _) => selectMRULocation(captured);
                menu.Items.Add(item);
            }

            var file = new MenuItem { Header = "Select Other File..." };
            file.Click += (_, _) => selectFilesAction();
            menu.Items.Add(file);

            BtnFilesOrFolders.ContextMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>
        /// setMRULocation puts the location first, which makes it the search target and the label
        /// text.
        /// </summary>
        private void selectMRULocation(SearchLocations locations)
        {
            mruSearchLocations.setMRULocation(locations);
            updateSearchLocationLabel();
        }

        /// <summary>
        /// Lets the user pick a folder and makes it the first MRU location. The dialog starts in
        /// the default location's first path when that folder exists, otherwise in Documents.
        /// </summary>
        private void selectFolderAction()
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select folder within which to search all chart files",
                UseDescriptionForTitle = true
            };
            // Directory.Exists returns false for null, which covers a default location with no
            // paths.
            dialog.SelectedPath = System.IO.Directory.Exists(defaultSearchLocation.paths.FirstOrDefault()) ?
                defaultSearchLocation.paths[0] : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Cancel leaves the MRU list and label unchanged.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            // A one-path location, with its short display title in the parallel titles list.
            var locations = new SearchLocations();
            locations.paths.Add(dialog.SelectedPath);
            locations.titles.Add(MRUChartFiles.briefDisplayPath(dialog.SelectedPath));
            mruSearchLocations.setMRULocation(locations);
            updateSearchLocationLabel();
        }

        /// <summary>
        /// Lets the user pick one existing chart file and makes it the first MRU location. The
        /// start folder is chosen the same way as in selectFolderAction.
        /// </summary>
        private void selectFilesAction()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Search File",
                Filter = "Solar Fire Chart Files (*.SFcht)|*.SFcht|All files (*.*)|*.*",
                InitialDirectory = System.IO.Directory.Exists(
                    defaultSearchLocation.paths.FirstOrDefault()) ?
                    defaultSearchLocation.paths[0] : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Multiselect = false,
                CheckFileExists = true
            };
            // ShowDialog returns a nullable bool, so anything other than true counts as cancel.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }
            var locations = new SearchLocations();
            locations.paths.Add(dialog.FileName);
            locations.titles.Add(MRUChartFiles.briefDisplayPath(dialog.FileName));
            mruSearchLocations.setMRULocation(locations);
            updateSearchLocationLabel();
        }

        /// <summary>
        /// Shows the title of the first MRU location, the one a search would use, or empty text
        /// when the list is empty.
        /// </summary>
        private void updateSearchLocationLabel()
        {
            // FirstOrDefault gives null for an empty list, which the branch below handles.
            var first = mruSearchLocations.locations.FirstOrDefault();
            if (first == null)
            {
                TextLocation.Text = "";
                BtnFilesOrFolders.Content = "Files...";
                return;
            }
            TextLocation.Text = first.combinedTitle;
            BtnFilesOrFolders.Content = "Files...";
        }

        /// <summary>
        /// Clamps value into [min, max]: Constrain(5, 0, 3) is 3.
        /// </summary>
        private static int Constrain(int value, int min, int max)
        {
            // An empty range returns min. For an empty popup, LastValue is 0, so Constrain(x, 1,
            // 0) gives 1.
            if (max < min) { return min; }
            if (value < min) { return min; }
            if (value > max) { return max; }
            return value;
        }

        /// <summary>
        /// Lets the combo box helpers read the value of any OptionItem&lt;T&gt; as an int, whatever
        /// its T.
        /// </summary>
        private interface IOptionItem
        {
            string Title { get; }
            int ValueAsInt { get; }
        }

        /// <summary>
        /// Item record for the combo boxes: a title, a value of any type and an optional int Tag.
        /// </summary>
        private sealed record OptionItem<T>(string Title, T Value, int? Tag = null) : IOptionItem
        {
            /// <summary>
            /// Tag takes precedence. Aspect items need it because Convert.ToInt32 throws
            /// InvalidCastException for a value such as TAspectDefn that does not implement
            /// IConvertible.
            /// </summary>
            public int ValueAsInt => Tag ?? Convert.ToInt32(Value);
        }

        /// <summary>
        /// Int value of the last item, or 0 when the combo has no option items. Callers use it as
        /// the upper clamp bound.
        /// </summary>
        private static int LastValue(ComboBox combo)
        {
            return combo.Items.OfType<IOptionItem>().LastOrDefault()?.ValueAsInt ?? 0;
        }

        /// <summary>
        /// Int value of the selected item, or fallback when nothing is selected.
        /// </summary>
        private static int SelectedValue(ComboBox combo, int fallback)
        {
            return combo.SelectedItem is IOptionItem item ? item.ValueAsInt : fallback;
        }

        /// <summary>
        /// Selects the first item whose value equals value. Point popups' values are positions,
        /// while sign, house and aspect popups use tags or IDs.
        /// </summary>
        private static void SelectComboByValue(ComboBox combo, int value)
        {
            foreach (var item in combo.Items)
            {
                if (item is IOptionItem option && option.ValueAsInt == value)
                {
                    combo.SelectedItem = item;
                    return;
                }
            }

            // No match selects the first item, and an empty combo keeps no selection.
            if (combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }
        }
    }
}
