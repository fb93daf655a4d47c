/*
 * Callback contract with one method that hands an ETPlace to the implementer. An implementing
 * class receives each place through DidSelectPlace, and the interface itself puts no rule on null
 * or repeated calls.
 */
using System.Data.Common;
using System.Printing;
using System.Text.Json.Serialization;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering;
using RalreVia.SwissEph;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DateTime = System.DateTime;
using Environment = System.Environment;
using Line = System.Windows.Shapes.Line;
using MessageBox = System.Windows.MessageBox;
using PrintDialog = System.Windows.Controls.PrintDialog;
using TimeSpan = System.TimeSpan;

namespace RalreVia.App.Windows;

public interface IAtlasSelectLocationProtocol
{
    void DidSelectPlace(ETPlace place);
}
