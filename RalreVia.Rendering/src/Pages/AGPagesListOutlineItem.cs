using System.Collections.Generic;

namespace RalreVia.Rendering.Pages;

/// <summary>
/// One row of the pages-list outline UI. A row is either a navigable page
/// (page != null) or a titled section with children (page == null).
/// </summary>
public class AGPagesListOutlineItem
{
    /// <summary>
    /// Only shown for section rows; page rows show the page's own title, or empty when it has none.
    /// </summary>
    public string title { get; set; } = "";
    public AGPage? page { get; set; }
    public int indexOfPage { get; set; }
    /// <summary>
    /// Starts empty, not null, so rows without children need no setup.
    /// </summary>
    public List<AGPagesListOutlineItem> subitems { get; set; } = new();

    public bool isPage => page != null;

    /// <summary>Display title: the synthetic row's title, or the page's own title.</summary>
    public string displayTitle => isPage ? (page?.title ?? "") : title;
}
