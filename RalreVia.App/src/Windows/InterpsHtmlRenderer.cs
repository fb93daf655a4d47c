/*
 * Builds the HTML shown for interpretation report entries by filling two template files read from
 * disk. The section template is filled once per section, for an entry and its immediate children.
 * The results are joined into the main template's [MAIN] placeholder. The popup variant also
 * injects extra CSS and a script into the main template before filling it. When the shared
 * reverse-video default is on, colour literals in the finished page are swapped.
 */
using System;
using System.IO;
using System.Text;
using RalreVia.Common.ChartInterps;

namespace RalreVia.App.Windows;

internal static class InterpsHtmlRenderer
{
    private const string MainTemplateFileName = "interpsTemplateMain.html";
    private const string SectionTemplateFileName = "interpsTemplateSection.html";

    private const string PopupCss =
        """
            html, body {
                overflow-x: hidden;
                overflow-y: auto;
                margin: 0;
                padding: 0;
                -ms-overflow-style: none;
                scrollbar-width: none;
            }

            html::-webkit-scrollbar,
            body::-webkit-scrollbar {
                width: 0;
                height: 0;
                display: none;
            }

            body {
                font-size: 13px;
                padding: 8px 10px;
            }

            h1 {
                display: none;
            }

            p {
                font-size: 13px;
                line-height: 1.15;
                margin-bottom: 0;
            }

            .centered {
                font-size: 14px;
                line-height: 1.15;
                padding-top: 2px;
                padding-bottom: 10px;
            }

            .section {
                margin: 0;
                padding: 14px 16px 14px 16px;
                border-width: 2px;
                border-radius: 8px;
                min-width: 0;
            }
""";

    private const string PopupScript =
        """
        <script type="text/javascript">
        function agPopupContentHeight() {
            var section = null;
            var divs = document.getElementsByTagName('div');
            for (var i = 0; i < divs.length; i++) {
                var className = divs[i].className || '';
                if ((' ' + className + ' ').indexOf(' section ') >= 0) {
                    section = divs[i];
                    break;
                }
            }
            if (!section) {
                return 0;
            }
            if (section.getBoundingClientRect) {
                var rect = section.getBoundingClientRect();
                return Math.ceil(rect.bottom);
            }
            return section.offsetTop + section.offsetHeight;
        }
        </script>

        """;

    /// <summary>
    /// Returns a full page for the report window; a null entry renders a single placeholder section
    /// instead of throwing.
    /// </summary>
    public static string HtmlForReportEntry(ReportEntry? entry)
    {
        string mainHtml = entry == null
            ? CreateSectionHtml("Interpretations", "No interpretation entry is selected.", 1)
            : HtmlForEntryAndImmediateChildren(entry);

        string html = TemplateString(MainTemplateFileName)
            .Replace("[MAIN]", mainHtml);

        // Reverse video runs on the finished page, so it also recolours literals inside the
        // inserted entry text.
        if (Common.Settings.AppDefaults.shared.defReverseVideo)
        {
            html = ApplyReverseVideo(html);
        }

        return html;
    }

    /// <summary>
    /// The CSS and script are inserted into the bare template before [MAIN] is replaced, so a
    /// "&lt;/style&gt;" or "&lt;/head&gt;" inside the entry text cannot become the insertion point.
    /// </summary>
    public static string HtmlForPopupReportEntry(ReportEntry? entry)
    {
        string mainHtml = entry == null
            ? CreateSectionHtml("Interpretations", "No interpretation entry is selected.", 1)
            : HtmlForEntryAndImmediateChildren(entry);

        string html = TemplateString(MainTemplateFileName);
        html = InsertPopupScript(InsertPopupCss(html))
            .Replace("[MAIN]", mainHtml);

        if (Common.Settings.AppDefaults.shared.defReverseVideo)
        {
            html = ApplyReverseVideo(html);
        }

        return html;
    }

    /// <summary>
    /// The entry's own section uses level 1, and each direct child uses level 2. Grandchildren are
    /// not rendered.
    /// </summary>
    private static string HtmlForEntryAndImmediateChildren(ReportEntry entry)
    {
        StringBuilder sb = new();
        sb.Append(CreateSectionHtml(entry.title, entry.text, 1));

        foreach (ReportEntry child in entry.sections)
        {
            sb.Append(CreateSectionHtml(child.title, child.text, 2));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Each call reads the section template from disk again. The title and text are inserted as
    /// they are, so markup in them passes through into the page.
    /// </summary>
    private static string CreateSectionHtml(string title, string text, int level)
    {
        // CRLF is collapsed before lone CR and LF, so "a\r\nb" becomes "a\nb" and then "a<br />b",
        // giving one break instead of two.
        string titleHtml = title
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Replace("\n", "<br />");

        string textHtml = text
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Replace("\n", "<br />");

        string sectionHtml = TemplateString(SectionTemplateFileName)
            .Replace("[TITLE]", titleHtml)
            .Replace("[TEXT]", textHtml);

        // Child sections get h2 headings. Because the popup CSS hides h1, only child titles stay
        // visible in the popup.
        if (level > 1)
        {
            sectionHtml = sectionHtml
                .Replace("<h1>", "<h2>")
                .Replace("</h1>", "</h2>");
        }

        return sectionHtml;
    }

    /// <summary>
    /// The order of these replacements matters. Text "#000000" first becomes "#FFFFFF", and then
    /// every "background-color: #FFFFFF" becomes black. That includes backgrounds that were white
    /// in the template. Swapping the second and third steps would turn the new black backgrounds
    /// white again. Matching is ordinal and case-sensitive, so lowercase hex is not changed.
    /// </summary>
    private static string ApplyReverseVideo(string html)
    {
        return html
            .Replace("#806000", "#FFDF80")
            .Replace("#000000", "#FFFFFF")
            .Replace("background-color: #FFFFFF", "background-color: #000000")
            .Replace("#FFFAEA", "#000000");
    }

    /// <summary>
    /// Looks for the template next to the executable, then in an Interpretations subfolder there,
    /// then under the source tree relative to the working directory. The first match is used.
    /// </summary>
    private static string TemplateString(string filename)
    {
        string path = Path.Combine(AppContext.BaseDirectory, filename);
        if (File.Exists(path))
        {
            return File.ReadAllText(path, Encoding.UTF8);
        }

        string interpretationsPath = Path.Combine(AppContext.BaseDirectory, "Interpretations", filename);
        if (File.Exists(interpretationsPath))
        {
            return File.ReadAllText(interpretationsPath, Encoding.UTF8);
        }

        string sourcePath = Path.Combine(
            Directory.GetCurrentDirectory(),
            "src",
            "RalreVia.App",
            "Interpretations",
            filename);

        if (File.Exists(sourcePath))
        {
            return File.ReadAllText(sourcePath, Encoding.UTF8);
        }

        // The exception reports the first candidate path only.
        throw new FileNotFoundException("Interpretation template file not found: " + filename, path);
    }

    private static string InsertPopupCss(string html)
    {
        // The CSS goes just before the first closing style tag, so it follows the template's own
        // rules and wins over them at equal specificity. Without a style block the page is
        // returned unchanged.
        int insertAt = html.IndexOf("</style>", StringComparison.OrdinalIgnoreCase);
        if (insertAt < 0)
        {
            return html;
        }

        return html.Insert(insertAt, PopupCss);
    }

    private static string InsertPopupScript(string html)
    {
        // The script is placed at the end of the head. A template without "</head>" gets no
        // script.
        int insertAt = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        if (insertAt < 0)
        {
            return html;
        }

        return html.Insert(insertAt, PopupScript);
    }
}
