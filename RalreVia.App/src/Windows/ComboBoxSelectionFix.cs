using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RalreVia.App.Windows;

/// <summary>
/// Combo colate setate programatic („Scorpion” stonat, „Sidereal” implicit la fereastra
/// Setup) fără <see cref="ComboBox.SelectionChanged"/> trămis spre handler-e care nu sunt
/// așteptați — rămâne afișată poza anterioară până se interactionează (ex. se deschide
/// dropdownul) sau fereastra se re-layout-uiește.
/// Se reatribuie explicit index-ul după <see cref="Window.Loaded"/> + layout, cu flag
/// counter-bypass pentru ca handler-ul de schimbare să nu re-trigger-eze inutil.
/// </summary>
internal static class ComboBoxSelectionFix
{
    public static void ReassertAfterLoad(ComboBox combo, Func<int> getModelIndex, Action<bool> setLoading)
    {
        // Loaded priority runs after the window's load and layout work.
        combo.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            int want = getModelIndex();
            // Change handlers should skip both selection changes while this flag is set.
            setLoading(true);
            // Clearing first makes the next assignment a real change, so the shown item redraws
            // even when want equals the current index.
            combo.SelectedIndex = -1;
            combo.UpdateLayout();
            combo.SelectedIndex = want;
            combo.UpdateLayout();
            setLoading(false);
        });
    }
}
