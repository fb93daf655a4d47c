/*
 * Declares ColorSetType with four members numbered 0 to 3 in order: points, sign glyphs, sign
 * fills and aspects. There are no explicit values, so reordering the members changes the number
 * stored for each one, and a default-initialized value is ColorSet_Points.
 */
using System.Data.Common;
using System.Printing;
using System.Text.Json.Serialization;
using System.Windows;
using RalreVia.App.Services;
using RalreVia.App.Theme;
using RalreVia.App.Controls;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering;
using RalreVia.SwissEph;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataFormats = System.Windows.DataFormats;
using DateTime = System.DateTime;
using Environment = System.Environment;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using PrintDialog = System.Windows.Controls.PrintDialog;
using TimeSpan = System.TimeSpan;

namespace RalreVia.App.Windows;

public enum ColorSetType
{
    ColorSet_Points,
    ColorSet_SignGlyphs,
    ColorSet_SignFills,
    ColorSet_Aspects
}
