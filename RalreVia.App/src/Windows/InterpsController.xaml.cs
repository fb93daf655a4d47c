/*
 * Shows an interpretation report for one or more calculated charts, with a tree outline of report
 * entries and the selected entry rendered as HTML in a WebView2 browser. Charts come from
 * SetCalculatedCharts or, if none were set before the window loads, from the app's current
 * selection. BuildReport makes a ChartInterps in synastry mode for two or more charts and in radix
 * mode for one, then ReloadReport fills the tree and selects the first section. Every entry shown,
 * whether picked by the user or by the highlight methods, goes through SetWebViewHtml, which
 * stages HTML and hands it to the browser on the dispatcher once the window is loaded. Window size
 * is saved to AppDefaults, debounced while resizing and at once on closing, and appearance changes
 * re-render the last shown entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System;
using RalreVia;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Reports;
using Microsoft.Web.WebView2.Core;

namespace RalreVia.App.Windows
{
    public partial class InterpsController : Window
    {
        /// <summary>
        /// Charts behind the report, with null charts filtered out; index 0 is the base chart and,
        /// with two or more, the last one is the other side of the synastry.
        /// </summary>
        private readonly List<CalculatedChart> _calculatedCharts = new();
        /// <summary>
        /// Both interpretation sources read from the same base and user folders; the second is
        /// switched to midpoint definitions in the constructor, and every ChartInterps receives
        /// both.
        /// </summary>
        private readonly InterpsWithUserEdits _interpsWithEdits;
        private readonly InterpsWithUserEdits _midpointInterpsWithEdits;
        /// <summary>
        /// Maps each report entry to its tree item so programmatic selection can find the item;
        /// rebuilt together with the tree.
        /// </summary>
        private readonly Dictionary<ReportEntry, TreeViewItem> _outlineItems = new();
        /// <summary>
        /// Radix used for single-chart reports; BuildReport falls back to the base chart when it is
        /// null.
        /// </summary>
        private CalculatedChart? _radixChart;
        private TAspectSet? _aspectSet;
        private ChartInterps? _report;
        private InterpsEditorController? _interpsEditorController;
        /// <summary>
        /// Last entry rendered, kept so appearance changes can re-render it; cleared when the
        /// report is rebuilt.
        /// </summary>
        private ReportEntry? _lastSelectedReportEntry;
        /// <summary>
        /// Set while code selects a tree item, so the selection handler does not render the entry a
        /// second time; SelectAndShowEntry renders it itself.
        /// </summary>
        private bool _isSelectingProgrammatically;
        /// <summary>
        /// Latest HTML not yet given to the browser; with the flag below, several navigations
        /// before a flush collapse into one flush of the newest HTML.
        /// </summary>
        private string? _pendingBrowserHtml;
        private bool _browserFlushScheduled;

        public InterpsController()
        {
            InitializeComponent();
            var userInterpsFolderPath = Path.Combine(SettingsPaths.Root, "Interpretations");
            _interpsWithEdits = new InterpsWithUserEdits(AppContext.BaseDirectory, userInterpsFolderPath);
            _midpointInterpsWithEdits = new InterpsWithUserEdits(AppContext.BaseDirectory, userInterpsFolderPath);
            _midpointInterpsWithEdits.interpsType = InterpsType.InterpsType_MidpointDefinitions;
            ApplyPersistedWindowSize();
            Loaded += InterpsController_Loaded;
            SizeChanged += InterpsController_SizeChanged;
            Closing += InterpsController_Closing;
            // Unsubscribes on close so the shared AppController no longer calls into this window
            // after it is gone.
            Closed += (_, _) => AppController.shared.ChartAppearanceInvalidated -= AppController_ChartAppearanceInvalidated;
            AppController.shared.ChartAppearanceInvalidated += AppController_ChartAppearanceInvalidated;
        }

        /// <summary>
        /// Re-renders the current entry with the new appearance; does nothing before any entry has
        /// been shown.
        /// </summary>
        public void invalidateAppearance()
        {
            if (_lastSelectedReportEntry != null) SetWebViewHtml(_lastSelectedReportEntry);
        }

        private void AppController_ChartAppearanceInvalidated(object? sender, EventArgs e)
        {
            invalidateAppearance();
        }

        public IReadOnlyList<CalculatedChart> CalculatedCharts => _calculatedCharts;
        public TAspectSet? AspectSet => _aspectSet;

        private void ApplyPersistedWindowSize()
        {
            var defaults = AppDefaults.shared;
            // If the stored size is below MinWidth or MinHeight, the minimum is used instead.
            Width = Math.Max(MinWidth, defaults.interpsWindowWidth);
            Height = Math.Max(MinHeight, defaults.interpsWindowHeight);
        }

        private void InterpsController_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // Resizes before loading and while maximized or minimized are not saved, so only a
            // normal window size is persisted.
            if (!IsLoaded || WindowState != WindowState.Normal) return;
            SaveCurrentWindowSize(debounced: true);
        }

        private void InterpsController_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Saves without the debounce so the final size is written at close.
            SaveCurrentWindowSize();
        }

        private void PrintReport(object sender, RoutedEventArgs e)
        {
            // Nothing to print until a report exists.
            if (_report?.report == null) return;
            // The print preview gets a factory, so the document is rebuilt for whichever paper
            // kind is chosen.
            ExportPrintPreviewWindow.ShowForPaginated(this, paperKind => CWRenderExportAdapter.Create(
                RenderDocument(paperKind), Title, Title, SettingsPaths.DefaultUserFilesFolder(), "Save Interpretations as PDF", preferVectorPdf: true));
        }

        /// <summary>The report as a document for the report renderer: a title and text block for each entry, nested entries as sub-sections.</summary>
        private CWRenderDocument RenderDocument(PrintPaperSizeKind paperKind)
        {
            var styles = new CWRenderStyleSet();
            styles.SetTextStyle(new CWTextStyle { FontSize = 18, FontWeight = FontWeights.Bold, SpacingAfter = 8 }, TTextType.txMainHeader);
            styles.SetTextStyle(new CWTextStyle { FontSize = 14, FontWeight = FontWeights.Bold, SpacingBefore = 10, SpacingAfter = 4 }, TTextType.txSectionTitle);
            styles.SetTextStyle(new CWTextStyle { FontSize = 12, FontWeight = FontWeights.Bold, SpacingBefore = 6, SpacingAfter = 2 }, TTextType.txSubSectionTitle);
            styles.SetTextStyle(new CWTextStyle { FontSize = 11, SpacingAfter = 4 }, TTextType.txBodyText);
            // The first block is the charts caption shown in the window, styled as the main
            // header.
            var blocks = new List<CWRenderBlock> { new() { Kind = CWRenderBlockKind.Paragraph, Text = ChartsTextBlock.Text, TextType = TTextType.txMainHeader } };
            // Depth 0 entries get the section title style and deeper ones the sub-section style;
            // an empty title or text adds no block, but the entry's children are still walked.
            void Add(ReportEntry entry, int depth)
            {
                if (entry.title.Length > 0)
                    blocks.Add(new CWRenderBlock { Kind = CWRenderBlockKind.Paragraph, Text = entry.title, TextType = depth == 0 ? TTextType.txSectionTitle : TTextType.txSubSectionTitle });
                if (entry.text.Length > 0)
                    blocks.Add(new CWRenderBlock { Kind = CWRenderBlockKind.Paragraph, Text = entry.text, TextType = TTextType.txBodyText });
                foreach (var section in entry.sections) Add(section, depth + 1);
            }
            // The null-forgiving operators rely on PrintReport returning early when there is no
            // report.
            foreach (var entry in _report!.report!.sections) Add(entry, 0);
            return new CWRenderDocument
            {
                RenderBlocks = blocks,
                StyleSet = styles,
                ReportHeaderText = Title,
                PageSize = paperKind == PrintPaperSizeKind.Letter
                    ? new Size(CWRenderDefaults.PointsToDips(612), CWRenderDefaults.PointsToDips(792))
                    : CWRenderDefaults.A4PortraitSize
            };
        }

        private void OpenEditor(object sender, RoutedEventArgs e)
        {
            // An editor that is already open is brought forward instead of opening a second one.
            if (_interpsEditorController is { IsVisible: true })
            {
                WindowActivation.RestoreAndActivate(_interpsEditorController);
                AnalyticsService.shared.trackAnalyticsEvent("Interps Editor");
                return;
            }

            _interpsEditorController = new InterpsEditorController(_interpsWithEdits);
            // The editor works on the shared _interpsWithEdits; when it closes the reference is
            // dropped and the report rebuilt so the edits show up.
            _interpsEditorController.Closed += (_, _) =>
            {
                _interpsEditorController = null;
                BuildReport();
            };
            _interpsEditorController.Show();
            WindowActivation.RestoreAndActivate(_interpsEditorController);
            AnalyticsService.shared.trackAnalyticsEvent("Interps Editor");
        }

        private void SaveCurrentWindowSize(bool debounced = false)
        {
            if (WindowState == WindowState.Minimized) return;

            // When maximized, RestoreBounds gives the normal size, so the saved size is the one
            // the window returns to.
            var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
            // Sizes below the minimums are never saved.
            if (bounds.Width < MinWidth || bounds.Height < MinHeight) return;

            var defaults = AppDefaults.shared;
            defaults.interpsWindowWidth = bounds.Width;
            defaults.interpsWindowHeight = bounds.Height;
            // Resizing fires SizeChanged many times, so those saves are debounced; closing saves
            // at once.
            if (debounced)
                defaults.SaveDebounced(250);
            else
                defaults.Save();
        }

        public void SetCalculatedCharts(IEnumerable<CalculatedChart> charts, CalculatedChart? radixChart, TAspectSet? aspectSet)
        {
            _calculatedCharts.Clear();
            _calculatedCharts.AddRange(charts.Where(c => c.chart != null));
            // With no radix given, the first chart is the radix; the aspect set falls back through
            // the first chart's set to the shared default.
            _radixChart = radixChart ?? _calculatedCharts.FirstOrDefault();
            _aspectSet = aspectSet ?? _calculatedCharts.FirstOrDefault()?.aspectSet ?? Aspects.shared.defaultAspectSet;
            BuildReport();
        }

        public void HighlightEntryForChartPoint(TChartPointDefinition point)
        {
            // Without a report there is nothing to highlight.
            if (point == null || _report?.report == null) return;

            // Collapsing everything and reopening the top level leaves only the path to the found
            // entry expanded.
            CollapseAll();
            ExpandTopLevelSections();

            // Depth-first search for a point entry: its first point matches and it has no second
            // point, which excludes aspect entries; when nothing matches, SelectAndShowEntry does
            // nothing.
            var entry = FindEntry(_report.report.sections, entry => PointEquals(entry.point1Definition, point) && entry.point2Definition == null);
            SelectAndShowEntry(entry);
        }

        public void HighlightEntryForAspectPoint1(TChartPointDefinition point1, TChartPointDefinition point2)
        {
            if (point1 == null || point2 == null || _report?.report == null) return;

            CollapseAll();
            ExpandTopLevelSections();

            ReportEntry? entry = null;
            // With one chart, each top-level section is searched for the entry of point1 and its
            // aspect list; with several charts, the aspects are searched inside the second
            // top-level section, matching both points in order.
            if (_calculatedCharts.Count <= 1)
            {
                foreach (var chartEntry in _report.report.sections)
                {
                    entry = FindSingleChartAspect(chartEntry, point1, point2);
                    if (entry != null) break;
                }
            }
            else if (_report.report.sections.Count > 1)
            {
                entry = FindEntry(_report.report.sections[1].sections, e => PointEquals(e.point1Definition, point1) && PointEquals(e.point2Definition, point2));
            }

            SelectAndShowEntry(entry);
        }

        public void InvalidateAppearance()
        {
            if (_lastSelectedReportEntry != null)
            {
                SetWebViewHtml(_lastSelectedReportEntry);
            }
        }

        private void InterpsController_Loaded(object sender, RoutedEventArgs e)
        {
            // Charts set before loading are kept; otherwise the app's current selection is used.
            if (_calculatedCharts.Count == 0)
                LoadCurrentSelectedCharts();
            // HTML staged before loading is only stored by NavigateBrowserHtml, so it is flushed
            // here.
            ScheduleBrowserHtmlFlush();
        }

        private void LoadCurrentSelectedCharts()
        {
            var app = AppController.shared;
            // Makes sure the selected charts are calculated before they are read.
            app.calculateSelectedChartsIfNeeded();

            var charts = app.calculatedCharts
                .Where(c => c?.chart != null)
                .Cast<CalculatedChart>()
                .ToList();

            // The first chart serves as both base and radix.
            SetCalculatedCharts(charts, charts.FirstOrDefault(), charts.FirstOrDefault()?.aspectSet ?? Aspects.shared.defaultAspectSet);
        }

        private void BuildReport()
        {
            OutlineTreeView.Items.Clear();
            _outlineItems.Clear();
            _lastSelectedReportEntry = null;

            // Without charts or an aspect set, a placeholder caption and an empty-entry page are
            // shown and no tree is built.
            if (_calculatedCharts.Count == 0 || _aspectSet == null)
            {
                Title = "Interpretations";
                ChartsTextBlock.Text = "No calculated charts available";
                NavigateBrowserHtml(InterpsHtmlRenderer.HtmlForReportEntry(null));
                return;
            }

            var baseChart = _calculatedCharts[0];
            // With two or more charts the synastry is between the last and the first; for charts
            // A, B, C the caption reads "C to A" and B is not used.
            if (_calculatedCharts.Count >= 2)
            {
                var otherChart = _calculatedCharts[^1];
                ChartsTextBlock.Text = ChartName(otherChart) + " to " + ChartName(baseChart);
                _report = new ChartInterps(_interpsWithEdits, _midpointInterpsWithEdits, "RalreVia", AppDefaults.shared.defIncludeSynAspectsWithNoInterps, AppDefaults.shared.defIncludeNatalAspectsWithNoInterps);
                _report.setChartToSynastry(otherChart, baseChart, _aspectSet);
            }
            else
            {
                ChartsTextBlock.Text = "For " + ChartName(baseChart);
                _report = new ChartInterps(_interpsWithEdits, _midpointInterpsWithEdits, "RalreVia", AppDefaults.shared.defIncludeSynAspectsWithNoInterps, AppDefaults.shared.defIncludeNatalAspectsWithNoInterps);
                // A null radix falls back to the base chart itself.
                _report.setChartWithRadix(baseChart, _radixChart ?? baseChart, _aspectSet);
            }

            ReloadReport();
        }

        private void ReloadReport()
        {
            OutlineTreeView.Items.Clear();
            _outlineItems.Clear();

            var root = _report?.report;
            if (root == null)
            {
                Title = "Interpretations";
                NavigateBrowserHtml(InterpsHtmlRenderer.HtmlForReportEntry(null));
                return;
            }

            // The interpretation type indexes the name table to form the window title.
            var interpsName = Interps.InterpsTypeName[(int)_report!.interpsType];
            Title = interpsName + " Interpretations";

            foreach (var entry in root.sections)
            {
                OutlineTreeView.Items.Add(CreateTreeViewItem(entry));
            }

            ExpandTopLevelSections();

            var firstEntry = root.sections.FirstOrDefault();
            // With no sections nothing is selected and the browser keeps its previous content.
            SelectAndShowEntry(firstEntry);
        }

        private TreeViewItem CreateTreeViewItem(ReportEntry entry)
        {
            var item = new TreeViewItem
            {
                Header = EntryTitleForOutline(entry),
                Tag = entry
            };
            // Items are registered recursively, so every entry at any depth can be looked up.
            _outlineItems[entry] = item;
            foreach (var child in entry.sections)
            {
                item.Items.Add(CreateTreeViewItem(child));
            }
            return item;
        }

        private void OutlineTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_isSelectingProgrammatically) return;

            if (e.NewValue is TreeViewItem item && item.Tag is ReportEntry reportEntry)
            {
                SetWebViewHtml(reportEntry);
            }
        }

        private void SelectAndShowEntry(ReportEntry? entry)
        {
            if (entry == null) return;

            // An entry without a tree item is still rendered below.
            if (_outlineItems.TryGetValue(entry, out var item))
            {
                // Ancestors are expanded first so the item is visible when brought into view.
                ExpandAncestors(item);
                _isSelectingProgrammatically = true;
                // try/finally resets the flag even if selecting or focusing throws.
                try
                {
                    item.IsSelected = true;
                    item.BringIntoView();
                    item.Focus();
                }
                finally
                {
                    _isSelectingProgrammatically = false;
                }
            }

            SetWebViewHtml(entry);
        }

        private void SetWebViewHtml(ReportEntry entry)
        {
            _lastSelectedReportEntry = entry;
            NavigateBrowserHtml(InterpsHtmlRenderer.HtmlForReportEntry(entry));
        }

        /// Stage a document for the browser and flush when the control is ready.
        private void NavigateBrowserHtml(string html)
        {
            // The newest HTML always replaces older staged HTML; before loading it is only stored
            // and the Loaded handler flushes it.
            _pendingBrowserHtml = html;
            if (!IsLoaded) return;

            ScheduleBrowserHtmlFlush();
        }

        private void ScheduleBrowserHtmlFlush()
        {
            // Only one flush is queued at a time; later calls just replace the pending HTML, which
            // the queued flush picks up.
            if (_browserFlushScheduled || _pendingBrowserHtml == null) return;

            _browserFlushScheduled = true;
            // ContextIdle runs the flush after the dispatcher has finished higher-priority layout
            // and input work.
            Dispatcher.BeginInvoke(new Action(FlushPendingBrowserHtml), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private async void FlushPendingBrowserHtml()
        {
            // Cleared first so a navigation during the await below can queue another flush.
            _browserFlushScheduled = false;

            if (!IsLoaded || _pendingBrowserHtml == null) return;

            // Snapshot taken because the pending HTML can be replaced while awaiting browser
            // setup.
            var html = _pendingBrowserHtml;

            try
            {
                if (InterpsBrowser.CoreWebView2 == null)
                {
                    // The browser core is created only once, using the shared environment.
                    await InterpsBrowser.EnsureCoreWebView2Async(await WebView2EnvironmentFactory.EnvironmentAsync());
                }

                var coreWebView = InterpsBrowser.CoreWebView2;
                // If the core is still missing, the HTML stays pending for a later flush.
                if (coreWebView == null) return;

                coreWebView.Settings.AreDefaultContextMenusEnabled = false;
                coreWebView.Settings.IsZoomControlEnabled = false;
                if (coreWebView.Profile != null)
                {
                    // The page colour scheme follows the reverse-video setting and is reapplied on
                    // every flush.
                    coreWebView.Profile.PreferredColorScheme = AppDefaults.shared.defReverseVideo
                        ? CoreWebView2PreferredColorScheme.Dark
                        : CoreWebView2PreferredColorScheme.Light;
                }

                coreWebView.NavigateToString(html);
                _pendingBrowserHtml = null;
                InterpsBrowser.Visibility = Visibility.Visible;
                BrowserErrorText.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // On failure the HTML stays staged, so the next scheduled flush tries again.
                _pendingBrowserHtml = html;
                ShowBrowserError(ex);
            }
        }

        private void ShowBrowserError(Exception ex)
        {
            // Swaps the browser for a text message that includes the exception message.
            InterpsBrowser.Visibility = Visibility.Collapsed;
            BrowserErrorText.Text = "Unable to initialize the interpretations browser.\n\n"
                + "This can happen when the Microsoft Edge WebView2 Runtime is missing or damaged. "
                + "Please reinstall RalreVia using the setup installer, or install the Microsoft Edge WebView2 Runtime, then reopen this window.\n\n"
                + ex.Message;
            BrowserErrorText.Visibility = Visibility.Visible;
        }

        private void ExpandTopLevelSections()
        {
            // Only first-level items are expanded; deeper levels keep their state.
            foreach (var item in OutlineTreeView.Items.OfType<TreeViewItem>())
            {
                item.IsExpanded = true;
            }
        }

        private void CollapseAll()
        {
            foreach (var item in OutlineTreeView.Items.OfType<TreeViewItem>())
            {
                CollapseItem(item);
            }
        }

        private static void CollapseItem(TreeViewItem item)
        {
            item.IsExpanded = false;
            foreach (var child in item.Items.OfType<TreeViewItem>())
            {
                CollapseItem(child);
            }
        }

        private static void ExpandAncestors(TreeViewItem item)
        {
            // At the top level the owning control is the TreeView, which is not a TreeViewItem, so
            // the loop ends there.
            var parent = ItemsControl.ItemsControlFromItemContainer(item) as TreeViewItem;
            while (parent != null)
            {
                parent.IsExpanded = true;
                parent = ItemsControl.ItemsControlFromItemContainer(parent) as TreeViewItem;
            }
        }

        private static ReportEntry? FindSingleChartAspect(ReportEntry entry, TChartPointDefinition point1, TChartPointDefinition point2)
        {
            // When the entry for point1 has at least three sub-sections, the third is taken as its
            // aspect list and searched for point2; otherwise the search continues in the children.
            if (PointEquals(entry.point1Definition, point1) && entry.sections.Count > 2)
            {
                return FindEntry(entry.sections[2].sections, aspect => PointEquals(aspect.point2Definition, point2));
            }

            foreach (var child in entry.sections)
            {
                var found = FindSingleChartAspect(child, point1, point2);
                if (found != null) return found;
            }

            return null;
        }

        /// <summary>
        /// Depth-first, parent before children, and the first match wins.
        /// </summary>
        private static ReportEntry? FindEntry(IEnumerable<ReportEntry> entries, Func<ReportEntry, bool> predicate)
        {
            foreach (var entry in entries)
            {
                if (predicate(entry)) return entry;
                var found = FindEntry(entry.sections, predicate);
                if (found != null) return found;
            }

            return null;
        }

        private static bool PointEquals(TChartPointDefinition? first, TChartPointDefinition? second)
        {
            // A null point never matches, not even another null.
            return first != null && second != null && first.Equals(second);
        }

        private static string EntryTitleForOutline(ReportEntry entry)
        {
            // The brief title is used when it has visible text; otherwise the full title.
            return !string.IsNullOrWhiteSpace(entry.titleBrief) ? entry.titleBrief! : entry.title;
        }

        private static string ChartName(CalculatedChart chart)
        {
            // Uses the natal chart name, then the event name, then "Chart".
            return chart.chart?.StoredChart.NatalDetails.ChartName ?? chart.chart?.StoredChart.EventDetails.ChartName ?? "Chart";
        }
    }
}
