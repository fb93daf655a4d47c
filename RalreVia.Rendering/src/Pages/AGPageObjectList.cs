/*
 * Draws a page object as a table of data items and maps clicks back to columns and rows. drawRect
 * asks the subclass hook for rows, picks a font size that fits the wanted rows in the height and
 * the columns in the width within scaled limits, then fills side-by-side blocks and records a hot
 * spot for every header line, column header and drawn cell. Mouse-down finds the last hot spot
 * under the point and routes it to the configuration menu, the column-header hook or the data-item
 * hook. The scrolling methods rely on the line height, capacity and track and thumb rects that the
 * last drawRect stored, so they only track the screen after a draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;

namespace RalreVia.Rendering.Pages;

public sealed class AGPageObjectListExtraBodyDownloadsRequestedEventArgs : EventArgs {
    public AGPageObjectList list { get; init; }
}

public sealed class AGPageObjectListFullListPdfRequestedEventArgs : EventArgs {
    public AGPageObjectList list { get; init; }
    /// <summary>
    /// The menu item that was just added to the context menu, passed so a handler can fill or wire
    /// it.
    /// </summary>
    public System.Windows.Controls.MenuItem? menuItem { get; init; }
}

/// <summary>
/// A table of data items on a page: header, sub-header, column headers, rows laid out in blocks, footer.
/// Subclasses supply the columns and the rows (<see cref="dataItemsForPageCharts"/>) and react to clicks.
/// </summary>
public partial class AGPageObjectList : AGPageObject
{
    // relative column width units per point of font size; AstroSheetListExportFactory paginates with the same ratio
    private const double ColumnWidthPerFontSize = 1.5;
    /// <summary>
    /// Rebuilt on every draw in the object's own coordinates; a mouse lookup takes the last match,
    /// so a later-drawn cell wins over an earlier overlapping one.
    /// </summary>
    private List<AGPageObjectDataItemHotSpot> hotSpots = new();
    /// <summary>
    /// Empty unless the last draw needed a scroll track.
    /// </summary>
    private Rect scrollTrackRect = Rect.Empty;
    /// <summary>
    /// Starts at 1 so that scrollByPixelOffset before any draw divides by 1 rather than zero.
    /// </summary>
    private double lineHeightActual = 1;
    /// <summary>
    /// Rows per block times blocks from the last draw, capped by maxDataItems when that is
    /// positive.
    /// </summary>
    private int itemsVisibleMaximum = 1;

    public List<AGPageObjectColumn> columns { get; set; } = new();
    public List<AGPageObjectColumnDefinition> listItemColumnDefinitions { get; set; } = new();
    public AGPageObjectHeaderFooter header { get; set; } = new();
    public AGPageObjectHeaderFooter subHeader { get; set; } = new();
    public AGPageObjectHeaderFooter footer { get; set; } = new();
    /// <summary>
    /// One inner list per row, indexed by column; a row may hold fewer items than there are
    /// columns. Replaced on every drawRect.
    /// </summary>
    public IList<IList<AGPageObjectDataItem>> dataItems { get; set; } = new List<IList<AGPageObjectDataItem>>();
    /// <summary>First item shown; fractional while scrolling by pixels.</summary>
    public double itemStartIndex { get; set; }
    public bool includeColumnHeaders { get; set; } = true;
    /// <summary>Data item indexes above which a row divider is drawn.</summary>
    public List<int> rowDividerIndexes { get; set; } = new();
    /// <summary>
    /// Rows actually used in each block on the last draw; never below 1, even with no items.
    /// </summary>
    public int itemsPerBlockActual { get; private set; } = 1;
    public bool drawColumnDividers { get; set; } = true;
    /// <summary>
    /// Values below 1 are drawn as a single block.
    /// </summary>
    public int blockCount { get; set; } = 1;
    /// <summary>Items shown at once over all blocks; 0 shows all.</summary>
    public int maxDataItems { get; set; }
    /// <summary>
    /// Lets drawRect make the frame shorter so it hugs the drawn lines.
    /// </summary>
    public bool autoShrinkHeightToDataLines { get; set; }
    /// <summary>
    /// Lets drawRect make the frame taller to fit every wanted row, but only when scrolling is off.
    /// </summary>
    public bool autoExpandHeightToDataLines { get; set; }
    public bool allowScrolling { get; set; }
    public double fontSizeNominal { get; set; } = 12;
    public double fontSizeMinimum { get; set; } = 8;
    public double fontSizeMaximum { get; set; } = 14;
    /// <summary>
    /// The thumb is drawn only when this is above 0; clones start at 0.
    /// </summary>
    public double scrollIndicatorOpacity { get; set; }
    /// <summary>
    /// Set by drawRect; stays empty when scrolling is off or every item fits.
    /// </summary>
    public Rect scrollIndicatorThumbRectDrawn { get; private set; } = Rect.Empty;
    public event EventHandler<AGPageObjectListFullListPdfRequestedEventArgs>? fullListPdfRequested;
    public event EventHandler<AGPageObjectListExtraBodyDownloadsRequestedEventArgs>? extraBodyDownloadsRequested;

    /// <summary>
    /// The base returns no rows, so a plain list draws only its header lines and column headers.
    /// </summary>
    protected virtual IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts(IList<CalculatedChart> pageCharts)
    {
        return new List<IList<AGPageObjectDataItem>>();
    }

    /// <summary>
    /// itemRect is in the object's own coordinates. When called from didReceiveMouseDownAtPoint,
    /// rightButton is always false, because right clicks open the configuration menu.
    /// </summary>
    protected virtual void dataWasClickedForColumnIndex(int columnIndex, int itemIndex, Rect itemRect, bool rightButton)
    {
    }

    public virtual void headerWasClickedForColumnIndex(int columnIndex, bool rightButton)
    {
    }

    /// <summary>
    /// The base menu only holds the full-list PDF item, which is added only while scrolling; when
    /// the menu ends up empty it is never opened.
    /// </summary>
    protected virtual void presentConfigurationOptionsFromPoint(Point point)
    {
        var menu = new ContextMenu();
        addSaveFullListAsPDFItemIfScrolling(menu);
        if (menu.Items.Count > 0)
        {
            OpenConfigurationMenu(menu, point);
        }
    }

    /// <summary>
    /// Each id is used as an index into listItemColumnDefinitions, so an id outside that list
    /// throws ArgumentOutOfRangeException. The columns keep the order of the ids.
    /// </summary>
    public virtual void setColumnsFromArrayOfListItems(IEnumerable<int> listItemIds)
    {
        columns = listItemIds.Select(id =>
        {
            AGPageObjectColumnDefinition definition = listItemColumnDefinitions[id];
            return AGPageObjectColumn.columnOfType(id, definition.relativeWidth, definition.headerText, definition.alignment);
        }).ToList();
    }

    /// <summary>
    /// The clone gets its own header, sub-header, footer and divider list, has no hot spots, has a
    /// hidden thumb and has no event subscribers, so it never raises events to the original's
    /// handlers.
    /// </summary>
    public override AGPageObject ClonePageObject()
    {
        var clone = (AGPageObjectList)base.ClonePageObject();
        clone.header = header.Clone();
        clone.subHeader = subHeader.Clone();
        clone.footer = footer.Clone();
        clone.rowDividerIndexes = rowDividerIndexes.ToList();
        clone.hotSpots = new List<AGPageObjectDataItemHotSpot>();
        clone.scrollIndicatorOpacity = 0;
        clone.fullListPdfRequested = null;
        clone.extraBodyDownloadsRequested = null;
        return clone;
    }

    public override void drawRect(Rect rect, DrawingContext context, IList<CalculatedChart> pageCharts)
    {
        base.drawRect(rect, context, pageCharts);
        // The rows come from the hook using the base's calculatedCharts rather than the pageCharts
        // argument.
        dataItems = dataItemsForPageCharts(calculatedCharts);
        int total = dataItems.Count;
        int blocks = Math.Max(1, blockCount);
        List<AGPageObjectColumn> cols = AGPageObjectColumn.normalisedColumns(columns);
        // Counts one line for each non-blank header, sub-header and footer, plus one for column
        // headers. For example, a header and a footer with column headers on gives 3.
        int extraLines = new[] { header.text, subHeader.text, footer.text }.Count(text => !string.IsNullOrWhiteSpace(text)) + (includeColumnHeaders ? 1 : 0);
        Rect inner = contentFrameDrawn;

        // the font that fits the wanted rows in the height and the columns in the width, within the size limits
        int rowsWanted = (int)Math.Ceiling(Math.Max(1, maxDataItems > 0 ? maxDataItems : total) / (double)blocks);
        // The font size at which the wanted rows plus the extra lines exactly fill the inner
        // height.
        double fontSize = inner.Height / ((rowsWanted + extraLines) * DefaultTextLineHeightRatio);
        double relativeWidth = columns.Sum(c => Math.Max(0, c.relativeWidth));
        if (relativeWidth > 0)
        {
            // Each relative width unit needs 1.5 font points per block. For example, widths
            // summing to 20, 2 blocks and a 600-wide frame allow at most 600/(20×1.5×2) = 10.
            fontSize = Math.Min(fontSize, inner.Width / (relativeWidth * ColumnWidthPerFontSize * blocks));
        }

        double scale = fontScaleFactorFromPageWidth();
        // The limits scale with the page width. Clamping can make rows taller than the
        // height-fitted size, and the row cap below absorbs that.
        fontSize = Math.Max(fontSizeMinimum * scale, Math.Min(fontSizeMaximum * scale, fontSize));
        double lineHeight = lineHeightActual = fontSize * DefaultTextLineHeightRatio;
        int rowsPerBlock = rowsWanted;
        // Unless the frame may grow to fit every row, rows per block are limited to the whole
        // lines left after the extra lines, with at least 1. The 1e-6 keeps floor from dropping a
        // line when the division lands just below an integer. For example, height 400 and line
        // height 20 give 20 − 3 = 17, so min(13, 17) = 13.
        if (allowScrolling || !autoExpandHeightToDataLines)
        {
            rowsPerBlock = Math.Max(1, Math.Min(rowsWanted, (int)Math.Floor((inner.Height / lineHeight) + 1e-6) - extraLines));
        }

        itemsVisibleMaximum = Math.Min(rowsPerBlock * blocks, maxDataItems > 0 ? maxDataItems : int.MaxValue);
        // Keeps the start index between 0 and the last item; with no items it becomes 0.
        itemStartIndex = Math.Clamp(itemStartIndex, 0, Math.Max(0, total - 1));
        int start = (int)itemStartIndex;
        // Items drawn from the start index: at most the capacity, and 0 when the list is empty.
        int shown = Math.Max(0, Math.Min(total - start, itemsVisibleMaximum));
        // Items fill the blocks in turn. For example, 25 shown in 2 blocks gives 13 per block,
        // with 12 in the second.
        itemsPerBlockActual = Math.Max(1, (int)Math.Ceiling(shown / (double)blocks));

        // The frame height the drawn lines need, plus the border and margin difference between
        // rect and inner.
        double height = ((extraLines + itemsPerBlockActual) * lineHeight) + rect.Height - inner.Height;
        // Resizes only to shrink when autoShrink is set, or to grow when autoExpand is set and
        // scrolling is off. spare is negative when growing, so centre or bottom alignment moves
        // the top upward. For example, rect height 300, needed height 240 and centre alignment
        // shift the frame down by 30.
        if ((autoShrinkHeightToDataLines && height < rect.Height) || (autoExpandHeightToDataLines && !allowScrolling && height > rect.Height))
        {
            double spare = rect.Height - height;
            double offsetY = alignmentPositionVertical switch
            {
                AlignmentPosition.AlignmentPositionCentre => spare / 2,
                AlignmentPosition.AlignmentPositionRightOrBottom => spare,
                _ => 0
            };
            rect = new Rect(rect.X, rect.Y + offsetY, rect.Width, height);
            // Updating frameDrawn and contentFrameDrawn keeps the hot-spot offsets and the rest of
            // this layout on the resized frame.
            frameDrawn = rect;
            contentFrameDrawn = inner = rectInsideBorder(rect);
        }

        drawBorder(rect, context);
        hotSpots = new List<AGPageObjectDataItemHotSpot>();
        Color dividerColor = EffectiveLineColor();
        var pen = new Pen(new SolidColorBrush(dividerColor), Math.Max(0.5, lineWidth * 0.5));
        var highlightBrush = new SolidColorBrush(Color.FromArgb(0x40, dividerColor.R, dividerColor.G, dividerColor.B));
        // A blank header or sub-header takes no space, so y marks where the table starts.
        double y = DrawHeaderFooter(context, header, AGPageObjectHotSpotType.AGPageObjectHotSpot_Header, inner, inner.Top, fontSize, lineHeight);
        y = DrawHeaderFooter(context, subHeader, AGPageObjectHotSpotType.AGPageObjectHotSpot_Subheader, inner, y, fontSize, lineHeight);
        double tableTop = y;
        double rowsTop = tableTop + (includeColumnHeaders ? lineHeight : 0);
        double tableBottom = rowsTop + (itemsPerBlockActual * lineHeight);
        // The top rule is drawn only when a header or sub-header took space above the table.
        if (y > inner.Top)
        {
            context.DrawLine(pen, new Point(inner.Left, tableTop), new Point(inner.Right, tableTop));
        }

        if (includeColumnHeaders)
        {
            context.DrawLine(pen, new Point(inner.Left, rowsTop), new Point(inner.Right, rowsTop));
        }

        // All blocks are equally wide; columns split each block by their normalised width ratios.
        double blockWidth = inner.Width / blocks;
        for (int block = 0; block < blocks; block++)
        {
            double x = inner.Left + (block * blockWidth);
            for (int c = 0; c < cols.Count; c++)
            {
                AGPageObjectColumn column = cols[c];
                double width = column.normalisedWidthRatio * blockWidth;
                if (includeColumnHeaders)
                {
                    var headerCell = new Rect(x, tableTop, width, lineHeight);
                    string indicator = column.sortIndicatorType switch
                    {
                        ColumnSortIndicatorType.ColumnSortIndicator_Downwards => " \u25BC",
                        ColumnSortIndicatorType.ColumnSortIndicator_Upwards => " \u25B2",
                        _ => ""
                    };
                    DrawText(context, CellTextRect(headerCell, column, fontSize), column.columnHeader + indicator, null, null, null, false, FontStyle.FontStyle_Normal, column.alignment, fontSize, !column.allowTextOverflow);
                    // Column-header hot spots carry -1 as their data item index.
                    AddHotSpot(AGPageObjectHotSpotType.AGPageObjectHotSpot_ColumnHeader, c, -1, headerCell);
                }

                for (int row = 0; row < itemsPerBlockActual; row++)
                {
                    // Rows fill block 0 from the top, then block 1, and so on. For example, start
                    // 10 with 13 rows per block puts block 1, row 2 at item 25.
                    int index = start + (block * itemsPerBlockActual) + row;
                    // The index test runs first so dataItems is never read past the shown range;
                    // short rows simply leave trailing cells empty.
                    if (index >= start + shown || c >= dataItems[index].Count)
                    {
                        continue;
                    }

                    var cell = new Rect(x, rowsTop + (row * lineHeight), width, lineHeight);
                    AGPageObjectDataItem item = dataItems[index][c];
                    if (item.highlight)
                    {
                        context.DrawRectangle(highlightBrush, null, cell);
                    }

                    DrawDataItem(context, item, CellTextRect(cell, column, fontSize), column, fontSize);
                    AddHotSpot(AGPageObjectHotSpotType.AGPageObjectHotSpot_DataItem, c, index, cell);
                    // The divider is drawn once per row, from column 0 across the whole block
                    // width, and never above the first row of a block.
                    if (c == 0 && row > 0 && rowDividerIndexes.Contains(index))
                    {
                        context.DrawLine(pen, new Point(x, cell.Top), new Point(x + blockWidth, cell.Top));
                    }
                }

                x += width;
                bool lastInBlock = c == cols.Count - 1;
                // A vertical rule follows the last column of every block except the final one, and
                // follows an inner column only when both the list and the column allow dividers.
                if ((lastInBlock && block < blocks - 1) || (!lastInBlock && drawColumnDividers && column.drawRHColumnDivider))
                {
                    context.DrawLine(pen, new Point(x, tableTop), new Point(x, tableBottom));
                }
            }
        }

        // The footer sits directly under the last row rather than at the bottom of the frame.
        if (!string.IsNullOrWhiteSpace(footer.text))
        {
            context.DrawLine(pen, new Point(inner.Left, tableBottom), new Point(inner.Right, tableBottom));
            DrawHeaderFooter(context, footer, AGPageObjectHotSpotType.AGPageObjectHotSpot_Footer, inner, tableBottom, fontSize, lineHeight);
        }

        // Reset on every draw; a track exists only while scrolling with more items than fit.
        scrollTrackRect = scrollIndicatorThumbRectDrawn = Rect.Empty;
        if (allowScrolling && total > itemsVisibleMaximum)
        {
            double thumbWidth = Math.Max(3, fontSize * 0.35);
            scrollTrackRect = new Rect(inner.Right - thumbWidth - 1, rowsTop, thumbWidth, tableBottom - rowsTop);
            // The thumb height is proportional to the visible share, with a minimum of twice its
            // width. For example, a 260 track with 13 of 52 items visible gives 65.
            double thumbHeight = Math.Max(thumbWidth * 2, scrollTrackRect.Height * itemsVisibleMaximum / total);
            // total exceeds itemsVisibleMaximum here, so the divisor is positive. For example,
            // start 13 of 52 with 13 visible gives 13/39 = one third of the travel.
            double fraction = Math.Min(1, itemStartIndex / (total - itemsVisibleMaximum));
            scrollIndicatorThumbRectDrawn = new Rect(scrollTrackRect.X, scrollTrackRect.Y + ((scrollTrackRect.Height - thumbHeight) * fraction), thumbWidth, thumbHeight);
            // The thumb rect is kept even when its opacity is 0, so hit testing and dragging work
            // while it is invisible.
            if (scrollIndicatorOpacity > 0)
            {
                context.PushOpacity(scrollIndicatorOpacity);
                context.DrawRoundedRectangle(pen.Brush, null, scrollIndicatorThumbRectDrawn, thumbWidth / 2, thumbWidth / 2);
                context.Pop();
            }
        }
    }

    public override void didReceiveMouseDownAtPoint(Point point, bool rightButton)
    {
        // The point is in the object's own coordinates, like the hot-spot rects.
        AGPageObjectDataItemHotSpot? hotSpot = hotSpots.LastOrDefault(h => h.rect.Contains(point));
        // Any right click, or a left click on a header that shows the gear icon, opens the
        // configuration menu.
        if (rightButton || (hotSpot?.type == AGPageObjectHotSpotType.AGPageObjectHotSpot_Header && header.showConfigurationIcon))
        {
            presentConfigurationOptionsFromPoint(point);
        }
        else if (hotSpot?.isColumnHeader == true)
        {
            headerWasClickedForColumnIndex(hotSpot.column, rightButton);
        }
        else if (hotSpot?.type == AGPageObjectHotSpotType.AGPageObjectHotSpot_DataItem)
        {
            dataWasClickedForColumnIndex(hotSpot.column, hotSpot.dataItemIndex, hotSpot.rect, rightButton);
        }
    }

    public bool scrollByPixelOffset(double pixelOffset)
    {
        // Pixels are converted to items using the last line height, so the start can become
        // fractional. For example, 30 pixels at a line height of 20 moves 1.5 items. The range is
        // 0 to the item count minus the visible capacity.
        double newStart = Math.Clamp(itemStartIndex + (pixelOffset / lineHeightActual), 0, Math.Max(0, dataItems.Count - itemsVisibleMaximum));
        // Returns true only when scrolling is on and the start actually moved.
        if (!allowScrolling || newStart == itemStartIndex)
        {
            return false;
        }

        itemStartIndex = newStart;
        return true;
    }

    public bool scrollIndicatorThumbContains(Point point)
    {
        return allowScrolling && scrollIndicatorThumbRectDrawn.Contains(point);
    }

    /// <summary>
    /// thumbOffsetY is where the pointer grabbed the thumb, measured from its top. For example,
    /// with a travel of 195 and a pointer 97.5 into the travel, the fraction is 0.5; with 39
    /// scrollable items, Math.Round(19.5) gives 20.
    /// </summary>
    public void scrollThumbToPointY(double pointY, double thumbOffsetY)
    {
        double travel = scrollTrackRect.Height - scrollIndicatorThumbRectDrawn.Height;
        if (allowScrolling && travel > 0)
        {
            double fraction = Math.Clamp((pointY - thumbOffsetY - scrollTrackRect.Top) / travel, 0, 1);
            itemStartIndex = Math.Round(fraction * Math.Max(0, dataItems.Count - itemsVisibleMaximum));
        }
    }

    protected void applyConfigurationChanges()
    {
        parentView?.InvalidateVisual();
    }

    /// <summary>
    /// The menu is placed relative to parentView, and the frame origin is added because the point
    /// is object-local.
    /// </summary>
    protected void OpenConfigurationMenu(ContextMenu menu, Point point)
    {
        menu.PlacementTarget = parentView;
        menu.Placement = PlacementMode.Relative;
        menu.HorizontalOffset = frameDrawn.X + point.X;
        menu.VerticalOffset = frameDrawn.Y + point.Y;
        menu.IsOpen = true;
    }

    /// <summary>Switches between a fixed table in blocks and a list scrolling through all its items.</summary>
    protected void addTabulationModeItem(ContextMenu menu)
    {
        var item = new MenuItem { Header = "Scrolling List", IsCheckable = true, IsChecked = allowScrolling };
        item.Click += (_, _) =>
        {
            // Toggling returns to the first item so the start index suits the new mode.
            allowScrolling = !allowScrolling;
            itemStartIndex = 0;
            applyConfigurationChanges();
        };
        menu.Items.Add(item);
    }

    /// <summary>Adds the full-list item whose print and email entries the list's host adds.</summary>
    protected void addSaveFullListAsPDFItemIfScrolling(ContextMenu menu)
    {
        if (!allowScrolling)
        {
            return;
        }

        // Adds a separator only when the previous item is not already one.
        if (menu.Items.Count > 0 && menu.Items[^1] is not Separator)
        {
            menu.Items.Add(new Separator());
        }

        var item = new MenuItem { Header = "Full List as PDF" };
        menu.Items.Add(item);
        // The event is raised while the menu is being built, not on click, so handlers can add to
        // the item before the menu opens.
        fullListPdfRequested?.Invoke(this, new AGPageObjectListFullListPdfRequestedEventArgs { list = this, menuItem = item });
    }

    protected void addExtraBodyDownloadItemIfNeeded(ContextMenu menu)
    {
        // The item is left out when no downloads are available; clicking it only raises
        // extraBodyDownloadsRequested.
        if (!SEExtraBodies.downloadsAreAvailable())
        {
            return;
        }

        var item = new MenuItem { Header = "Download Additional Asteroids..." };
        item.Click += (_, _) => extraBodyDownloadsRequested?.Invoke(this, new AGPageObjectListExtraBodyDownloadsRequestedEventArgs { list = this });
        menu.Items.Add(item);
    }

    /// <summary>
    /// A blank line takes no space and returns y unchanged. Otherwise it draws centred text, with
    /// an optional right-aligned gear, records a hot spot and returns y moved down one line.
    /// </summary>
    private double DrawHeaderFooter(DrawingContext context, AGPageObjectHeaderFooter line, AGPageObjectHotSpotType type, Rect inner, double y, double fontSize, double lineHeight)
    {
        if (string.IsNullOrWhiteSpace(line.text))
        {
            return y;
        }

        var lineRect = new Rect(inner.Left, y, inner.Width, lineHeight);
        // The line's text scale changes the font size but not the row height, and the text is
        // clipped to the row.
        DrawText(context, lineRect, line.text, null, null, null, false, line.fontStyle, TextAlignment.Center, fontSize * line.textScaleFactor, true);
        if (line.showConfigurationIcon)
        {
            DrawText(context, Inset(lineRect, fontSize * 0.25, 0), "\u2699", null, null, null, false, FontStyle.FontStyle_Normal, TextAlignment.Right, fontSize, true);
        }

        AddHotSpot(type, -1, -1, lineRect);
        return y + lineHeight;
    }

    private void DrawDataItem(DrawingContext context, AGPageObjectDataItem item, Rect rect, AGPageObjectColumn column, double fontSize)
    {
        // An image replaces the text: a square limited by the row height, aligned like the column,
        // using the reversed image in reverse video when one exists.
        if (item.image != null)
        {
            double size = Math.Min(rect.Height, fontSize * item.imageScaleFactor);
            double x = column.alignment switch
            {
                TextAlignment.Left => rect.Left,
                TextAlignment.Right => rect.Right - size,
                _ => rect.Left + ((rect.Width - size) / 2)
            };
            context.DrawImage(reverseVideo && item.imageReversed != null ? item.imageReversed : item.image, new Rect(x, rect.Top + ((rect.Height - size) / 2), size, size));
            return;
        }

        FontStyle style = item.dataType switch
        {
            PageObjectDataType.PageObjectDataType_TextItalic => FontStyle.FontStyle_Italic,
            PageObjectDataType.PageObjectDataType_TextBold => FontStyle.FontStyle_Bold,
            _ => FontStyle.FontStyle_Normal
        };
        // Glyph items use the glyph font and fall back to the plain text when the glyph string is
        // empty.
        bool glyph = item.dataType == PageObjectDataType.PageObjectDataType_TextGlyph;
        DrawText(context, rect, glyph && item.glyph.Length > 0 ? item.glyph : item.text, item.textParts, item.textColors, item.color, glyph, style, column.alignment, fontSize, !column.allowTextOverflow);
    }

    private void DrawText(DrawingContext context, Rect rect, string text, string[]? textParts, Color[]? textColors, Color? color, bool glyph, FontStyle style, TextAlignment alignment, double fontSize, bool clip)
    {
        var fontView = new FontView
        {
            text = text,
            textParts = textParts,
            textPartColors = textColors?.Select(c => ItemColor(c)).ToArray(),
            textColor = ItemColor(color)
        };
        fontView.loadFont(glyph ? FontView.kFontGlyphsRalreVia : "Segoe UI", fontSize, style, alignment, FVTextAlignmentVertical.Centre);
        // The clip is pushed and popped around the single draw so it does not affect later
        // drawing.
        if (clip)
        {
            context.PushClip(new RectangleGeometry(rect));
        }

        fontView.Draw(context, rect);
        if (clip)
        {
            context.Pop();
        }
    }

    private Color ItemColor(Color? color)
    {
        // An explicit item colour is inverted in reverse video; no colour falls back to the
        // effective text colour.
        return color is Color itemColor ? (reverseVideo ? ReverseForeColor(itemColor) : itemColor) : EffectiveTextColor();
    }

    private static Rect CellTextRect(Rect cell, AGPageObjectColumn column, double fontSize)
    {
        // With edge padding, the text is inset by a quarter of the font size on each side.
        return column.addEdgePaddingLeftRight ? Inset(cell, fontSize * 0.25, 0) : cell;
    }

    private void AddHotSpot(AGPageObjectHotSpotType type, int column, int dataItemIndex, Rect rect)
    {
        // in the object's own coordinates, as didReceiveMouseDownAtPoint receives them
        hotSpots.Add(new AGPageObjectDataItemHotSpot { type = type, column = column, dataItemIndex = dataItemIndex, rect = Rect.Offset(rect, -frameDrawn.X, -frameDrawn.Y) });
    }
}
