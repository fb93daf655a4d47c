/*
 * Holds the application's shared state and coordinates it: license verification, up to four
 * selected chart slots, the recent and favorite lists, the window controllers, and stepping or
 * animation of chart times. selectedCharts and calculatedCharts are parallel lists that stay
 * index-aligned. Methods that add, remove, reorder or replace slots update both lists together.
 * They then call invalidateSelectedCharts, which clears the cached results and raises
 * SelectedChartsInvalidated so listeners can rebuild them through calculateSelectedChartsIfNeeded.
 * Window show methods either stack new windows in a tracked list or reuse one instance held in a
 * field, and they drop the reference when the window closes. Initialize must run first: it
 * verifies the license, prepares the chart folders, loads the slots and computes them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.App.Windows;
using RalreVia.AcsAtlas;
using RalreVia.Common;
using RalreVia.Licensing;
using RalreVia.Rendering;
using RalreVia.Rendering.Pages;
using RalreVia.Rendering.Wheels;

namespace RalreVia.App
{
    /// <summary>
    /// Mirrors <c>TSFAppController</c> + the <c>AppCtrl</c> macro in StarFile.pas.
    /// </summary>
    public class AppController
    {
        /// <summary>
        /// Upper bound on selected slots. setNumChartsSelected clamps to it,
        /// clearClearChartsSheetsMRU resets this many slots, and havePermissionForChartStepping
        /// adds a transits slot only while the count is below it.
        /// </summary>
        public const int kMaxCharts = 4;
        public const int kDemoNewChartFirstYear = 1930;
        public const int kDemoNewChartLastYear = 1939;

        /// <summary>Debug/test: treat the app as unregistered demo.</summary>
        private const bool ForceDemoModeForTesting = false;

        /// <summary>
        /// Passed to havePermissionForChartStepping. Only the Step value changes its decision, by
        /// allowing rectification mode and natal-location transits; the other values take the
        /// general path.
        /// </summary>
        public enum ChartSteppingType { ChartSteppingType_Step, ChartSteppingType_Play, ChartSteppingType_RunClock, ChartSteppingType_SetToNow, ChartSteppingType_SetDate }
        /// <summary>
        /// Chooses the name that setChartNameForTransitsType writes: the Clock value gives "Clock"
        /// and the other value gives "Transits".
        /// </summary>
        public enum ChartTransitsType { ChartTransitsType_Transits, ChartTransitsType_Clock }

        // -------------------------------------------------------------------------
        // Singleton
        // -------------------------------------------------------------------------
        private static AppController? _shared;
        /// <summary>
        /// Created lazily on first access. The constructor calls Initialize, so the first read of
        /// shared verifies the license, copies bundled charts, loads the slots and computes every
        /// selected chart.
        /// </summary>
        public static AppController shared => _shared ??= new AppController();

        /// <summary>Reset the singleton. For testing only.</summary>
        public static void ResetForTesting()
        {
            // The next read of shared builds a new controller and runs Initialize again.
            // References already held by callers keep pointing at the old instance and its event
            // subscribers.
            _shared = null;
        }


        // -------------------------------------------------------------------------
        // Registration
        // -------------------------------------------------------------------------
        private bool _isRegistered;
        /// <summary>
        /// Backed by a field that is written only in applyLicenseResult, so it reflects the last
        /// verification or registration attempt.
        /// </summary>
        public bool isRegistered => _isRegistered;
        /// <summary>
        /// Set to the verified name on success and reset to empty whenever a result is invalid.
        /// </summary>
        public string registeredName { get; private set; } = "";

        public bool isLicensed => isRegistered; // identical in C#; kept for call-site clarity

        public bool isBeta => AppVersion.IsBeta;
        /// <summary>
        /// A build counts as demo only when it is unregistered and not a beta. This flag gates the
        /// rule in stepChartsToDate and stepChartsBy that stops charts from moving past the current
        /// date.
        /// </summary>
        public bool isDemo => !isRegistered && !isBeta;

        /// <summary>
        /// Era in which the current license was issued, as recorded in the
        /// registration store. Zero when no valid license is applied.
        /// </summary>
        public int issuedEra { get; private set; }

        /// <summary>
        /// True when the active license was issued under a previous era.
        /// Drives the legacy unlock indicator in Help &gt; Register.
        /// </summary>
        public bool isLegacyLicense { get; private set; }

        /// <summary>Concrete serial-number verifier.</summary>
        private readonly LicenseManager _licenseManager = new();

        /// <summary>
        /// Raised only by applyRegistration after a successful check. verifyLicense at startup
        /// updates the same state without raising it.
        /// </summary>
        public event EventHandler? RegistrationChanged;

        /// <summary>
        /// Load the persisted registration and verify it, first against the era
        /// it was issued in, then against the current rules.
        /// </summary>
        public bool verifyLicense()
        {
            // If the stored name or code is empty, no verification runs. The result stays Invalid,
            // and applyLicenseResult then clears any registration state.
            RegistrationStore store = RegistrationStore.Load();
            LicenseResult result = LicenseResult.Invalid;
            if (!string.IsNullOrEmpty(store.RegName) && !string.IsNullOrEmpty(store.RegCode))
            {
                // Tries the stored era first, so a code issued under an earlier era can still
                // validate. If that fails, it falls back to verification under the current rules.
                result = _licenseManager.VerifyLicenseForEra(store.RegName, store.RegCode, store.IssuedEra);
                if (!result.IsValid)
                    result = _licenseManager.VerifyLicense(store.RegName, store.RegCode);
                // When the code validates under a different era than the one stored, for example
                // stored 0 but reported 2, the store is rewritten. The next launch then checks the
                // matching era first.
                if (result.IsValid && result.IssuedEra != store.IssuedEra)
                {
                    store.IssuedEra = result.IssuedEra;
                    RegistrationStore.Save(store);
                }
            }
            // Runs for invalid results too, so a failed check resets the name, era and legacy flag
            // instead of leaving stale values.
            applyLicenseResult(result);
            return result.IsValid;
        }

        /// <summary>Verify and persist a name/code pair entered by the user.</summary>
        public bool applyRegistration(string name, string code)
        {
            // Captured before the result is applied, so the first-registration analytics event
            // fires only when the state moves from unregistered to registered.
            bool wasRegistered = _isRegistered;
            LicenseResult result = _licenseManager.VerifyLicense(name, code);
            // An invalid pair returns before anything is saved, leaving the current registration
            // and the store as they were.
            if (!result.IsValid)
                return false;

            // Persists the name as returned by verification and the code trimmed of surrounding
            // whitespace. A null code is stored as an empty string.
            RegistrationStore.Save(new RegistrationStore
            {
                RegName = result.Name,
                RegCode = (code ?? "").Trim(),
                IssuedEra = result.IssuedEra,
            });
            applyLicenseResult(result);
            if (!wasRegistered)
                AnalyticsService.shared.TrackFirstRegistration();
            RegistrationChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>Apply a registration carried in a license URL.</summary>
        public bool applyRegistrationFromUrl(string url)
        {
            // If the URL lacks either a name or a code, this returns false without verifying or
            // touching the store. Otherwise it goes through the same path as manual entry.
            ParsedLicense parsed = LicenseTextParser.ParseUrl(url);
            if (string.IsNullOrEmpty(parsed.Name) || string.IsNullOrEmpty(parsed.Code))
                return false;
            return applyRegistration(parsed.Name, parsed.Code);
        }

        /// <summary>
        /// The only place that sets the registration fields. The legacy flag is computed from the
        /// result whether or not it is valid.
        /// </summary>
        private void applyLicenseResult(LicenseResult result)
        {
            _isRegistered = result.IsValid;
            registeredName = result.IsValid ? result.Name : "";
            issuedEra = result.IsValid ? result.IssuedEra : 0;
            isLegacyLicense = LicenseUpgrade.IsLegacyLicense(result);
        }

        // -------------------------------------------------------------------------
        // Charts
        // -------------------------------------------------------------------------
        public int numChartsSelected => selectedCharts.Count;

        /// <summary>
        /// Index 0 is the innermost slot and the last index is the outermost, as used by
        /// indexOfInnermostNatalChart and setOutermostSelectedChartToTransits. After Initialize,
        /// the count stays between 1 and kMaxCharts.
        /// </summary>
        public ObservableCollection<SelectedChart> selectedCharts { get; } = new();

        /// <summary>
        /// These three lists receive the comment and chart-replacement updates that setComments and
        /// replaceChartsFromFile propagate when a chart file changes.
        /// </summary>
        public SelectedChartsList mruSelCharts { get; } = new(SelectedChartsListType.MRU);
        public SelectedChartsList wrkSelCharts { get; } = new(SelectedChartsListType.Working);
        public SelectedChartsList favSelCharts { get; } = new(SelectedChartsListType.Favorites);

        // -------------------------------------------------------------------------
        // Files list
        // -------------------------------------------------------------------------
        public MRUChartFiles mruChartFiles { get; } = new();

        // -------------------------------------------------------------------------
        // Places lists
        // -------------------------------------------------------------------------
        public PlacesList mruPlaces { get; } = new(PlacesListType.PlacesList_MRU);
        /// <summary>
        /// Both place lists feed the Favorites and Recently Used submenus built by
        /// getPlacesMenuWithCurrentPlace.
        /// </summary>
        public PlacesList favPlaces { get; } = new(PlacesListType.PlacesList_Favorites);

        // -------------------------------------------------------------------------
        // Pages window lists
        // -------------------------------------------------------------------------
        public PagesWindowStatesList mruPages { get; } = new(PagesListType.PagesList_MRU);
        /// <summary>
        /// mruPages is read and cleared by clearClearChartsSheetsMRU, which also closes the open
        /// sheet windows it lists.
        /// </summary>
        public PagesWindowStatesList favPages { get; } = new(PagesListType.PagesList_Favourites);

        // -------------------------------------------------------------------------
        // Calculated charts
        // All CalculatedChart objects for selectedCharts are pre-computed here so
        // ChartWheelController never calls computeCalculatedChart directly.
        // Indexed same as selectedCharts.
        // -------------------------------------------------------------------------
        public List<CalculatedChart?> calculatedCharts { get; } = new();

        /// <summary>
        /// Raised after the cached results are cleared, so a handler can call
        /// calculateSelectedChartsIfNeeded and get fresh results.
        /// </summary>
        public event EventHandler? SelectedChartsInvalidated;

        public void invalidateSelectedCharts()
        {
            // Entries are set to null rather than removed, which keeps the list the same length
            // and aligned with selectedCharts.
            for (int i = 0; i < calculatedCharts.Count; i++)
                calculatedCharts[i] = null;
            SelectedChartsInvalidated?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler? ChartAppearanceInvalidated;

        public void invalidateChartAppearance()
        {
            // Only notifies listeners. Cached calculations stay in place, so this path suits
            // changes that do not affect chart positions.
            ChartAppearanceInvalidated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Calculate all selected charts unconditionally.</summary>
        public void calculateSelectedCharts()
        {
            // Relies on calculatedCharts having at least as many entries as selectedCharts, which
            // Initialize and setNumChartsSelected maintain. A slot without a chart gets null.
            for (int i = 0; i < selectedCharts.Count; i++)
                calculatedCharts[i] = selectedCharts[i].HasChart ? computeCalculatedChart(selectedCharts[i]) : null;
        }

        /// <summary>Calculate only if any charts are uncalculated. Returns true if calculation was performed.</summary>
        public bool calculateSelectedChartsIfNeeded()
        {
            // If any slot with a chart lacks a result, every slot is recalculated, not just the
            // missing one. For example, with slots 0 and 1 cached and slot 2 null, all three are
            // recomputed.
            bool needed = false;
            for (int i = 0; i < selectedCharts.Count; i++)
            {
                if (selectedCharts[i].HasChart && calculatedCharts[i] == null)
                {
                    needed = true;
                    break;
                }
            }
            if (needed)
                calculateSelectedCharts();
            return needed;
        }

        // -------------------------------------------------------------------------
        // Controllers — one per singleton window, plus a list for dynamic ones.
        // -------------------------------------------------------------------------
        private readonly List<DynamicController> _dynamicControllers = new();
        private readonly List<GEphemController> _ephemControllers = new();
        private readonly List<AstroMapController> _astroMapControllers = new();
        private TEphemController? _tEphemController;
        private ChartSubsidController? _chartSubsidController;
        private ReportsController? _reportsController;
        private EclipseSearchController? _eclipseSearchController;
        private EventSelectorController? _eventSelectorController;
        private ChartSearchController? _chartSearchController;
        private ChartOpenWindow? _chartOpenController;
        private WheelEditorController? _wheelEditorController;
        private InterpsEditorController? _interpsEditorController;
        private AnimatorController? _animatorController;
        private PagesController? _pagesController;
        private SheetsManagerController? _sheetsManagerController;
        private bool _restoredSavedSheetWindows;

        public IReadOnlyList<DynamicController> dynamicControllers => _dynamicControllers;
        public IReadOnlyList<GEphemController> ephemControllers => _ephemControllers;
        public IReadOnlyList<AstroMapController> astroMapControllers => _astroMapControllers;
        public TEphemController? tEphemController => _tEphemController;
        public InterpsPopupController? interpsPopupController { get; private set; }

        // -------------------------------------------------------------------------
        // Constructor + lifecycle
        // -------------------------------------------------------------------------

        private AppController()
        {
            Initialize();
        }

        /// <summary>
        /// The order matters. Registration comes first, then the chart folders, then the slots are
        /// loaded from their temp files, then they are calculated, and finally shared helpers are
        /// wired up.
        /// </summary>
        public void Initialize()
        {
            // Load persisted registration first so verifyLicense can unlock if
            // need be. Mirrors SFAppController.Initialize loading SFReg.SFreg
            // before any window opens.
            verifyLicense();

            // On the first run the flag is false, so bundled charts are copied even if the user
            // folder already has charts. The flag is then saved, and later launches copy only into
            // an empty folder.
            bool hadReinstalledBundleCharts = AppDefaults.shared.haveReinstalledBundleCharts;
            copyChartsFromBundleIfNeeded(ignoreExistingChartFileCount: !hadReinstalledBundleCharts);
            if (!hadReinstalledBundleCharts)
            {
                AppDefaults.shared.haveReinstalledBundleCharts = true;
                AppDefaults.shared.Save();
            }

            int totalCharts = 0;
            // Loads all four slots from their persisted state. totalCharts becomes the highest
            // slot index holding a chart plus one, so if slot 1 is empty and slot 2 is filled the
            // total is still 3.
            SelectedChart[] tempCharts = new SelectedChart[4];
            for (int i = 0; i < 4; i++)
            {
                tempCharts[i] = new SelectedChart(i);
                if (tempCharts[i].chart != null)
                    totalCharts = i + 1;
            }

            // Example: with 3 saved but only slots 0 and 1 holding charts, 2 are selected. If no
            // slot has a chart, totalCharts of 0 clamps the value to 0, and the last check raises
            // it back to 1.
            int numberToSelect = AppDefaults.shared.selectedNumCharts;
            if (numberToSelect < 1) numberToSelect = 1;
            if (numberToSelect > totalCharts) numberToSelect = totalCharts;
            if (numberToSelect < 1) numberToSelect = 1;

            // Both lists are rebuilt in the same loop, so they start with equal lengths and a null
            // (uncalculated) entry per slot.
            selectedCharts.Clear();
            calculatedCharts.Clear();
            for (int i = 0; i < numberToSelect; i++)
            {
                selectedCharts.Add(tempCharts[i]);
                calculatedCharts.Add(null);
            }

            // Pre-compute all calculated charts so view controllers never recalculate.
            calculateSelectedCharts();

            // Sets each loaded slot's IsFavorite from favSelCharts before any window reads it.
            refreshFavoriteFlags();

            // Initialise ChartWheels now — this happens after SelectedChart tempfiles
            // are loaded so chartsSampleValues() sees real ephemeris data, not defaults.
            _ = ChartWheels.shared;

            // Wire up the timezone lookup helper so TEventListLocation can call it
            // without taking a hard dependency on the AcsAtlas assembly.
            TEventListLocation.atlasLookupTimeZoneForEvent = (ev) =>
                ACSAtlas.shared.lookupTimeZoneForEvent(ev, false, false) == TimezoneLookupResult.TZR_OK;
            // The lookup delegate reports true only for TZR_OK. The transition delegate forwards
            // date and place unchanged to the atlas.
            TEventListLocation.atlasNextDaylightSavingTimeTransitionAfterDate = (date, place) =>
                ACSAtlas.shared.nextDaylightSavingTimeTransitionAfterDate(date, place);
        }

        /// <summary>
        /// Copy any .SFcht found in the app bundle's Charts folder into the working
        /// charts folder. Idempotent — never overwrites user files (per spec).
        /// </summary>
        private static void copyChartsFromBundleIfNeeded(bool ignoreExistingChartFileCount)
        {
            // The returned folder is the chart file path, which may differ from the documents
            // folder after the fallbacks inside EnsureDefaultChartDocumentsPath.
            AppDefaults defaults = AppDefaults.shared;
            string documentsPath = EnsureDefaultChartDocumentsPath(defaults);

            // Copies when the destination has no .SFcht files or when the caller forces it. Files
            // that already exist under the same name are skipped, and a failed copy only skips
            // that one file.
            if (ChartFilesInPath(documentsPath).Length == 0 || ignoreExistingChartFileCount)
            {
                string bundleCharts = Path.Combine(AppContext.BaseDirectory, "Charts");
                foreach (string src in ChartFilesInPath(bundleCharts))
                {
                    string dst = Path.Combine(documentsPath, Path.GetFileName(src));
                    if (!File.Exists(dst))
                    {
                        try { File.Copy(src, dst); }
                        catch { /* missing read permission, etc. — silently skip */ }
                    }
                }
            }

            // Persists any paths that EnsureDefaultChartDocumentsPath corrected, even when no copy
            // took place.
            defaults.SaveDebounced();
        }

        /// <summary>
        /// A documents path that is blank, relative or missing is replaced with the default user
        /// folder. If creating it raises an IO or access error, the path falls back to a "User
        /// Files" folder under the settings root. An exception from that fallback creation reaches
        /// the caller.
        /// </summary>
        private static string EnsureDefaultChartDocumentsPath(AppDefaults defaults)
        {
            string root = SettingsPaths.DefaultUserFilesFolder();

            if (string.IsNullOrWhiteSpace(defaults.defAppDocumentsPath)
                || !Path.IsPathFullyQualified(defaults.defAppDocumentsPath)
                || !Directory.Exists(defaults.defAppDocumentsPath))
            {
                defaults.defAppDocumentsPath = root;
            }

            try
            {
                Directory.CreateDirectory(defaults.defAppDocumentsPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                defaults.defAppDocumentsPath = Path.Combine(SettingsPaths.Root, "User Files");
                Directory.CreateDirectory(defaults.defAppDocumentsPath);
            }

            // The chart path is reset to the documents path only when it is blank or relative. A
            // fully qualified path that does not exist is created rather than replaced, and it
            // falls back only if creation fails.
            if (string.IsNullOrWhiteSpace(defaults.defChartFilePath) || !Path.IsPathFullyQualified(defaults.defChartFilePath))
            {
                defaults.defChartFilePath = defaults.defAppDocumentsPath;
            }

            try
            {
                Directory.CreateDirectory(defaults.defChartFilePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                defaults.defChartFilePath = defaults.defAppDocumentsPath;
                Directory.CreateDirectory(defaults.defChartFilePath);
            }

            return defaults.defChartFilePath;
        }

        private static string[] ChartFilesInPath(string path)
        {
            // A blank path, a missing folder or an enumeration error all give an empty array, so
            // callers treat them as "no charts".
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return Array.Empty<string>();
            }

            try
            {
                // The pattern search is filtered again so that only files whose extension is
                // exactly .SFcht, compared ignoring case, are kept.
                return Directory.GetFiles(path, "*.SFcht")
                    .Where(file => string.Equals(Path.GetExtension(file), ".SFcht", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Build a places context menu rooted at Favorites, then Recently Used,
        /// then Home/UT timezone shortcuts.
        /// </summary>
        public ContextMenu getPlacesMenuWithCurrentPlace(
            ETPlace place, bool includeHome, bool includeUT, Action<ETPlace> selectPlace)
        {
            // Items run in this order: Favorites, then Recently Used, then the optional Home and
            // UT items, each preceded by a separator. Choosing an item calls the caller's
            // selectPlace rather than changing any chart here.
            var menu = new ContextMenu();

            // Favorites submenu — always first.
            menu.Items.Add(createPlacesListMenuItem("Favorites", favPlaces, PlacesListType.PlacesList_Favorites, place, selectPlace));

            // Recently Used submenu.
            menu.Items.Add(createPlacesListMenuItem("Recently Used", mruPlaces, PlacesListType.PlacesList_MRU, place, selectPlace));

            // Home and UT timezone shortcuts (only on the "Set Chart Place" top-level items).
            if (includeHome)
            {
                menu.Items.Add(new Separator());
                // The home place is read when the menu is built. Clicking passes Clone() of that
                // captured object to selectPlace.
                var homePlace = AppDefaults.shared.defPlaceHome;
                var homeItem = new MenuItem
                {
                    Header = $"Home ({MenuText.Escape(homePlace.shortName(50))})",
                };
                homeItem.Click += (_, _) => selectPlace((ETPlace)homePlace.Clone());
                menu.Items.Add(homeItem);
            }

            if (includeUT)
            {
                menu.Items.Add(new Separator());
                var utItem = new MenuItem
                {
                    Header = "UT 0:00 Timezone",
                };
                utItem.Click += (_, _) =>
                {
                    // Each click builds a new ETPlace set to the UT null location, so no earlier
                    // selection is reused.
                    var utPlace = new ETPlace();
                    utPlace.setToNullLocationUT();
                    selectPlace(utPlace);
                };
                menu.Items.Add(utItem);
            }

            return menu;
        }

        /// <summary>
        /// Builds one checkable item per place. The entry equal to currentPlace is checked and
        /// disabled; the others select a clone and, in the MRU list, also move that place to
        /// most-recent. indexInFavorites keeps the last matching favorite index and decides whether
        /// the toggle says Add or Remove.
        /// </summary>
        private MenuItem createPlacesListMenuItem(
            string title, PlacesList placesList, PlacesListType placesListType,
            ETPlace currentPlace, Action<ETPlace> selectPlace)
        {
            var submenu = new MenuItem { Header = title };
            int indexInFavorites = -1;

            for (int i = 0; i < placesList.count; i++)
            {
                var place = placesList.placeAtIndex(i);
                // Null entries are skipped but still count toward placesList.count, so "None"
                // appears only when the count itself is zero.
                if (place == null) continue;

                var menuItem = new MenuItem
                {
                    Header    = place.shortName(50),
                    IsCheckable = true,
                    IsChecked   = place.isEqual(currentPlace),
                    IsEnabled   = !place.isEqual(currentPlace),
                };

                // A for-loop variable is shared by all iterations, so without this copy every
                // click handler would see the final value of i.
                int index = i; // capture

                if (menuItem.IsChecked)
                {
                    if (placesListType == PlacesListType.PlacesList_Favorites)
                        indexInFavorites = index;
                }
                else
                {
                    menuItem.Click += (_, _) =>
                    {
                        // The place is fetched again by index when clicked, and a null result ends
                        // the handler without calling selectPlace.
                        var p = placesList.placeAtIndex(index);
                        if (p == null) return;
                        selectPlace((ETPlace)p.Clone());
                        if (placesListType == PlacesListType.PlacesList_MRU)
                            mruPlaces.setAsLatestUsedPlace((ETPlace)p.Clone());
                    };
                }

                submenu.Items.Add(menuItem);
            }

            if (placesList.count == 0)
                submenu.Items.Add(new MenuItem { Header = "None", IsEnabled = false });

            // Favorites-only: Add/Remove current place.
            if (placesListType == PlacesListType.PlacesList_Favorites)
            {
                submenu.Items.Add(new Separator());
                var favoritesItem = new MenuItem
                {
                    Header = indexInFavorites >= 0 ? "Remove from Favorites" : "Add to Favorites",
                };
                // Remove uses the index captured when the menu was built. Add stores a clone of
                // the current place through setAsLatestUsedPlace on the favorites list.
                favoritesItem.Click += (_, _) =>
                {
                    if (indexInFavorites >= 0)
                        favPlaces.deletePlaceAtIndex(indexInFavorites);
                    else
                        favPlaces.setAsLatestUsedPlace((ETPlace)currentPlace.Clone());
                };
                submenu.Items.Add(favoritesItem);
            }

            // Clear needs at least one item in the list.
            if (placesList.count > 0)
            {
                // Clear appears only when the list has entries, and it empties the list that backs
                // this submenu.
                submenu.Items.Add(new Separator());
                var clearItem = new MenuItem
                {
                    Header = placesListType == PlacesListType.PlacesList_MRU ? "Clear Recently Used" : "Clear Favorites",
                };
                clearItem.Click += (_, _) => placesList.clear();
                submenu.Items.Add(clearItem);
            }

            return submenu;
        }

        // -------------------------------------------------------------------------
        // Window controllers
        // -------------------------------------------------------------------------

        /// <summary>
        /// Open a new Dynamic window. These stack —
        /// each click reveals another Dynamic window.
        /// </summary>
        public DynamicController showDynamicWindow(Window? owner = null)
        {
            // Each call creates another window. The Closed handler removes it from the tracking
            // list, so dynamicControllers lists only windows still open.
            var controller = new DynamicController();
            _dynamicControllers.Add(controller);
            controller.Closed += (_, _) => _dynamicControllers.Remove(controller);
            controller.Show();
            AnalyticsService.shared.trackAnalyticsEvent( "Dynamic");
            return controller;
        }

        /// <summary>
        /// Open a new Graphic Ephemeris window. Stacks like Dynamic — each call
        /// adds another window.
        /// </summary>
        public GEphemController showGEphemWindow(Window? owner = null)
        {
            var controller = new GEphemController();
            _ephemControllers.Add(controller);
            controller.Closed += (_, _) => _ephemControllers.Remove(controller);
            controller.Show();
            AnalyticsService.shared.trackAnalyticsEvent( "Graphic Ephemeris");
            return controller;
        }

        /// <summary>
        /// Open a new Astro Map window. <paramref name="selectedChartID"/> is
        /// 0-based (C# convention; the Map page converts to 1-based for
        /// location-map line lookups). Stacks like Dynamic — each call adds
        /// another window (matches Windows iAstroMapWindow per the spec).
        /// </summary>
        public AstroMapController showAstroMapWindow(Window? owner = null, int selectedChartID = 0)
        {
            // Fills any missing cached results before the map window is constructed.
            // selectedChartID is passed through unchanged.
            calculateSelectedChartsIfNeeded();
            var controller = new AstroMapController(selectedChartID);
            _astroMapControllers.Add(controller);
            controller.Closed += (_, _) => _astroMapControllers.Remove(controller);
            controller.Show();
            AnalyticsService.shared.trackAnalyticsEvent( "Astro Maps");
            return controller;
        }

        /// <summary>
        /// Open or bring forward the single Ephemeris Tables window. Unlike Dynamic,
        /// each call does NOT add a new window — it refreshes the existing one.
        /// Matches Windows iTEphemController singleton behavior.
        /// </summary>
        public TEphemController showTEphemWindow(Window? owner = null)
        {
            // An instance is reused only if it exists and is visible. Otherwise a new one is
            // created, and its Closed handler clears the field.
            if (_tEphemController is { IsVisible: true } existing)
            {
                WindowActivation.RestoreAndActivate(_tEphemController);
                AnalyticsService.shared.trackAnalyticsEvent( "Ephemeris Tables");
                return _tEphemController;
            }

            _tEphemController = new TEphemController();
            _tEphemController.Closed += (_, _) => _tEphemController = null;
            _tEphemController.Show();
            AnalyticsService.shared.trackAnalyticsEvent( "Ephemeris Tables");
            return _tEphemController;
        }

        /// <summary>
        /// Open the Chart Listings window. If one is already open, bring it forward.
        /// </summary>
        public ReportsController showReportsWindow(Window? owner = null)
        {
            // The cache is filled first. Only entries with a non-null chart are passed, so with
            // three slots where slot 1 has no result the window gets two charts.
            calculateSelectedChartsIfNeeded();

            if (_reportsController is { IsVisible: true } existing)
            {
                _reportsController.SetCalculatedCharts(calculatedCharts.Where(c => c?.chart != null).Cast<CalculatedChart>());
                WindowActivation.RestoreAndActivate(_reportsController);
                AnalyticsService.shared.trackAnalyticsEvent( "Listings");
                return _reportsController;
            }

            _reportsController = new ReportsController();
            _reportsController.SetCalculatedCharts(calculatedCharts.Where(c => c?.chart != null).Cast<CalculatedChart>());
            _reportsController.Closed += (_, _) => _reportsController = null;
            _reportsController.Show();
            AnalyticsService.shared.trackAnalyticsEvent( "Listings");
            return _reportsController;
        }

        /// <summary>Singleton variant matching Windows's <c>TEclipseSearchController.StartWindow</c>.</summary>
        public EclipseSearchController showEclipseSearchController(Window? owner = null)
        {
            calculateSelectedChartsIfNeeded();
            if (_eclipseSearchController is { IsVisible: true } existing)
            {
                // An already open search window is told to invalidate its charts so it picks up
                // the current selection instead of what it showed before.
                _eclipseSearchController.invalidateCharts();
                WindowActivation.RestoreAndActivate(_eclipseSearchController);
                AnalyticsService.shared.trackAnalyticsEvent( "Eclipse Search");
                return _eclipseSearchController;
            }

            _eclipseSearchController = new EclipseSearchController();
            _eclipseSearchController.Closed += (_, _) => _eclipseSearchController = null;
            _eclipseSearchController.Show();
            AnalyticsService.shared.trackAnalyticsEvent( "Eclipse Search");
            return _eclipseSearchController;
        }

        /// <summary>
        /// Singleton Event Selector — Help → Search → Search for Events.
        /// Opens the existing instance if already open; otherwise creates a new one.
        /// </summary>
        public EventSelectorController showEventSelectorController(Window? owner = null)
        {
            calculateSelectedChartsIfNeeded();
            if (_eventSelectorController is { IsVisible: true } existing)
            {
                // Same reuse rule as the eclipse search: refresh the existing window's chart view
                // before bringing it forward.
                _eventSelectorController.invalidateCharts();
                WindowActivation.RestoreAndActivate(_eventSelectorController);
                AnalyticsService.shared.trackAnalyticsEvent( "Event Search");
                return _eventSelectorController;
            }

            _eventSelectorController = new EventSelectorController();
            _eventSelectorController.Closed += (_, _) => _eventSelectorController = null;
            _eventSelectorController.Show();
            AnalyticsService.shared.trackAnalyticsEvent( "Event Search");
            return _eventSelectorController;
        }

        /// <summary>
        /// Singleton Chart Search window — Help → Search → Search for Celestial Configurations.
        /// Opens the existing instance (bringing it to front) if already open;
        /// otherwise creates a new one.
        /// </summary>
        public ChartSearchController showChartSearchController(Window? owner = null)
        {
            calculateSelectedChartsIfNeeded();
            if (_chartSearchController is { IsVisible: true } existing)
            {
                // The reused window refreshes its appearance rather than its chart list.
                _chartSearchController.invalidateAppearance();
                WindowActivation.RestoreAndActivate(_chartSearchController);
                AnalyticsService.shared.trackAnalyticsEvent( "Chart Search");
                return _chartSearchController;
            }

            _chartSearchController = new ChartSearchController();
            _chartSearchController.Closed += (_, _) => _chartSearchController = null;
            _chartSearchController.Show();
            AnalyticsService.shared.trackAnalyticsEvent( "Chart Search");
            return _chartSearchController;
        }

        /// <summary>
        /// Open the "Choose a Chart" window in generic file-opening mode (no chart selected).
        /// Called from the Toolbox's Open Chart button and the ^O keyboard shortcut.
        /// </summary>
        public ChartOpenWindow showChartOpenWindowGeneric(Window? owner = null)
        {
            // Slot 0 is passed only to fill the parameter. genericOpen marks that no slot is
            // targeted.
            return showChartOpenWindow(owner, 0, genericOpen: true);
        }

        /// <summary>
        /// Open/reuse the "Choose a Chart" window.
        /// When <paramref name="genericOpen"/> is true, no chart slot is targeted (file-browsing mode).
        /// Otherwise <paramref name="slotIndex"/> is the 0-based selected-chart slot.
        /// A single instance is reused across calls — matches Windows iChartOpenWindow / iOpenChartWindow.
        /// </summary>
        public ChartOpenWindow showChartOpenWindow(Window? owner, int slotIndex, bool genericOpen)
        {
            // An open window is retargeted in place, either to generic browsing or to the
            // requested slot, before being activated.
            if (_chartOpenController is { IsVisible: true } existing)
            {
                if (genericOpen)
                    _chartOpenController.SetForGenericChartOpen();
                else
                    _chartOpenController.SetWithChartSelectionId(slotIndex);
                WindowActivation.RestoreAndActivate(_chartOpenController);
                AnalyticsService.shared.trackAnalyticsEvent( "Chart Open");
                return _chartOpenController;
            }

            _chartOpenController = new ChartOpenWindow(slotIndex, genericOpen);
            _chartOpenController.Closed += (_, _) => _chartOpenController = null;
            _chartOpenController.Show();
            AnalyticsService.shared.trackAnalyticsEvent( "Chart Open");
            return _chartOpenController;
        }

        /// <summary>
        /// Open a specific SFcht file (by full path string). Creates a silent ChartOpenWindow
        /// targeting slot 0 with the file already selected, then opens it — equivalent to
        /// double-clicking a file in Choose a Chart. Used by WelcomeController when the
        /// user clicks a tile, and by the MRU file list in Edit > Open.
        /// </summary>
        public void openChartFile(string chartFileToOpen)
        {
            // If the window is already open, it switches to the given file. Otherwise a new
            // generic window is created, and the file is set before Show, so the window opens with
            // it selected.
            if (_chartOpenController is { IsVisible: true } existing)
            {
                _chartOpenController.SetWithChartFile(chartFileToOpen);
                WindowActivation.RestoreAndActivate(_chartOpenController);
                AnalyticsService.shared.trackAnalyticsEvent( "Chart Open");
                return;
            }

            _chartOpenController = new ChartOpenWindow(slotIndex: 0, genericOpen: true);
            _chartOpenController.Closed += (_, _) => _chartOpenController = null;
            _chartOpenController.SetWithChartFile(chartFileToOpen);
            _chartOpenController.Show();
            AnalyticsService.shared.trackAnalyticsEvent( "Chart Open");
        }

        /// <summary>
        /// Open (or bring forward) the Chart Wheel Editor window.
        /// The window is a singleton — only one instance is ever open.
        /// </summary>
        public WheelEditorController showWheelEditorController(Window? owner = null)
        {
            calculateSelectedChartsIfNeeded();
            // Reuse refreshes appearance after the cache was filled above. This window records no
            // analytics event.
            if (_wheelEditorController is { IsVisible: true } existing)
            {
                _wheelEditorController.invalidateAppearance();
                WindowActivation.RestoreAndActivate(_wheelEditorController);
                return _wheelEditorController;
            }

            _wheelEditorController = new WheelEditorController();
            _wheelEditorController.Closed += (_, _) => _wheelEditorController = null;
            _wheelEditorController.Show();
            return _wheelEditorController;
        }

        /// <summary>
        /// Open (or bring forward) the Interpretation Book Editor window.
        /// The window is a singleton — matches Windows InterpsEditorController.
        /// </summary>
        public InterpsEditorController showInterpsEditorController(Window? owner = null)
        {
            if (_interpsEditorController is { IsVisible: true } existing)
            {
                WindowActivation.RestoreAndActivate(_interpsEditorController);
                AnalyticsService.shared.trackAnalyticsEvent( "Interps Editor");
                return _interpsEditorController;
            }

            _interpsEditorController = new InterpsEditorController();
            _interpsEditorController.Closed += (_, _) => _interpsEditorController = null;
            _interpsEditorController.Show();
            AnalyticsService.shared.trackAnalyticsEvent( "Interps Editor");
            return _interpsEditorController;
        }

        /// <summary>
        /// Open (or bring forward) the Animator window.
        /// The window is a singleton.
        /// </summary>
        public AnimatorController showAnimatorController(Window? owner = null)
        {
            // Reuse only activates the window. No chart calculation or refresh is requested here.
            if (_animatorController is { IsVisible: true } existing)
            {
                WindowActivation.RestoreAndActivate(_animatorController);
                return _animatorController;
            }

            _animatorController = new AnimatorController();
            _animatorController.Closed += (_, _) => _animatorController = null;
            _animatorController.Show();
            return _animatorController;
        }

        /// <summary>
        /// Open (or bring forward) the Pages window.
        /// The window is a singleton.
        /// </summary>
        public PagesController showPagesController(Window? owner = null)
        {
            calculateSelectedChartsIfNeeded();
            // The cache is filled before either path, and an existing Pages window refreshes its
            // appearance before it is activated.
            if (_pagesController is { IsVisible: true } existing)
            {
                _pagesController.invalidateAppearance();
                WindowActivation.RestoreAndActivate(_pagesController);
                return _pagesController;
            }

            _pagesController = new PagesController();
            _pagesController.Closed += (_, _) => _pagesController = null;
            _pagesController.Show();
            return _pagesController;
        }

        /// <summary>
        /// Open (or bring forward) the singleton Sheets Manager window, refreshing
        /// its display when it is already open.
        /// </summary>
        public SheetsManagerController showSheetsManagerController(Window? owner = null)
        {
            // Reuse refreshes the displayed lists first. refreshSheetsMRULists does the same
            // refresh without opening the window.
            if (_sheetsManagerController is { IsVisible: true } existing)
            {
                _sheetsManagerController.refreshDisplay();
                WindowActivation.RestoreAndActivate(_sheetsManagerController);
                AnalyticsService.shared.trackAnalyticsEvent( "Sheets Manager");
                return _sheetsManagerController;
            }

            _sheetsManagerController = new SheetsManagerController();
            _sheetsManagerController.Closed += (_, _) => _sheetsManagerController = null;
            _sheetsManagerController.Show();
            AnalyticsService.shared.trackAnalyticsEvent( "Sheets Manager");
            return _sheetsManagerController;
        }

        public void refreshSheetsMRULists()
        {
            _sheetsManagerController?.refreshDisplay();
        }

        /// <summary>
        /// Matches Windows Edit → Clear Charts Sheets MRU.
        /// </summary>
        public void clearClearChartsSheetsMRU()
        {
            // Resets all kMaxCharts slots to current transits, including unselected ones built
            // with new SelectedChart(i). Their saved temp state is overwritten too, and the count
            // then collapses to one slot.
            for (int i = 0; i < kMaxCharts; i++)
            {
                var slot = i < selectedCharts.Count ? selectedCharts[i] : new SelectedChart(i);
                var newChart = TSF6Chart.CreateCurrentTransits();
                slot.setFromChart(newChart);
                slot.removeAnyCustomPointsAndAspects();
                slot.selectionIndex = i;
                slot.saveToTempFile();
            }

            // setNumChartsSelected returns early when the count is already 1 and so skips its own
            // refresh. In that case the favorite flags and invalidation are run here explicitly.
            bool needsInvalidate = selectedCharts.Count == 1;
            setNumChartsSelected(1);
            if (needsInvalidate)
            {
                refreshFavoriteFlags();
                invalidateSelectedCharts();
            }

            mruSelCharts.clear();

            // All states are collected before any window closes, so no index into mruPages is read
            // while windows are closing.
            var pages = new List<PageWindowState>();
            for (int i = 0; i < mruPages.count; i++)
            {
                if (mruPages.pageWindowStateAtIndex(i) is { } state)
                    pages.Add(state);
            }

            foreach (var state in pages)
            {
                // Only sheets with an open window are closed. The saved states are then dropped by
                // clearing mruPages.
                var controller = SheetWindowController.sheetWindowControllerFromIdentifierIfExists(state.identifier);
                if (controller == null)
                    continue;
                controller.Close();
            }

            mruPages.clear();
            refreshSheetsMRULists();
        }

        public void restoreAllSavedSheetWindows(Window? owner = null)
        {
            // One-shot guard: saved sheets are restored at most once per controller instance, even
            // if several callers request it.
            if (_restoredSavedSheetWindows)
                return;

            _restoredSavedSheetWindows = true;
            SheetWindowController.restoreAllSavedSheets(owner);
        }

        /// <summary>
        /// Open/reuse the Chart Subsid window in generic no-chart state.
        /// Called from the main window's Subsid buttons, matching Windows
        /// <c>iChartSubsidController.Instance.SetWithChart(-1, scsNOCHART)</c>.
        /// </summary>
        public ChartSubsidController showChartSubsidWindowGeneric(Window? owner = null)
        {
            // The controller is set to generic mode before activation. A newly created Subsid
            // controller is not Shown here; RestoreAndActivate is the only display call.
            var controller = GetChartSubsidController(owner);
            controller.SetForGenericFileOpen();
            WindowActivation.RestoreAndActivate(controller);
            AnalyticsService.shared.trackAnalyticsEvent( "Chart Subsid");
            return controller;
        }

        /// <summary>
        /// Open/reuse the Chart Subsid window for a 0-based chart slot.
        /// A single ChartSubsidController instance is reused across calls —
        /// matches the Windows <c>iChartSubsidWindow</c> singleton.
        /// </summary>
        public ChartSubsidController showChartSubsidWindow(Window? owner, int slotIndex, SubsidChartType? type = null)
        {
            var controller = GetChartSubsidController(owner);

            // A null type keeps the controller's current subsid type, so calls without a type only
            // change the targeted slot.
            controller.SetWithChartSelectionId(slotIndex, type ?? controller.subsidChartType);
            WindowActivation.RestoreAndActivate(controller);
            AnalyticsService.shared.trackAnalyticsEvent( "Chart Subsid");
            return controller;
        }

        private ChartSubsidController GetChartSubsidController(Window? owner)
        {
            // Reuses a visible instance. Otherwise it creates one whose Closed handler clears the
            // field, and leaves showing it to the callers.
            if (_chartSubsidController is { IsVisible: true } existing)
                return _chartSubsidController;

            _chartSubsidController = new ChartSubsidController();
            _chartSubsidController.Closed += (_, _) => _chartSubsidController = null;
            return _chartSubsidController;
        }

        public void showPopupInterpsWithMainHeader(string mainHeader, string header, string body, Window? owner = null)
        {
            // A non-empty header is wrapped in a centered div placed before the body. An empty
            // header leaves the body on its own.
            var reportEntry = new ReportEntry { title = mainHeader };
            if (header.Length > 0)
                reportEntry.text = "<div class=centered>" + header + "</div>" + body;
            else
                reportEntry.text = body;

            // The shared popup receives the entry, so each call replaces the content of the same
            // window.
            var controller = showInterpsPopupWindow(this, owner);
            controller.SetReportEntry(reportEntry);
        }

        /// <summary>
        /// Open (or bring forward) the singleton Interps popup window.  Matches
        /// Windows' <c>FormInterpretations</c> — one shared popup used by every
        /// click-on-chart-object flow on the Page, Wheel, Gosub, Infobar, and
        /// Zodiac Replay windows, updating the same window content in place
        /// rather than stacking windows on each click.
        /// </summary>
        public InterpsPopupController showInterpsPopupWindow(object? sender = null, Window? owner = null)
        {
            // One popup is reused across calls. Its Closed handler resets the property so the next
            // call creates a new one.
            if (interpsPopupController is { IsVisible: true } existing)
            {
                WindowActivation.RestoreAndActivate(interpsPopupController);
                return interpsPopupController;
            }

            interpsPopupController = new InterpsPopupController();
            interpsPopupController.Closed += (_, _) => interpsPopupController = null;
            interpsPopupController.Show();
            return interpsPopupController;
        }

        // -------------------------------------------------------------------------
        // Chart comment / file sync
        // -------------------------------------------------------------------------

        public void setComments(string comments, string file, ulong index)
        {
            // Updates every selected slot and all three chart lists that refer to the same file
            // and chart index, so the comment matches everywhere.
            SelectedChart.setComments(comments, selectedCharts, file, index);
            mruSelCharts.setComments(comments, file, index);
            favSelCharts.setComments(comments, file, index);
            wrkSelCharts.setComments(comments, file, index);
        }

        public void replaceChartsFromFile(string file, ulong index, TSF6Chart chart)
        {
            // Invalidation happens only when a selected slot was actually replaced. Changes that
            // affect only the MRU, favorite or working lists trigger no recalculation.
            bool replaced = SelectedChart.replaceChartsIn(selectedCharts, file, index, chart);
            mruSelCharts.replaceChartsFromFile(file, index, chart);
            favSelCharts.replaceChartsFromFile(file, index, chart);
            wrkSelCharts.replaceChartsFromFile(file, index, chart);
            if (replaced)
                invalidateSelectedCharts();
        }

        // -------------------------------------------------------------------------
        // Chart appearance
        // -------------------------------------------------------------------------

        public event EventHandler? AnimationStateChanged;

        // -------------------------------------------------------------------------
        // Animation / chart stepping
        // -------------------------------------------------------------------------
        private const double kAnimationIntervalSecs = 0.1;
        /// <summary>
        /// Timer periods for Play (0.1 s) and the clock (1 s). kAnimationIntervalSecs is also the
        /// smallest zone correction that stepChartsToDate applies.
        /// </summary>
        private const double kClockIntervalSecs = 1.0;

        /// <summary>
        /// A non-null timer means Play or the clock is running. chartIsAnimating derives from it,
        /// and stepChartsBy skips its time-zone relabelling while it is set.
        /// </summary>
        private DispatcherTimer? _animationTimer;
        private bool _animateInReverse;
        private bool _clockIsRunning;

        public bool chartIsAnimating => _animationTimer != null;
        public bool clockIsRunning => _clockIsRunning;
        public bool animateInReverse => _animateInReverse;

        /// <summary>
        /// Stops any running timer and makes sure a dynamic chart exists, possibly by adding a
        /// transits slot. It then steps to now at once and again every second. If permission is
        /// refused, listeners are still notified so the UI can reset its state.
        /// </summary>
        public void startRealtimeClock(bool enable)
        {
            if (enable)
            {
                if (!canStartAnimating(showMessageIfCannotStart: true))
                    return;
                stopAnimation();
                if (!havePermissionForChartStepping(ChartSteppingType.ChartSteppingType_RunClock))
                {
                    AnimationStateChanged?.Invoke(this, EventArgs.Empty);
                    return;
                }

                _clockIsRunning = true;
                // The immediate step updates the charts without waiting a full second for the
                // first tick.
                stepChartsToClock();
                _animationTimer = new DispatcherTimer
                {
                    Interval = System.TimeSpan.FromSeconds(kClockIntervalSecs)
                };
                _animationTimer.Tick += (_, _) => stepChartsToClock();
                _animationTimer.Start();
                AnimationStateChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                stopAnimation();
            }
        }

        public void stepToNow()
        {
            // Stops any animation, makes sure a steppable chart exists, renames the outermost
            // natal chart to "Transits", then moves the charts to the current UTC time.
            stopAnimation();
            if (!havePermissionForChartStepping(ChartSteppingType.ChartSteppingType_SetToNow))
                return;
            setChartNameForTransitsType(ChartTransitsType.ChartTransitsType_Transits);
            stepChartsToDate(DateTime.UtcNow);
        }

        public void stepChart(bool reverse)
        {
            if (!canStartAnimating(showMessageIfCannotStart: true))
                return;
            stopAnimation();
            if (!havePermissionForChartStepping(ChartSteppingType.ChartSteppingType_Step))
                return;
            // The direction is stored so that later calls to stepChartsByDefaultAmount keep going
            // the same way.
            _animateInReverse = reverse;
            // Example: with a default of 3 days and reverse set, the charts move by -3 days.
            int number = AppDefaults.shared.defStepNumber;
            if (reverse)
                number = -number;
            stepChartsBy(number, AppDefaults.shared.defStepUnit);
        }

        public void runChart(bool reverse)
        {
            if (!canStartAnimating(showMessageIfCannotStart: true))
                return;
            stopAnimation();
            // The order matters: the old timer is stopped before the permission check, which may
            // add a transits slot to step.
            if (!havePermissionForChartStepping(ChartSteppingType.ChartSteppingType_Play))
            {
                AnimationStateChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            _animateInReverse = reverse;
            _animationTimer = new DispatcherTimer
            {
                Interval = System.TimeSpan.FromSeconds(kAnimationIntervalSecs)
            };
            // Each tick steps by the current default amount in the stored direction. Changing the
            // step number or unit during play takes effect on the next tick.
            _animationTimer.Tick += (_, _) => stepChartsByDefaultAmount();
            _animationTimer.Start();
            AnimationStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void stopAnimation()
        {
            // When a timer was running, the outermost natal chart is renamed to "Transits" and a
            // zero step runs. With the timer now null, that step takes the time-zone lookup path
            // and settles the final chart. The flags are reset and listeners notified even when
            // nothing was running.
            if (_animationTimer != null)
            {
                _animationTimer.Stop();
                _animationTimer = null;
                setChartNameForTransitsType(ChartTransitsType.ChartTransitsType_Transits);
                stepChartsBy(0, AppDefaults.shared.defStepUnit);
            }
            _clockIsRunning = false;
            _animateInReverse = false;
            AnimationStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void stepChartsToClock()
        {
            // Marks the outermost natal chart as "Clock" while the realtime clock drives it.
            setChartNameForTransitsType(ChartTransitsType.ChartTransitsType_Clock);
            stepChartsToDate(DateTime.UtcNow);
        }

        public void stepChartsByDefaultAmount()
        {
            int number = AppDefaults.shared.defStepNumber;
            if (_animateInReverse)
                number = -number;
            stepChartsBy(number, AppDefaults.shared.defStepUnit);
        }

        public void stepChartsToDate(DateTime dateUtc)
        {
            // In demo mode, a target later than now shows a message and changes no chart.
            if (isDemo && dateUtc > DateTime.UtcNow)
            {
                showDemoLimitationMessage("Chart may not be stepped or run beyond the current date.");
                return;
            }

            // Only dynamic-type slots are changed, working from the outermost slot inward. Each
            // changed slot is saved to its temp file before the charts are invalidated.
            for (int i = selectedCharts.Count - 1; i >= 0; i--)
            {
                var sc = selectedCharts[i];
                var record = sc.chart?.StoredChart;
                if (record is null || !record.isDynamicType())
                    continue;

                // UTC is turned into local time using the chart's current zone. For example, with
                // Zone 5.0, 12:00 UT becomes 07:00 local.
                float oldZone = record.EventDetails.TimeZone.Zone;
                DateTime localDate = dateUtc.AddHours(-oldZone);
                setEventDateTimeFromDateTime(record.EventDetails.DateTime, localDate);
                // An InvalidOperationException from the lookup leaves the zone unchanged, so the
                // correction below comes out as zero.
                try { _ = ACSAtlas.shared.lookupTimeZoneForEvent(record.EventDetails, false, false); }
                catch (InvalidOperationException) { }

                // If the lookup changed the zone, for example from 5 to 4, the correction is
                // (5-4)*3600 = 3600 s, and 07:00 becomes 08:00. That keeps the same UT instant
                // under the new zone.
                double zoneCorrectionSecs = (oldZone - record.EventDetails.TimeZone.Zone) * 3600.0;
                if (Math.Abs(zoneCorrectionSecs) > kAnimationIntervalSecs)
                {
                    DateTime corrected = localDate.AddSeconds(zoneCorrectionSecs);
                    setEventDateTimeFromDateTime(record.EventDetails.DateTime, corrected);
                }

                sc.saveToTempFile();
            }

            displaySteppedCharts();
        }

        public void stepChartsBy(int number, StepUnit unit)
        {
            // The same second count is used both for fixed-length units and for the demo
            // future-date check, whatever the unit.
            double searchIntervalSecs = SecondsForStep(number, unit);
            // Holds the UT Julian day of the first stepped slot. Every later slot is set to that
            // same instant, so all stepped charts stay simultaneous.
            double? sharedStepJulianDay = null;

            for (int chartIndex = selectedCharts.Count - 1; chartIndex >= 0; chartIndex--)
            {
                var sc = selectedCharts[chartIndex];
                var record = sc.chart?.StoredChart;
                if (record is null)
                    continue;

                // A slot can be stepped if its chart is dynamic, or if a single natal chart is
                // selected in rectification mode or large-step mode.
                bool canStepChart = record.isDynamicType() || inSingleChartRectificationMode() || inSingleChartLargeStepMode();
                if (!canStepChart)
                    continue;

                var dt = record.EventDetails.DateTime;
                // In demo mode, a forward step that would land after the local current time stops
                // animation and returns. The year range check keeps the DateTime construction
                // valid.
                if (isDemo
                    && number > 0
                    && dt.Year >= 1
                    && dt.Year <= 9999
                    && DateTimeSafe.AddSecondsClamped(DateTimeFromEventDateTime(dt), searchIntervalSecs) > DateTime.Now)
                {
                    stopAnimation();
                    showDemoLimitationMessage("Chart may not be stepped or run beyond the current date.");
                    return;
                }

                if (sharedStepJulianDay.HasValue)
                {
                    // Turns the shared UT instant into this chart's local time. For example, a UT
                    // Julian day J with Zone 5 gives a local Julian day of J - 5/24.
                    double newJD = sharedStepJulianDay.Value - (record.EventDetails.TimeZone.Zone / 24.0);
                    dt.setFromJDGregorian(newJD);
                }
                else
                {
                    switch (unit)
                    {
                        case StepUnit.StepUnit_Second:
                        case StepUnit.StepUnit_Minute:
                        case StepUnit.StepUnit_Hour:
                        case StepUnit.StepUnit_Day:
                        case StepUnit.StepUnit_Week:
                            // Fixed-length units add seconds while leaving the zone unchanged. For
                            // example, 2 hours adds 7200 s.
                            dt.addTimeIntervalStaticTZ(searchIntervalSecs);
                            break;

                        case StepUnit.StepUnit_Month:
                        {
                            // Calendar months carry into the year and clamp the day. For example,
                            // November plus 3 gives 14, which wraps to 2 with the year raised by
                            // one, and January 31 plus 1 month becomes the last day of February.
                            int newMonth = dt.Month + number;
                            while (newMonth > 12) { newMonth -= 12; dt.Year += 1; }
                            while (newMonth < 1)  { newMonth += 12; dt.Year -= 1; }
                            dt.Month = (byte)newMonth;
                            int daysInMonth = DateMath.daysInMonth(dt.Year, dt.Month);
                            if (dt.Day > daysInMonth)
                                dt.Day = (byte)daysInMonth;
                            break;
                        }
                        case StepUnit.StepUnit_Year:
                            // Year steps change only the year field and do no day-of-month
                            // adjustment.
                            dt.Year += number;
                            break;
                    }
                }

                // Animation leaves the TZ label fixed (esp. UT place).
                if (_animationTimer == null)
                {
                    // Outside animation, the zone is looked up again after the step. If it
                    // changed, for example across a daylight saving transition, the local time is
                    // shifted by the opposite amount, plus the small fixed day fraction, so the UT
                    // instant is kept.
                    float oldTz = record.EventDetails.TimeZone.Zone;
                    try { _ = ACSAtlas.shared.lookupTimeZoneForEvent(record.EventDetails, false, false); }
                    catch (InvalidOperationException) { }
                    float zoneChange = record.EventDetails.TimeZone.Zone - oldTz;
                    if (zoneChange != 0f)
                    {
                        double zoneChangeDays = zoneChange / 24.0 - 1.1574074074074074e-06;
                        dt.addJDIntervalStaticTZ(-zoneChangeDays);
                    }
                }

                // Captured from the first stepped slot after its zone has settled, as UT (local
                // Julian day plus zone/24).
                if (!sharedStepJulianDay.HasValue)
                    sharedStepJulianDay = record.EventDetails.DateTime.JDGregorian + (record.EventDetails.TimeZone.Zone / 24.0);

                // Re-applies the slot's own modified chart to the slot, so the slot reflects the
                // changed record.
                sc.setFromChart(sc.chart);
            }

            displaySteppedCharts();
        }

        private static double SecondsForStep(int number, StepUnit unit)
        {
            // Month and year are approximated as 30 and 365 days. For example, 2 weeks gives
            // 2*86400*7 = 1,209,600 s, and an unknown unit gives 0.
            const double secondsPerDay = 86400.0;
            return unit switch
            {
                StepUnit.StepUnit_Second => number,
                StepUnit.StepUnit_Minute => number * 60.0,
                StepUnit.StepUnit_Hour   => number * 3600.0,
                StepUnit.StepUnit_Day    => number * secondsPerDay,
                StepUnit.StepUnit_Week   => number * secondsPerDay * 7,
                StepUnit.StepUnit_Month  => number * secondsPerDay * 30,
                StepUnit.StepUnit_Year   => number * secondsPerDay * 365,
                _ => 0.0,
            };
        }

        /// <summary>
        /// Builds a Local-kind DateTime. It throws ArgumentOutOfRangeException for fields outside
        /// DateTime's range, which is why the demo check tests the year first.
        /// </summary>
        private static DateTime DateTimeFromEventDateTime(ETDateTime dt)
            => new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, DateTimeKind.Local);

        private static void setEventDateTimeFromDateTime(ETDateTime dt, DateTime src)
        {
            // Copies only whole seconds, so sub-second parts of src are dropped. The year is
            // copied without narrowing.
            dt.Year   = src.Year;
            dt.Month  = (byte)src.Month;
            dt.Day    = (byte)src.Day;
            dt.Hour   = (byte)src.Hour;
            dt.Minute = (byte)src.Minute;
            dt.Second = (byte)src.Second;
        }

        /// <summary>
        /// Stepping only marks the cached results stale. Recalculation happens when a listener or
        /// window calls calculateSelectedChartsIfNeeded.
        /// </summary>
        public void displaySteppedCharts() => invalidateSelectedCharts();

        public void setChartNameForTransitsType(ChartTransitsType transitsType)
        {
            // Acts only on the outermost slot, and only when it holds a natal-type chart. Other
            // chart types keep their names.
            if (selectedCharts.Count == 0)
                return;

            var sc = selectedCharts[selectedCharts.Count - 1];
            var record = sc.chart?.StoredChart;
            if (record is null || !record.isNatalType())
                return;

            string newName = transitsType == ChartTransitsType.ChartTransitsType_Clock ? "Clock" : "Transits";
            // If the name already matches, nothing is saved or invalidated. The clock renames on
            // every tick, so this avoids a temp-file write and an invalidation each second.
            if (record.EventDetails.ChartName == newName)
                return;

            record.ChartType   = SFChartType.ctNatal;
            record.ChartMethod = SFChartMethod.cmNoMethod;
            record.EventDetails.ChartName = newName;
            record.EventType   = SFEventType.EventType_Event;
            sc.saveToTempFile();
            invalidateSelectedCharts();
        }

        private bool canStartAnimating(bool showMessageIfCannotStart)
        {
            return true;
        }

        /// <summary>
        /// True when exactly one natal chart is selected and the step unit is seconds, minutes or
        /// hours. That lets havePermissionForChartStepping step the natal chart itself.
        /// </summary>
        public bool inSingleChartRectificationMode()
        {
            if (numChartsSelected != 1)
                return false;
            var record = selectedCharts[0].chart?.StoredChart;
            if (record is null || !record.isNatalType())
                return false;
            var u = AppDefaults.shared.defStepUnit;
            return u == StepUnit.StepUnit_Second || u == StepUnit.StepUnit_Minute || u == StepUnit.StepUnit_Hour;
        }

        /// <summary>
        /// True when exactly one natal chart is selected and the user setting allows stepping a
        /// single natal chart at any unit.
        /// </summary>
        public bool inSingleChartLargeStepMode()
        {
            if (numChartsSelected != 1)
                return false;
            var record = selectedCharts[0].chart?.StoredChart;
            if (record is null || !record.isNatalType())
                return false;
            return AppDefaults.shared.stepSingleNatal == StepSingleNatal.StepSingleNatal_Allow;
        }

        public bool inNatalChartsAnyStepSizeMode()
        {
            // True if any selected slot holds a natal-type chart. Empty slots count as not natal.
            foreach (var chart in selectedCharts)
                if (chart.chart?.StoredChart.isNatalType() == true)
                    return true;
            return false;
        }

        public int indexOfInnermostNatalChart()
        {
            // The innermost natal chart is the lowest-index slot with a natal chart, or -1 when
            // there is none.
            for (int i = 0; i < selectedCharts.Count; i++)
                if (selectedCharts[i].chart?.StoredChart.isNatalType() == true)
                    return i;
            return -1;
        }

        public int getIndexOfSelectedChartForEventSearchRadix()
        {
            // Falls back to slot 0 when no natal chart is selected, so event searches always have
            // a base slot.
            int idx = indexOfInnermostNatalChart();
            return idx >= 0 ? idx : 0;
        }

        public int getIndexOfSelectedChartForStepping()
        {
            // Prefers the outermost dynamic chart. If there is none, a lone natal chart in slot 0
            // is used, and -1 means nothing is steppable.
            for (int i = selectedCharts.Count - 1; i >= 0; i--)
                if (selectedCharts[i].chart?.StoredChart.isDynamicType() == true)
                    return i;
            if (numChartsSelected == 1 && selectedCharts[0].chart?.StoredChart.isNatalType() == true)
                return 0;
            return -1;
        }

        public ETEventDetails getEventDetailsOfSelectedChartForStepping()
        {
            // Returns details copied into a new ETEventDetails, not the record's own object. With
            // no steppable slot, it returns transits at the home place.
            int index = getIndexOfSelectedChartForStepping();
            if (index >= 0 && index < selectedCharts.Count)
            {
                var record = selectedCharts[index].chart?.StoredChart;
                if (record is not null)
                {
                    var eventDetails = new ETEventDetails();
                    eventDetails.setFromEvent(record.EventDetails);
                    return eventDetails;
                }
            }

            return ETEventDetails.CreateTransitsForPlaceWithDefaultTZ(AppDefaults.shared.defPlaceHome);
        }

        public void increaseSelectedChartCountIfNecessary(int required)
        {
            // Never shrinks the selection, and never grows past kMaxCharts even if required is
            // larger.
            if (numChartsSelected >= required)
                return;
            setNumChartsSelected(Math.Min(required, kMaxCharts));
        }

        /// <summary>
        /// Collapse to a single selected chart slot, keeping the chart at
        /// <paramref name="selectionIndex"/> in position 0 and truncating the
        /// rest. Caller is responsible for refreshing the transits slot.
        /// Matches Windows <c>SetToSingleSelectedChart</c>.
        /// </summary>
        public void setToSingleSelectedChart(int selectionIndex)
        {
            // With one or no slots this does nothing. Otherwise the chosen chart is swapped into
            // slot 0, which also stops animation and reindexes, and the rest are truncated.
            if (numChartsSelected <= 1)
                return;
            if (selectionIndex != 0)
                swapCharts(selectionIndex, 0);
            setNumChartsSelected(1);
        }

        public void setOutermostSelectedChartToTransits(bool useLocationOfInnermostNatalChart)
        {
            if (selectedCharts.Count == 0)
                return;

            // Converts the outermost existing chart in place. An empty outermost slot leaves
            // everything unchanged.
            var sc = selectedCharts[selectedCharts.Count - 1];
            if (sc.chart is null)
                return;

            // The slot is re-set from its own chart and stripped of custom points and aspects
            // before the record is changed to a plain natal event.
            sc.setFromChart(sc.chart);
            sc.removeAnyCustomPointsAndAspects();

            var record = sc.chart.StoredChart;
            record.ChartType = SFChartType.ctNatal;
            record.ChartMethod = SFChartMethod.cmNoMethod;
            record.EventType = SFEventType.EventType_Event;

            // When asked and a natal chart exists, the innermost one's natal details are copied
            // in. Otherwise transits at the home place are used.
            ETEventDetails? locationEvent = null;
            if (useLocationOfInnermostNatalChart)
            {
                int indexOfInnermostNatal = indexOfInnermostNatalChart();
                if (indexOfInnermostNatal >= 0)
                    locationEvent = selectedCharts[indexOfInnermostNatal].chart?.StoredChart.NatalDetails;
            }

            locationEvent ??= ETEventDetails.CreateTransitsForPlaceWithDefaultTZ(AppDefaults.shared.defPlaceHome);

            record.EventDetails.setFromEvent(locationEvent);
            // Base details are replaced with an empty instance, so nothing from an earlier chart
            // method carries over.
            record.BaseDetails = new ETEventDetails();

            setChartNameForTransitsType(ChartTransitsType.ChartTransitsType_Transits);
            // Saved again here because setChartNameForTransitsType saves only when it changes the
            // name.
            sc.saveToTempFile();
        }

        public bool havePermissionForChartStepping(ChartSteppingType type)
        {
            // Permission is granted at once if any slot is dynamic, or if a single natal chart is
            // selected and stepping single natal charts is allowed.
            bool hasDynamic = false;
            for (int i = selectedCharts.Count - 1; i >= 0; i--)
                if (selectedCharts[i].chart?.StoredChart.isDynamicType() == true)
                {
                    hasDynamic = true;
                    break;
                }
            if (!hasDynamic && numChartsSelected == 1)
            {
                var record = selectedCharts[0].chart?.StoredChart;
                if (record is not null && record.isNatalType())
                    hasDynamic = AppDefaults.shared.stepSingleNatal == StepSingleNatal.StepSingleNatal_Allow;
            }

            if (hasDynamic)
                return true; // dynamic chart exists, no need to add a second chart

            bool includeNatals = false;

            // For Step only, rectification mode permits stepping the natal chart directly. Any
            // natal chart present makes the new transits slot use the innermost natal chart's
            // location.
            if (type == ChartSteppingType.ChartSteppingType_Step)
            {
                if (inSingleChartRectificationMode())
                    return true;
                includeNatals = inNatalChartsAnyStepSizeMode();
            }

            // Otherwise a new outermost slot is added and set to transits. For example, two natal
            // slots with Play get a third slot of transits at home. With all four slots full and
            // no dynamic chart, this returns false.
            if (numChartsSelected < kMaxCharts)
            {
                increaseSelectedChartCountIfNecessary(numChartsSelected + 1);
                setOutermostSelectedChartToTransits(includeNatals);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps list positions 0 to 6 to units from seconds to years. Any other index falls back to
        /// Day, as the reverse mapping does.
        /// </summary>
        public static StepUnit stepUnitFromIndex(int index) => index switch
        {
            0 => StepUnit.StepUnit_Second,
            1 => StepUnit.StepUnit_Minute,
            2 => StepUnit.StepUnit_Hour,
            3 => StepUnit.StepUnit_Day,
            4 => StepUnit.StepUnit_Week,
            5 => StepUnit.StepUnit_Month,
            6 => StepUnit.StepUnit_Year,
            _ => StepUnit.StepUnit_Day,
        };

        /// <summary>
        /// The inverse of stepUnitFromIndex. An unknown unit maps to 3, the Day position.
        /// </summary>
        public static int indexFromStepUnit(StepUnit unit) => unit switch
        {
            StepUnit.StepUnit_Second => 0,
            StepUnit.StepUnit_Minute => 1,
            StepUnit.StepUnit_Hour   => 2,
            StepUnit.StepUnit_Day    => 3,
            StepUnit.StepUnit_Week   => 4,
            StepUnit.StepUnit_Month  => 5,
            StepUnit.StepUnit_Year   => 6,
            _ => 3,
        };

        /// <summary>
        /// Formats the current default step number and unit from the shared settings.
        /// </summary>
        public static string currentStepIntervalTitle()
        {
            var d = AppDefaults.shared;
            return formatStepInterval(d.defStepNumber, d.defStepUnit);
        }
        public static string formatStepInterval(int number, StepUnit unit)
        {
            string units = unit switch
            {
                StepUnit.StepUnit_Second => "Second",
                StepUnit.StepUnit_Minute => "Minute",
                StepUnit.StepUnit_Hour   => "Hour",
                StepUnit.StepUnit_Day    => "Day",
                StepUnit.StepUnit_Week   => "Week",
                StepUnit.StepUnit_Month  => "Month",
                StepUnit.StepUnit_Year   => "Year",
                _ => "Day",
            };
            // Plural unless the number is exactly 1: (1, Day) gives "1 Day", (0, Hour) gives "0
            // Hours", and (-2, Week) gives "-2 Weeks".
            if (number != 1) units += "s";
            return $"{number} {units}";
        }

        public void setStepUnit(StepUnit unit)
        {
            // An unchanged value returns without saving or notifying. Otherwise the setting is
            // saved with a delay and AnimationStateChanged is raised.
            if (AppDefaults.shared.defStepUnit == unit)
                return;
            AppDefaults.shared.defStepUnit = unit;
            AppDefaults.shared.SaveDebounced();
            AnimationStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void setStepNumber(int number)
        {
            // Values below 1 become 1. Direction comes only from the reverse flag, never from a
            // negative count.
            if (number < 1)
                number = 1;
            if (AppDefaults.shared.defStepNumber == number)
                return;
            AppDefaults.shared.defStepNumber = number;
            AppDefaults.shared.SaveDebounced();
            AnimationStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void showDemoLimitationMessage(string message, Window? owner = null)
        {
            // The message is placed between the shared prefix and suffix. The owner overload is
            // used only when an owner is given.
            string fullMessage = $"{Strings.demoModeLimitationPrefix}\n\n{message}\n\n{Strings.demoModeLimitationSuffix}";
            if (owner != null)
                MessageBox.Show(owner, fullMessage, Strings.demoModeLimitationTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(fullMessage, Strings.demoModeLimitationTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // -------------------------------------------------------------------------
        // Selected-chart mutations — every one is followed by a recalc if the set changed.
        // -------------------------------------------------------------------------

        public void setNumChartsSelected(int target)
        {
            // The target is clamped to 1 through kMaxCharts. A target equal to the current count
            // returns without refreshing, saving or invalidating.
            if (target < 1) target = 1;
            if (target > kMaxCharts) target = kMaxCharts;
            if (target == numChartsSelected) return;

            // New slots are built for their index with a null cached entry, so they are calculated
            // on the next request.
            while (selectedCharts.Count < target)
            {
                var newChart = new SelectedChart(selectedCharts.Count);
                selectedCharts.Add(newChart);
                calculatedCharts.Add(null);
            }
            // Shrinking always removes from the outermost end, in both lists.
            while (selectedCharts.Count > target)
            {
                int i = selectedCharts.Count - 1;
                selectedCharts.RemoveAt(i);
                calculatedCharts.RemoveAt(i);
            }

            refreshFavoriteFlags();
            // The count is saved immediately, not with a delay, and only when it differs from the
            // stored value.
            if (AppDefaults.shared.selectedNumCharts != target)
            {
                AppDefaults.shared.selectedNumCharts = target;
                AppDefaults.shared.Save();
            }
            invalidateSelectedCharts();
        }

        /// <summary>
        /// Title text uses one-based slot numbers, while IndexA and IndexB are zero-based positions
        /// for swapCharts.
        /// </summary>
        public readonly record struct ChartSwapOption(string Title, int IndexA, int IndexB);

        public IReadOnlyList<ChartSwapOption> createChartSwapOptions()
        {
            // Only three or four slots produce options. Two slots use the no-argument swapCharts,
            // and one slot has none.
            return numChartsSelected switch
            {
                3 =>
                [
                    new ChartSwapOption("Swap 1 <-> 2", 0, 1),
                    new ChartSwapOption("Swap 2 <-> 3", 1, 2),
                    new ChartSwapOption("Swap 1 <-> 3", 0, 2)
                ],
                4 =>
                [
                    new ChartSwapOption("Swap 1 <-> 2", 0, 1),
                    new ChartSwapOption("Swap 2 <-> 3", 1, 2),
                    new ChartSwapOption("Swap 3 <-> 4", 2, 3),
                    new ChartSwapOption("Swap 1 <-> 4", 0, 3)
                ],
                _ => Array.Empty<ChartSwapOption>()
            };
        }

        /// <summary>Back-compat overload: no-arg call swaps the inner pair (indices 0↔1).</summary>
        public void swapCharts()
        {
            // Acts only with exactly two selected slots.
            if (selectedCharts.Count != 2) return;
            swapCharts(0, 1);
        }

        public void swapCharts(int indexA, int indexB)
        {
            // Indices out of range or equal to each other return without stopping animation or
            // saving.
            if (indexA < 0 || indexA >= selectedCharts.Count) return;
            if (indexB < 0 || indexB >= selectedCharts.Count) return;
            if (indexA == indexB) return;

            // Animation stops first. Both lists are then swapped together so each cached result
            // stays with its slot.
            stopAnimation();
            (selectedCharts[indexA], selectedCharts[indexB]) = (selectedCharts[indexB], selectedCharts[indexA]);
            (calculatedCharts[indexA], calculatedCharts[indexB]) = (calculatedCharts[indexB], calculatedCharts[indexA]);
            finishSelectedChartOrderChange();
        }

        public void moveChartFromTo(int fromIndex, int toIndex)
        {
            if (fromIndex < 0 || fromIndex >= selectedCharts.Count) return;
            if (toIndex < 0 || toIndex >= selectedCharts.Count) return;
            if (fromIndex == toIndex) return;

            stopAnimation();

            // The ObservableCollection gets a single move. calculatedCharts gets the same effect
            // through remove and insert: moving index 0 to 2 in [A,B,C] gives [B,C,A].
            selectedCharts.Move(fromIndex, toIndex);
            var movedCalculatedChart = calculatedCharts[fromIndex];
            calculatedCharts.RemoveAt(fromIndex);
            calculatedCharts.Insert(toIndex, movedCalculatedChart);

            finishSelectedChartOrderChange();
        }

        private void finishSelectedChartOrderChange()
        {
            // Every slot's selectionIndex is set to its new position and saved, then favorites are
            // refreshed and the cache cleared.
            for (int i = 0; i < selectedCharts.Count; i++)
            {
                selectedCharts[i].selectionIndex = i;
                selectedCharts[i].saveToTempFile();
            }
            refreshFavoriteFlags();
            invalidateSelectedCharts();
        }

        public void setChartInSlot(int slotIndex, TSF6Chart? cht)
        {
            // An index out of range is ignored. There is no count growth here, unlike
            // setChartInSlotFromFile.
            if (slotIndex < 0 || slotIndex >= selectedCharts.Count) return;

            var sc = selectedCharts[slotIndex];
            // A null chart empties the slot: chart, file name and index are cleared and saved, and
            // the cached result is set to null.
            if (cht is null)
            {
                sc.chart = null;
                sc.fileName = "";
                sc.chartIndexInFile = 0;
                sc.saveToTempFile();
                calculatedCharts[slotIndex] = null;
            }
            else
            {
                // A real chart is stored, saved, calculated and pushed to the top of the MRU list.
                sc.setFromChart(cht);
                sc.saveToTempFile();
                calculatedCharts[slotIndex] = computeCalculatedChart(sc);
                mruSelCharts.setAsLatestUsedChart(sc);
            }
            refreshFavoriteFlags();
            invalidateSelectedCharts();
        }

        /// <summary>
        /// Replace the chart in a slot with the current-transit record (Windows'
        /// nil ClearChartForID case when the user clears a slot). Keeps the slot
        /// filled instead of going blank — matches Windows `ClearChartForID` →
        /// `TransitsForEventDetails` default.
        /// </summary>
        public void setSlotToCurrentTransits(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= selectedCharts.Count) return;

            // Clearing a slot keeps it filled with current transits rather than leaving it empty,
            // and strips custom points and aspects.
            var sc = selectedCharts[slotIndex];
            sc.setFromChart(TSF6Chart.CreateCurrentTransits());
            sc.removeAnyCustomPointsAndAspects();
            sc.selectionIndex = slotIndex;
            sc.saveToTempFile();
            calculatedCharts[slotIndex] = computeCalculatedChart(sc);
            refreshFavoriteFlags();
            invalidateSelectedCharts();
        }

        /// <summary>
        /// Fill <paramref name="slotIndex"/> with the chart at
        /// <paramref name="listIndex"/> of the given list (MRU / FAV / WRK).
        /// Mirrors iSelectedChartsController.SetChartInSlotFromList.
        /// </summary>
        public void setChartInSlotFromList(int slotIndex, SelectedChartsList selectedChartsList, int listIndex)
        {
            if (slotIndex < 0 || slotIndex >= selectedCharts.Count) return;

            // An out-of-range list index or an entry without a chart leaves the slot unchanged.
            var sc = selectedChartsList.selChartAtIndex(listIndex);
            if (sc is null || sc.chart is null) return;

            // The object returned by the list is placed in the slot with its selectionIndex set to
            // that slot, and is then marked most recent in the same list.
            sc.selectionIndex = slotIndex;
            selectedCharts[slotIndex] = sc;
            calculatedCharts[slotIndex] = computeCalculatedChart(sc);
            selectedChartsList.setAsLatestUsedChart(sc);
            sc.saveToTempFile();
            refreshFavoriteFlags();
            invalidateSelectedCharts();
        }

        /// <summary>
        /// Fill <paramref name="slotIndex"/> by loading the chart at
        /// <paramref name="chartIndex"/> from <paramref name="fileName"/>.
        /// First 2 consumers: Zodiac Replay stepper popup and Replay cycle
        /// reader. Matches iSelectedChartsController.SetChartInSlotFromFile.
        /// </summary>
        public void setChartInSlotFromFile(int slotIndex, string fileName, int chartIndex)
        {
            // A negative slot or chart index, or an empty file name, is ignored.
            if (slotIndex < 0 || chartIndex < 0) return;
            if (string.IsNullOrEmpty(fileName)) return;

            // Grows the selection so the slot exists, up to kMaxCharts. The bounds check after it
            // covers slots that are still out of range.
            increaseSelectedChartCountIfNecessary(slotIndex + 1);
            if (slotIndex >= selectedCharts.Count) return;

            var sc = selectedCharts[slotIndex];
            // Only this file-loading path applies the open-time defaults for zodiac and houses.
            sc.setFromFilename(fileName, (ulong)chartIndex);
            ApplyOpenDefaults(sc);
            sc.saveToTempFile();
            calculatedCharts[slotIndex] = computeCalculatedChart(sc);
            mruSelCharts.setAsLatestUsedChart(sc);
            refreshFavoriteFlags();
            invalidateSelectedCharts();
        }

        public void deselectChartAtIndex(int index)
        {
            // The last remaining slot cannot be deselected.
            if (index < 0 || index >= selectedCharts.Count) return;
            if (selectedCharts.Count <= 1) return;

            // A slot other than the outermost is first moved to the end and everything is
            // reindexed and saved. For example, deselecting 0 in [A,B,C] gives [B,C,A], and
            // truncation then leaves [B,C].
            int outermostIndex = selectedCharts.Count - 1;
            if (index != outermostIndex)
            {
                var sc = selectedCharts[index];
                var calculatedChart = calculatedCharts[index];
                selectedCharts.RemoveAt(index);
                calculatedCharts.RemoveAt(index);
                selectedCharts.Add(sc);
                calculatedCharts.Add(calculatedChart);
                for (int i = 0; i < selectedCharts.Count; i++)
                {
                    selectedCharts[i].selectionIndex = i;
                    selectedCharts[i].saveToTempFile();
                }
            }
            setNumChartsSelected(selectedCharts.Count - 1);
        }

        public void toggleFavorite(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= selectedCharts.Count) return;
            var sc = selectedCharts[slotIndex];
            if (sc.chart is null) return;

            // Toggles membership in favorites and refreshes IsFavorite flags. Cached results are
            // not cleared, since the chart itself is unchanged.
            if (favSelCharts.selChartIsInList(sc))
                favSelCharts.removeSelChartFromList(sc);
            else
                favSelCharts.setAsLatestUsedChart(sc);

            refreshFavoriteFlags();
        }

        public void toggleWorking(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= selectedCharts.Count) return;
            var sc = selectedCharts[slotIndex];
            if (sc.chart is null) return;

            // Toggles membership in the working list only. No flags or caches are touched.
            if (wrkSelCharts.selChartIsInList(sc))
                wrkSelCharts.removeSelChartFromList(sc);
            else
                wrkSelCharts.setAsLatestUsedChart(sc);
        }

        public void setDisplayedPointSetForSlot(int slotIndex, int pointSetIndex)
        {
            if (slotIndex < 0 || slotIndex >= selectedCharts.Count) return;

            var sc = selectedCharts[slotIndex];
            if (sc.chart is null) return;

            // A negative index removes the custom set, so the calculation falls back to the
            // default points for the chart's method.
            if (pointSetIndex < 0)
            {
                sc.customPointDefinitions = null;
                sc.pointDefinitionsName = "";
            }
            else if (pointSetIndex < TChartPointSets.shared.pointSetsDisplayed.Count)
            {
                var pointSet = TChartPointSets.shared.pointSetsDisplayed[pointSetIndex];
                // Each point definition is cloned, so the slot gets its own list. An index past
                // the displayed sets returns without saving.
                sc.customPointDefinitions = pointSet.pointDefinitions.Select(p => p.Clone()).ToList();
                sc.pointDefinitionsName = pointSet.name;
            }
            else
            {
                return;
            }

            sc.saveToTempFile();
            calculatedCharts[slotIndex] = computeCalculatedChart(sc);
            invalidateSelectedCharts();
        }

        public void refreshFavoriteFlagsForUi() { refreshFavoriteFlags(); }

        /// <summary>
        /// Apply planet-options work-space defaults (zodiac, SVP, house system) to
        /// the chart's StoredChart. Matches Windows
        /// <c>GetChartFromTempFile</c>: runs only when the user enabled the matching
        /// "Apply Defaults at Chart Open" toggle.
        /// </summary>
        private static void ApplyOpenDefaults(SelectedChart sc)
        {
            // Skips slots whose chart is empty. Each group of defaults is applied only when its
            // own apply-on-open option is set.
            var record = sc.chart?.StoredChart;
            if (record is null) return;

            var options = AppDefaults.shared.defPlanetOptions;

            // Zodiac and SVP are set together as one option. House system has a separate toggle.
            if (options.applyDefaultZodiacOnOpen)
            {
                record.Zodiac  = (byte)options.Zodiac;
                record.UserSVP = (float)options.UserSVP1900;
            }
            if (options.applyDefaultHousesOnOpen)
            {
                record.HouseSystem = (byte)options.HSystem;
            }
        }

        private void refreshFavoriteFlags()
        {
            // Empty slots are never marked favorite, whatever the list contains.
            foreach (var sc in selectedCharts)
                sc.IsFavorite = sc.chart != null && favSelCharts.selChartIsInList(sc);
        }

        /// <summary>Compute the geocentric/heliocentric calculation for a sheet slot's chart.</summary>
        public CalculatedChart? calculateChartForSheet(SelectedChart sc)
            => computeCalculatedChart(sc);

        private CalculatedChart? computeCalculatedChart(SelectedChart sc)
        {
            // An empty slot yields null, which calculateSelectedCharts also stores for slots
            // without a chart.
            if (sc.chart == null) return null;

            var record = sc.chart.StoredChart;
            // The record's coordinate system, zodiac, SVP and house system are written onto the
            // options object obtained from defaults before calculating, so the chart's own
            // settings drive the result.
            var opts = AppDefaults.shared.defPlanetOptions;

            // Apply chart-record settings to the planet options.
            opts.Coords     = (ChartCoords)record.Coords;
            opts.Zodiac     = (TZodiacType)record.Zodiac;
            opts.UserSVP1900 = record.UserSVP;
            opts.HSystem    = (THouseSystem)record.HouseSystem;

            // Non-empty custom point definitions take priority. A null or empty list uses the
            // defaults for the chart's type and method.
            TChartPoints pointDefs;
            if (sc.customPointDefinitions != null && sc.customPointDefinitions.Count > 0)
            {
                pointDefs = new TChartPoints();
                pointDefs.addPointDefinitions(sc.customPointDefinitions);
            }
            else
            {
                var chartTypeMethod = sc.chart.getChartTypeMethod();
                pointDefs = new TChartPoints();
                pointDefs.addPointDefinitions(TChartPointSets.shared.pointsDefaultForChartMethod(chartTypeMethod));
            }

            // Aspect sets are chosen in order: the slot's custom set, then the shared default set,
            // then a new empty set.
            var aspectSet = sc.customAspectSet ?? Aspects.shared.defaultAspectSet ?? new TAspectSet();

            // A new CalculatedChart is built each time. Results are reused only through
            // calculatedCharts.
            var calcChart = new CalculatedChart();
            calcChart.calculateChart(sc.chart, opts, pointDefs, aspectSet);
            return calcChart;
        }
    }
}
