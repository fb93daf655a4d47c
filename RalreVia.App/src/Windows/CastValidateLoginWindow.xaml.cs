/*
 * Declares two enums with no behaviour of their own: three choices about saving a chart, and four
 * value kinds.
 */
using System;
using System.Text.Json;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace RalreVia.App.Windows {
    /// <summary>
    /// With no explicit values, members get 0, 1 and 2 in declared order, so reordering them
    /// changes their numbers.
    /// </summary>
    internal enum UpdateSavedChartChoice {
        CreateAsNewChart,
        UpdateSavedChart,
        Cancel
    }

    public enum WheelPropertyType {
        Boolean,
        Integer,
        Float,
        Enum
    }
}
