/*
 * A WPF dialog that edits a dynamic method selection through a cloned working copy, so the
 * caller's object changes only on save. ShowDialogFor assigns the method, which clones it into the
 * working copy. The Loaded handler fills the method popup and then pushes the working copy into
 * the controls through SetFields, which also enforces which events and options each method
 * combination allows. Popup and checkbox handlers write user changes back into the working copy.
 * The _isLoading flag makes them ignore the change events that SetFields and the Loaded handler
 * raise themselves. Save clones the working copy into the result, and ShowDialogFor copies that
 * result field by field into the caller's instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalreVia.Common;
using RalreVia.Common.Aspects;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;

namespace RalreVia.App.Windows
{
    /// <summary>
    /// Selects a radix, progression, direction, or transit method.
    /// </summary>
    public partial class DynamicMethodController : Window
    {
        /// <summary>
        /// Holds the result handed back through dynMethod; on save it is replaced by a clone of the
        /// working copy.
        /// </summary>
        private DynMethodSelection _dynMethod;
        /// <summary>
        /// Every handler edits this copy, so the caller's instance stays untouched when the dialog
        /// is cancelled.
        /// </summary>
        private DynMethodSelection _dmsWorking;
        /// <summary>
        /// True while controls are being set from code, so the selection and check handlers do not
        /// treat those changes as user input.
        /// </summary>
        private bool _isLoading;

        public bool runModal { get; set; }

        public DynMethodSelection dynMethod
        {
            get => _dynMethod;
            set
            {
                _dynMethod = value;
                // SetFields returns early until the window is loaded, which is why the Loaded
                // handler calls it again.
                _dmsWorking = value?.Clone();
                SetFields();
            }
        }

        public DynamicMethodController()
        {
            InitializeComponent();
            Loaded += DynamicMethodController_Loaded;
        }

        /// <summary>
        /// Shows the controller for one dynamic method.
        /// </summary>
        /// <param name="owner">Owning window.</param>
        /// <param name="method">Dynamic method to edit.</param>
        /// <returns>True when the method was saved.</returns>
        public static bool ShowDialogFor(Window owner, DynMethodSelection method)
        {
            var controller = new DynamicMethodController
            {
                Owner = owner,
                dynMethod = method
            };
            // ShowDialog returns a nullable bool, and null counts as not saved.
            var saved = controller.ShowDialog().GetValueOrDefault();
            if (saved && controller.dynMethod != null)
            {
                // Copies into the caller's existing object instead of replacing it, so other
                // references to that object see the saved values.
                CopyMethod(controller.dynMethod, method);
            }
            return saved;
        }

        private void DynamicMethodController_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting ItemsSource can raise selection events, and the flag stops them from
            // rewriting the working copy before it is shown.
            _isLoading = true;
            try
            {
                popupDynamicType.ItemsSource = DynMethodSelection.dynamicMethodSimpleNames();
            }
            finally
            {
                _isLoading = false;
            }

            SetFields();
        }

        private void SetDynTypesFromUI()
        {
            if (_dmsWorking == null || popupDynamicType.SelectedIndex < 0)
            {
                return;
            }

            // The popup index is cast straight to the enum, so the item order from
            // dynamicMethodSimpleNames must match the enum order.
            var dynMethod = (DynamicMethodSimple)popupDynamicType.SelectedIndex;
            // One popup serves both progressions and directions, so its index is sent as both
            // types. An index of -1 (nothing selected) becomes 0.
            var proSimple = (DynamicProgsTypeSimple)(popupProgsDirnsType.SelectedIndex >= 0
                ? popupProgsDirnsType.SelectedIndex
                : 0);
            var dirSimple = (DynamicDirnsTypeSimple)(popupProgsDirnsType.SelectedIndex >= 0
                ? popupProgsDirnsType.SelectedIndex
                : 0);
            _dmsWorking.setDynamicSimpleType(dynMethod, proSimple, dirSimple);
            // Refreshes the controls because a new method type may switch the second popup between
            // the progressions and directions lists, or hide it.
            SetFields();
        }

        private void SetupPopupProgsType()
        {
            popupProgsDirnsType.ItemsSource = DynMethodSelection.dynamicProgsTypeNames();
        }

        private void SetupPopupDirnsType()
        {
            popupProgsDirnsType.ItemsSource = DynMethodSelection.dynamicDirnsTypeNames();
        }

        private void SetFields()
        {
            if (!IsLoaded || _dmsWorking == null)
            {
                return;
            }

            _isLoading = true;
            try
            {
                popupDynamicType.SelectedIndex = (int)DynMethodSelection.dynamicMethodSimple(_dmsWorking);
                lblFromPoints.Text = TChartPointSet.pointsDescription(_dmsWorking.pointDefinitionsFrom);
                lblToPoints.Text = TChartPointSet.pointsDescription(_dmsWorking.pointDefinitionsTo);
                lblAspects.Text = AspectsDescription(_dmsWorking.aspectSet);

                var dynFrom = _dmsWorking.dynTypeFrom;
                var dynTo = _dmsWorking.dynTypeTo;
                // Progressions are checked first, so a method that has both fills the popup with
                // the progressions list.
                if (_dmsWorking.dynamicTypeHasProgs())
                {
                    SetupPopupProgsType();
                    // Uses the from side if it is the progressions side, otherwise assumes the to
                    // side is.
                    var proDynType = dynFrom.dynamicType == TDynamicType.Dyn_Progs ? dynFrom : dynTo;
                    popupProgsDirnsType.SelectedIndex = (int)DynMethodSelection.progsTypeSimple(proDynType);
                    popupProgsDirnsType.Visibility = Visibility.Visible;
                }
                else if (_dmsWorking.dynamicTypeHasDirns())
                {
                    SetupPopupDirnsType();
                    var dirnDynType = dynFrom.dynamicType == TDynamicType.Dyn_Dirns ? dynFrom : dynTo;
                    popupProgsDirnsType.SelectedIndex = (int)DynMethodSelection.dirnsTypeSimple(dirnDynType);
                    popupProgsDirnsType.Visibility = Visibility.Visible;
                }
                else
                {
                    popupProgsDirnsType.Visibility = Visibility.Collapsed;
                }

                var radixTo = _dmsWorking.dynTypeTo.dynamicType == TDynamicType.Dyn_Radix;
                checkEnterLeave.IsChecked = _dmsWorking.dynEvents.Contains(TDynEvent.Evt_EnterLeave);
                checkHouse.IsChecked = _dmsWorking.dynEvents.Contains(TDynEvent.Evt_HouseIngress);
                // House ingress is only disabled when the to side is not radix, and its event
                // stays in the set. Eclipses and perigee/apogee below are handled differently.
                checkHouse.IsEnabled = radixTo;
                checkSign.IsChecked = _dmsWorking.dynEvents.Contains(TDynEvent.Evt_SignIngress);
                checkStation.IsChecked = _dmsWorking.dynEvents.Contains(TDynEvent.Evt_Stationary);
                checkEclipses.IsEnabled = _dmsWorking.dynTypeFrom.dynamicType == TDynamicType.Dyn_Transits;
                // When eclipses are not allowed (from is not transits), the event is also removed,
                // so a disabled option cannot survive into a save.
                if (!checkEclipses.IsEnabled)
                {
                    _dmsWorking.dynEvents.Remove(TDynEvent.Evt_Eclipse);
                }
                checkEclipses.IsChecked = _dmsWorking.dynEvents.Contains(TDynEvent.Evt_Eclipse);

                // Perigee/apogee is disabled, and its event dropped, when the from side is
                // directions.
                checkPeriApo.IsEnabled = _dmsWorking.dynTypeFrom.dynamicType != TDynamicType.Dyn_Dirns;
                if (!checkPeriApo.IsEnabled)
                {
                    _dmsWorking.dynEvents.Remove(TDynEvent.Evt_PeriApo);
                }
                checkPeriApo.IsChecked = _dmsWorking.dynEvents.Contains(TDynEvent.Evt_PeriApo);

                // Converse requires a radix to side. With directed from points it is also limited
                // to the four arc types listed. For example, solar arc directions to radix allow
                // it, transits to radix allow it, and anything to progressions does not.
                var canConverse = false;
                if (_dmsWorking.dynTypeTo.dynamicType == TDynamicType.Dyn_Radix)
                {
                    canConverse = true;
                    if (dynFrom.dynamicType == TDynamicType.Dyn_Dirns)
                    {
                        canConverse = dynFrom.dirType is TDirType.Dir_SolArc or TDirType.Dir_AscArc
                            or TDirType.Dir_VtxArc or TDirType.Dir_UserRate;
                    }
                }
                checkConverse.IsEnabled = canConverse;
                if (!canConverse)
                {
                    // The cleared flag is written back to dynTypeFrom so the change reaches the
                    // working copy even if TDynType is copied by value.
                    dynFrom.converse = false;
                    _dmsWorking.dynTypeFrom = dynFrom;
                }
                checkConverse.IsChecked = _dmsWorking.dynTypeFrom.converse;
            }
            finally
            {
                _isLoading = false;
            }
        }

        private static string AspectsDescription(TAspectSet? aspectSet)
        {
            // Counts only longitude aspects switched on. A null set counts as zero.
            var count = aspectSet?.AspectRecsLongitude.Count(defn => defn.IsOn) ?? 0;
            return count == 0
                ? "None selected"
                : $"{count} selected aspects";
        }

        private void actionCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void actionSave(object sender, RoutedEventArgs e)
        {
            if (_dmsWorking != null)
            {
                // Cloned so that the result stays separate from the working copy.
                _dynMethod = _dmsWorking.Clone();
            }
            DialogResult = true;
            Close();
        }

        private void actionEditPoints(int type)
        {
            if (_dmsWorking == null)
            {
                return;
            }

            IList<TChartPointDefinition> defns;
            TDynType dynType;
            // Type 0 edits the from points and any other value edits the to points. The title
            // follows that side's dynamic type.
            if (type == 0)
            {
                dynType = _dmsWorking.dynTypeFrom;
                defns = _dmsWorking.pointDefinitionsFrom;
            }
            else
            {
                dynType = _dmsWorking.dynTypeTo;
                defns = _dmsWorking.pointDefinitionsTo;
            }

            var title = dynType.dynamicType switch
            {
                TDynamicType.Dyn_Radix => "Radix Points",
                TDynamicType.Dyn_Transits => "Transiting Points",
                TDynamicType.Dyn_Progs => "Progressing Points",
                TDynamicType.Dyn_Dirns => "Directed Points",
                _ => "Displayed Points"
            };
            PointSelectController.ShowDialogFor(this, defns, title);
            // Refreshes the point summaries after the point dialog returns.
            SetFields();
        }

        private void actionEditFromPoints(object sender, RoutedEventArgs e)
        {
            actionEditPoints(0);
        }

        private void actionEditToPoints(object sender, RoutedEventArgs e)
        {
            actionEditPoints(1);
        }

        private void actionEditAspects(object sender, RoutedEventArgs e)
        {
            if (_dmsWorking == null)
            {
                return;
            }

            // Builds a fresh set with the minor aspects added and copies each aspect's on state
            // from the old set by ID. Aspects missing from the old set start off.
            var set = new TAspectSet();
            set.addMinorAspectsFromDicts(TAspectSet.minorAspectDicts);
            foreach (var defn in set.AspectRecsLongitude)
            {
                var existing = _dmsWorking.aspectSet?.aspectDefnForID(defn.AspectID);
                defn.setIsOn(existing?.IsOn ?? false);
            }
            // The rebuilt set replaces the working one before the aspect dialog opens, so it stays
            // in place even if that dialog is dismissed.
            _dmsWorking.aspectSet = set;

            AspectSelectController.ShowDialogFor(this, set, "Selected Aspects");
            SetFields();
        }

        private void actionMatrix(object sender, RoutedEventArgs e)
        {
            // Skips changes raised while SetFields is setting the boxes, and any sender that is
            // not a checkbox.
            if (_isLoading || _dmsWorking == null || sender is not CheckBox check)
            {
                return;
            }

            if (check == checkConverse)
            {
                // Converse lives on the from dynamic type, not in the event set. It is read,
                // changed and assigned back.
                var dynFrom = _dmsWorking.dynTypeFrom;
                dynFrom.converse = checkConverse.IsChecked == true;
                _dmsWorking.dynTypeFrom = dynFrom;
                return;
            }

            // Maps each event checkbox to its event. Any other checkbox gives null and is ignored.
            var eventType = check == checkEnterLeave ? TDynEvent.Evt_EnterLeave
                : check == checkHouse ? TDynEvent.Evt_HouseIngress
                : check == checkSign ? TDynEvent.Evt_SignIngress
                : check == checkStation ? TDynEvent.Evt_Stationary
                : check == checkEclipses ? TDynEvent.Evt_Eclipse
                : check == checkPeriApo ? TDynEvent.Evt_PeriApo
                : (TDynEvent?)null;
            if (eventType == null)
            {
                return;
            }

            // A ticked box adds its event to the working set and a cleared box removes it.
            if (check.IsChecked == true)
            {
                _dmsWorking.dynEvents.Add(eventType.Value);
            }
            else
            {
                _dmsWorking.dynEvents.Remove(eventType.Value);
            }
        }

        private void actionSelectDynamicType(object sender, RoutedEventArgs e)
        {
            if (_isLoading)
            {
                return;
            }
            // Ignored during loading, otherwise rebuilds the dynamic types from both popups.
            SetDynTypesFromUI();
        }

        private void actionSelectsProgsDirnsType(object sender, RoutedEventArgs e)
        {
            if (_isLoading)
            {
                return;
            }
            // Shares the same rebuild as the method popup, because both popups feed
            // setDynamicSimpleType together.
            SetDynTypesFromUI();
        }

        private static void CopyMethod(DynMethodSelection source, DynMethodSelection target)
        {
            target.dynTypeFrom = source.dynTypeFrom;
            target.dynTypeTo = source.dynTypeTo;
            // Events, point definitions and the aspect set get new copies, so later edits to the
            // source do not show through the target.
            target.dynEvents = new HashSet<TDynEvent>(source.dynEvents);
            target.pointDefinitionsFrom = source.pointDefinitionsFrom.Select(point => point.Clone()).ToList();
            target.pointDefinitionsTo = source.pointDefinitionsTo.Select(point => point.Clone()).ToList();
            target.aspectSet = source.aspectSet?.Clone();
            // Point collections are not copied. The target gets new empty instances instead.
            target.pointsFrom = new TChartPoints();
            target.pointsTo = new TChartPoints();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape takes the same route as the Cancel button and closes with a false result.
            if (e.Key == Key.Escape)
            {
                actionCancel(sender, e);
            }
        }
    }
}
