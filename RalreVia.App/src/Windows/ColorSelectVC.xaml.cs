using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalreVia.App.Theme;
using RalreVia.Common.Aspects;
using RalreVia.Common.Colors;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.App.Windows;

/// <summary>
/// The Colors page's colour-set popover for one <see cref="ColorSetType"/>: pick a named set as the default,
/// or change a single colour of the default set with the colour dialog. Changes are saved to the sets' file.
/// </summary>
public partial class ColorSelectVC : UserControl
{
    /// <summary>
    /// Reload resets ItemsSource and SelectedIndex. Without this flag, SelectionChanged would run
    /// again and save the sets a second time.
    /// </summary>
    private bool _suppressEvents;

    public event EventHandler? ColorChanged;
    public event EventHandler? ColorSetNameChanged;
    public event EventHandler? ColorDialogOpening;
    public event EventHandler? ColorDialogClosed;

    public CalloutChrome Chrome { get; } = PopupHosting.CreateStandardChrome();
    public FrameworkElement BodyTarget => BodyPanel;
    public ColorSetType colorSetType { get; set; }

    public ColorSelectVC()
    {
        InitializeComponent();
        // Inserted at index 0 so the callout chrome is drawn behind the body.
        RootGrid.Children.Insert(0, Chrome);
    }

    /// <summary>
    /// Any type not listed, including ColorSet_Aspects, uses the aspect sets.
    /// </summary>
    private TColorsGenericSets Sets => colorSetType switch
    {
        ColorSetType.ColorSet_Points => AppDefaults.shared.pointColorSets,
        ColorSetType.ColorSet_SignGlyphs => AppDefaults.shared.signColorSets,
        ColorSetType.ColorSet_SignFills => AppDefaults.shared.signFillColorSets,
        _ => AppDefaults.shared.aspectColorSets,
    };

    /// <summary>What each colour of a set of this type is for: (index in the set, label).</summary>
    private IEnumerable<(int Index, string Label)> Slots() => colorSetType switch
    {
        ColorSetType.ColorSet_Points => TChartPointSets.shared.pointsDisplayableBasic
            .Select(p => (p.pointID1 - 1, PointTables.NoThePointName[p.pointID1])),
        ColorSetType.ColorSet_Aspects => Enumerable.Range(1, TColorsAspectSet.kNumColors).Select(id => (id - 1, AspectTables.AspectName[id])),
        ColorSetType.ColorSet_SignGlyphs => Enumerable.Range(1, TColorsSignSet.kNumColors)
            .Select(sign => (sign - 1, sign > 12 ? "Retrograde" : PointTables.SignName[sign])),
        _ => Enumerable.Range(1, TColorsSignFillSet.kNumColors).Select(sign => (sign - 1, PointTables.SignName[sign])),
    };

    /// <summary>Shows the named sets and the colours of the default set of <see cref="colorSetType"/>.</summary>
    public void Reload()
    {
        _suppressEvents = true;
        try
        {
            TColorsGenericSets sets = Sets;
            SetCombo.ItemsSource = sets.colorSetsNamed.Select(s => s.name).ToList();
            // A negative default index shows no selection in the combo.
            SetCombo.SelectedIndex = Math.Max(-1, sets.indexOfColorSetDefault);
            List<int> colors = sets.colorSetDefault?.colors ?? new List<int>();
            // Slots past the end of the set's colour list are left out, so a short set can't index
            // out of range.
            ColorsList.ItemsSource = Slots().Where(s => s.Index < colors.Count)
                .Select(s => new ColorSlot(s.Index, s.Label, new SolidColorBrush(ToMediaColor(colors[s.Index])))).ToList();
        }
        finally { _suppressEvents = false; }
    }

    /// <summary>A colour file's $00BBGGRR value as a WPF colour.</summary>
    private static Color ToMediaColor(int longInt)
    {
        int argb = TColorsGenericSet.LongIntToArgb(longInt);
        // The top byte of the ARGB value is alpha and is dropped here.
        return Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }

    private void SetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents || SetCombo.SelectedIndex < 0) return;
        TColorsGenericSets sets = Sets;
        sets.colorSetDefault = sets.colorSetsNamed[SetCombo.SelectedIndex].Clone();
        sets.saveToBinaryFile();
        Reload();
        ColorSetNameChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ColorButton_Click(object sender, RoutedEventArgs e)
    {
        TColorsGenericSet? set = Sets.colorSetDefault;
        // The Tag of each swatch button must hold the slot's int index. Any other sender does
        // nothing.
        if (set is null || sender is not FrameworkElement { Tag: int index }) return;

        int argb = TColorsGenericSet.LongIntToArgb(set.colors[index]);
        using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true, Color = System.Drawing.Color.FromArgb(argb) };
        // These events wrap the modal dialog so the host can react while the popover loses focus.
        ColorDialogOpening?.Invoke(this, EventArgs.Empty);
        bool picked = dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK;
        ColorDialogClosed?.Invoke(this, EventArgs.Empty);
        if (!picked) return;

        set.colors[index] = TColorsGenericSet.ArgbToLongInt(dialog.Color.ToArgb());
        Sets.saveToBinaryFile();
        Reload();
        ColorChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>One colour of the set: its index, what it is for, and its swatch.</summary>
    public sealed record ColorSlot(int Index, string Label, Brush Brush);
}
