/*
 * Names four kinds of report page item, numbered 0 to 3: text line, image, rule and table.
 */
using System.Windows;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Pages;
using RalreVia.Rendering.Wheels;

namespace RalreVia.Rendering.Reports
{
    internal enum CWPageItemKind
    {
        TextLine,
        Image,
        Rule,
        Table
    }
}
