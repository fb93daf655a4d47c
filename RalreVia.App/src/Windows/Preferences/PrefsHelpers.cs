#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using RalreVia.Common;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows.Preferences
{
    internal static class PrefsHelpers
    {
        /// <summary>The 10 zodiac choices (Tropical..Sagittarius QE), with the running User-SVP value in the last one.</summary>
        public static IReadOnlyList<OptionItem<TZodiacType>> ZodiacItems()
        {
            var items = new List<OptionItem<TZodiacType>>();
            // Relies on TZodiacType values lining up with ZodiacName indices 0–9.
            for (int i = 0; i <= 9; i++)
            {
                var label = PointTables.ZodiacName[i];
                // The last label becomes the zodiac name, a space, then the formatted SVP.
                if (i == 9)
                    label += " " + AngleFormatter.angleAsString(AppDefaults.shared.defPlanetOptions.UserSVP1900);
                items.Add(new OptionItem<TZodiacType>(label, (TZodiacType)i));
            }
            return items;
        }

        /// <summary>The 30 house-cusp system choices, labels from PointTables.</summary>
        public static IReadOnlyList<OptionItem<THouseSystem>> HouseItems()
        {
            var items = new List<OptionItem<THouseSystem>>();
            // Starts at 1: index 0 of HouseSystemName is never offered, giving values 1–30.
            for (int i = 1; i <= 30; i++)
                items.Add(new OptionItem<THouseSystem>(PointTables.HouseSystemName[i], (THouseSystem)i));
            return items;
        }

        /// <summary>Gives a combo box its choices, shown by <see cref="OptionItem{T}.Label"/> and selected by <see cref="OptionItem{T}.Value"/>.</summary>
        public static void SetOptions<T>(ComboBox combo, IEnumerable<OptionItem<T>> items)
        {
            combo.ItemsSource = items;
            combo.DisplayMemberPath = "Label";
            combo.SelectedValuePath = "Value";
        }

        /// <summary>
        /// Fills a panel with one check box per basic chart point, ticked when the point is in <paramref name="selected"/>;
        /// <paramref name="changed"/> runs when a box is ticked or cleared.
        /// </summary>
        public static void FillPointChecks(Panel panel, IEnumerable<TChartPointDefinition> selected, bool enabled, Action changed)
        {
            // The old boxes and their handlers are dropped before refilling.
            panel.Children.Clear();
            foreach (var point in TChartPointSets.shared.pointsDisplayableBasic)
            {
                var check = new CheckBox
                {
                    Content = PointTables.NoThePointName[point.pointID1], Tag = point, IsEnabled = enabled, Margin = new Thickness(0, 2, 16, 2),
                    IsChecked = selected.Any(p => p.isSamePoint(point)),
                };
                // Handlers are attached after IsChecked is set in the initializer, so filling the
                // panel never calls changed.
                check.Checked += (_, _) => changed();
                check.Unchecked += (_, _) => changed();
                panel.Children.Add(check);
            }
        }

        /// <summary>The points ticked in a panel filled by <see cref="FillPointChecks"/>.</summary>
        public static List<TChartPointDefinition> CheckedPoints(Panel panel) =>
            panel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (TChartPointDefinition)c.Tag).ToList();

        /// <summary>
        /// Mutates a copy of the Default planet options and assigns it back.
        /// </summary>
        public static void MutatePlanetOptions(AppDefaults defaults, Action<PlanetOptionsMutator> mutate)
        {
            // TPlanetOptions is a struct, so this works on a copy; without the assignment below
            // every change would be lost.
            var work = new PlanetOptionsMutator(defaults.defPlanetOptions);
            mutate(work);
            defaults.defPlanetOptions = work.Options;
        }
    }

    /// <summary>Settable view over a TPlanetOptions value (a struct) for the settings pages.</summary>
    internal sealed class PlanetOptionsMutator
    {
        /// <summary>
        /// A public field, not a property, so the setters below modify the stored struct in place
        /// rather than a returned copy.
        /// </summary>
        public TPlanetOptions Options;
        public PlanetOptionsMutator(TPlanetOptions options) { Options = options; }

        public ChartCoords Coords { set => Options.Coords = value; }
        public TZodiacType Zodiac { set => Options.Zodiac = value; }
        public double UserSVP1900 { set => Options.UserSVP1900 = value; }
        public THouseSystem HSystem { set => Options.HSystem = value; }
        public bool UseTrueNode { set => Options.UseTrueNode = value; }
        public bool UseVulcWeston { set => Options.UseVulcWeston = value; }
        public bool OldPartFortune { set => Options.OldPartFortune = value; }
        public bool parallaxMoon { set => Options.parallaxMoon = value; }
        public bool UseTrueBlackMoon { set => Options.UseTrueBlackMoon = value; }
        public bool MCAlwaysAbove { set => Options.MCAlwaysAbove = value; }
        public bool applyDefaultZodiacOnOpen { set => Options.applyDefaultZodiacOnOpen = value; }
        public bool applyDefaultHousesOnOpen { set => Options.applyDefaultHousesOnOpen = value; }
        public ProgAngType progAnglesType { set => Options.progAnglesType = value; }
        public ProgDayType progDayType { set => Options.progDayType = value; }
        public CompositeHousesAnchorType compositeAnchorType { set => Options.compositeAnchorType = value; }
    }
}
