/*
 * Numbers the report text roles explicitly from 0 to 7 and lists six render block kinds numbered
 * implicitly from 0. ReportSortPrefs, declared in the Pages namespace, holds a single integer sort
 * order.
 */
using System.Text.Json;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Pages;
using RalreVia.Rendering.Wheels;
using RalreVia.Rendering.Wheels.Editing;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace RalreVia.Rendering.Reports
{
    public enum TTextType
    {
        txMainHeader = 0,
        txSubHeader = 1,
        txCompliments = 2,
        txSectionTitle = 3,
        txSubSectionTitle = 4,
        txKeywordTitle = 5,
        txBodyText = 6,
        txPageHeader = 7
    }

    public enum CWRenderBlockKind
    {
        Paragraph,
        Spacer,
        PageBreak,
        HorizontalRule,
        Image,
        Table
    }
}

namespace RalreVia.Rendering.Pages
{
    internal sealed class ReportSortPrefs
    {
        public int SortOrderEssDig { get; set; }
    }
}
