/*
 * Turns dynamic astrological events into table cells and short sentences for event lists. The
 * setDefault methods each append one location with one time zone, then a run of column definitions
 * that refer to it by index. getEventListColumnDataForColumnDef does the core work. For one column
 * definition and one event it fills a TEventListColumnData with width, alignment, font flag, color
 * and text, using the method selection, aspect set and point lists held by the report run.
 * reportEventAsText and tooltipEventAsText build whole-event sentences, and the tooltip reuses the
 * column routine for its date and time.
 */
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Colors;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using System.Text;

namespace RalreVia.Common.Dynamic;

// MARK: TEventListColumns
public class TEventListColumns
{
	/// <summary>
	/// Fallback color used whenever no point, sign, aspect or chart-type color applies. The hex
	/// literal is larger than int.MaxValue, so the cast must be unchecked to keep its bit pattern
	/// in a signed int.
	/// </summary>
	const int kColorBlack = unchecked((int)0xFF000000);

	/// <summary>
	/// Ordered column layout that getEventListColumnDataForColumnIndex reads by position; each
	/// definition's LocationID is an index into eventListLocations.
	/// </summary>
	public List<TEventListColumnDef> eventListColumnDefinitions { get; set; } = new List<TEventListColumnDef>();
	/// <summary>
	/// Locations used by date and time columns and by getCalDateValueForEvent; entry 0 is the
	/// fallback whenever an index is missing or out of range.
	/// </summary>
	public List<TEventListLocation> eventListLocations { get; set; } = new List<TEventListLocation>();


	/// <summary>
	/// Appends the basic six-column report layout: first point, aspect, second point, event
	/// abbreviation, date and time. Nothing is cleared first, so a second call adds another
	/// location and six more columns.
	/// </summary>
	public void setDefaultReportColumns()
	{
		int locationID;

		TEventListLocation el1 = new TEventListLocation();
		TEventListTimeZone tz1 = new TEventListTimeZone();
		el1.eventListTimeZones.Add(tz1);
		eventListLocations.Add(el1);
		// The new location is the last entry, so its index is Count - 1. The same colDef variable
		// is reused below and LocationID is never reassigned, so each later column keeps this
		// location.
		locationID = eventListLocations.Count - 1;

		TEventListColumnDef colDef = new TEventListColumnDef();
		colDef.PID = 0;
		colDef.columnType = TEventListColumnType.elct_PointGlyph;                   // Glyph for Point1
		colDef.columnAlignment = NSTextAlignment.Right;
		colDef.LocationID = locationID;
		colDef.WidthRatio = 0.1f;
		eventListColumnDefinitions.Add(colDef);

		// Only type, alignment and width change here; PID 0 and the location carry over from the
		// column above.
		colDef.columnType = TEventListColumnType.elct_AspectGlyph;                  // Aspect glyph
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.WidthRatio = 0.075f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_PointGlyph;                   // Glyph for Point2
		colDef.columnAlignment = NSTextAlignment.Left;
		// PID selects which of the event's two points a column reads, with 1 meaning the second
		// point. It has to be set back to 0 for the columns that follow.
		colDef.PID = 1;
		colDef.WidthRatio = 0.075f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_ReportEventAbbr;                  // Event abbreviation
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 0;
		colDef.WidthRatio = 0.15f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_Date;                     // Date
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.WidthRatio = 0.3f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_Time;                     // Time
		colDef.columnAlignment = NSTextAlignment.Center;
		// With this 0.2 the six width ratios add up to 0.9.
		colDef.WidthRatio = 0.2f;
		eventListColumnDefinitions.Add(colDef);
	}


	/// <summary>
	/// Same shape as setDefaultReportColumns, but every column is centered, the glyph columns are
	/// narrower, and a from-type method abbreviation column sits between the event abbreviation and
	/// the date.
	/// </summary>
	public void setDefaultReportColumnsiOS()
	{
		int locationID;

		TEventListLocation el1 = new TEventListLocation();
		TEventListTimeZone tz1 = new TEventListTimeZone();
		el1.eventListTimeZones.Add(tz1);
		eventListLocations.Add(el1);
		locationID = eventListLocations.Count - 1;

		TEventListColumnDef colDef = new TEventListColumnDef();
		colDef.PID = 0;
		colDef.columnType = TEventListColumnType.elct_PointGlyph;                   // Glyph for Point1
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.LocationID = locationID;
		colDef.WidthRatio = 0.075f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_AspectGlyph;                  // Aspect glyph
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.WidthRatio = 0.075f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_PointGlyph;                   // Glyph for Point2
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 1;
		colDef.WidthRatio = 0.075f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_ReportEventAbbr;                  // Event abbreviation
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 0;
		colDef.WidthRatio = 0.15f;
		eventListColumnDefinitions.Add(colDef);

		// Rendered from the method selection's from-type; the cell is blank when the report run
		// has no method selection for the event.
		colDef.columnType = TEventListColumnType.elct_MethodFromTypeAbbr;                  // Abbrev first chart type
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.WidthRatio = 0.06f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_Date;                     // Date
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.WidthRatio = 0.3f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_Time;                     // Time
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.WidthRatio = 0.15f;
		eventListColumnDefinitions.Add(colDef);
	}



	/// <summary>
	/// Appends the wide fifteen-column dynamic listing: house, glyph, position and direction for
	/// both points, plus event, method, date, time and age, ending with a narrow blank filler. The
	/// width ratios here total 1.43.
	/// </summary>
	public void setDefaultReportColumnsDynamicListing()
	{
		int locationID;

		TEventListLocation el1 = new TEventListLocation();
		TEventListTimeZone tz1 = new TEventListTimeZone();
		el1.eventListTimeZones.Add(tz1);
		eventListLocations.Add(el1);
		locationID = eventListLocations.Count - 1;

		TEventListColumnDef colDef = new TEventListColumnDef();
		colDef.PID = 0;
		// House columns abandon the cell when houseP for the column's PID is zero or less.
		colDef.columnType = TEventListColumnType.elct_House;                   // Natal House of transit1
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.LocationID = locationID;
		colDef.WidthRatio = 0.06f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_PointGlyph;                   // Glyph for Point1
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.LocationID = locationID;
		colDef.WidthRatio = 0.075f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_AspectGlyph;                  // Aspect glyph
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.WidthRatio = 0.075f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_PointGlyph;                   // Glyph for Point2
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 1;
		colDef.WidthRatio = 0.075f;
		eventListColumnDefinitions.Add(colDef);

		// PID 1 makes this column read the second point's house; the next column resets PID to 0.
		colDef.columnType = TEventListColumnType.elct_House;                   // Natal House of transit2
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 1;
		colDef.LocationID = locationID;
		colDef.WidthRatio = 0.06f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_ReportEventAbbr;                  // Event abbreviation
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 0;
		colDef.WidthRatio = 0.1f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_MethodFromToTypeAbbr;         // Transit (From To)
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 0;
		colDef.WidthRatio = 0.11f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_Date;                     // Date
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.WidthRatio = 0.2f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_Time;                     // Time
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.WidthRatio = 0.15f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_Age;                      // Age
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.WidthRatio = 0.1f;
		eventListColumnDefinitions.Add(colDef);

		// Position columns blank themselves when the point's position is negative, and they switch
		// color when that point's speed is negative.
		colDef.columnType = TEventListColumnType.elct_PositionMins;             // Point 1 position
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 0;
		colDef.WidthRatio = 0.15f;
		eventListColumnDefinitions.Add(colDef);

		// Shows D when point 1's speed is zero or positive, and R when it is negative.
		colDef.columnType = TEventListColumnType.elct_Direction;                // Direction 1
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 0;
		colDef.WidthRatio = 0.05f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_PositionMins;             // Point 2 position
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 1;
		colDef.WidthRatio = 0.15f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_Direction;                // Direction 2
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 1;
		colDef.WidthRatio = 0.05f;
		eventListColumnDefinitions.Add(colDef);

		// The display switch has no case for elct_Blank, so this filler receives only width,
		// alignment, font flag and color.
		colDef.columnType = TEventListColumnType.elct_Blank;                   // Filler
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 0;
		colDef.WidthRatio = 0.025f;
		eventListColumnDefinitions.Add(colDef);
	}

	/// <summary>
	/// Appends the time-map layout: the two point glyphs with the aspect glyph between them, the
	/// from-to method abbreviation, a wide time-map column and a filler.
	/// </summary>
	public void setDefaultReportColumnsDynamicTimeMap()
	{
		int locationID;

		TEventListLocation el1 = new TEventListLocation();
		TEventListTimeZone tz1 = new TEventListTimeZone();
		el1.eventListTimeZones.Add(tz1);
		eventListLocations.Add(el1);
		locationID = eventListLocations.Count - 1;

		TEventListColumnDef colDef = new TEventListColumnDef();
		colDef.PID = 0;
		colDef.columnType = TEventListColumnType.elct_PointGlyph;                   // Glyph for Point1
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.LocationID = locationID;
		colDef.WidthRatio = 0.075f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_AspectGlyph;                  // Aspect glyph
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.WidthRatio = 0.075f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_PointGlyph;                   // Glyph for Point2
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 1;
		colDef.WidthRatio = 0.075f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_MethodFromToTypeAbbr;         // Method From To
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 0;
		colDef.WidthRatio = 0.11f;
		eventListColumnDefinitions.Add(colDef);

		// The time-map column takes a 1.05 ratio, more than all the other columns of this layout
		// combined.
		colDef.columnType = TEventListColumnType.elct_TimeMap;                      // Time Map
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.WidthRatio = 1.05f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_Blank;                       // Filler
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 0;
		colDef.WidthRatio = 0.03f;
		eventListColumnDefinitions.Add(colDef);
	}

	/// <summary>
	/// Appends a compact five-column layout with equal 0.1 widths: both point glyphs, the aspect
	/// glyph, an imminence column and a sign glyph.
	/// </summary>
	public void setDefaultColumnsPageObjectImminentMundaneTransits()
	{
		int locationID;

		TEventListLocation el1 = new TEventListLocation();
		TEventListTimeZone tz1 = new TEventListTimeZone();
		el1.eventListTimeZones.Add(tz1);
		eventListLocations.Add(el1);
		locationID = eventListLocations.Count - 1;

		TEventListColumnDef colDef = new TEventListColumnDef();
		colDef.PID = 0;
		colDef.columnType = TEventListColumnType.elct_PointGlyph;                   // Glyph for Point1
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.LocationID = locationID;
		colDef.WidthRatio = 0.1f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_AspectGlyph;                  // Aspect glyph
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.WidthRatio = 0.1f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_PointGlyph;                   // Glyph for Point2
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 1;
		colDef.WidthRatio = 0.1f;
		eventListColumnDefinitions.Add(colDef);

		// PID is 1 here, but the imminence text does not depend on PID; it is the event time minus
		// the radix chart's natal time.
		colDef.columnType = TEventListColumnType.elct_Imminence;                    // Days until hit local text
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 1;
		colDef.WidthRatio = 0.1f;
		eventListColumnDefinitions.Add(colDef);

		// PID returns to 0, so the sign comes from the first point's position. For sign ingress
		// events the sign ID comes from the event's second point ID instead.
		colDef.columnType = TEventListColumnType.elct_SignGlyph;                    // Glyph for Sign
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 0;
		colDef.WidthRatio = 0.1f;
		eventListColumnDefinitions.Add(colDef);
	}

	/// <summary>
	/// Appends a six-column layout with equal 0.1 widths for lunar phase lists; the lifetime flag
	/// decides whether the third column shows age or imminence.
	/// </summary>
	public void setDefaultColumnsPageObjectLunarPhases( bool lifetime )
	{
		int locationID;

		TEventListLocation el1 = new TEventListLocation();
		TEventListTimeZone tz1 = new TEventListTimeZone();
		el1.eventListTimeZones.Add(tz1);
		eventListLocations.Add(el1);
		locationID = eventListLocations.Count - 1;

		TEventListColumnDef colDef = new TEventListColumnDef();
		colDef.PID = 0;
		// elct_ReportEventName looks the event type up in DynamicConstants.ReportEventName, so the
		// phase name comes from that table.
		colDef.columnType = TEventListColumnType.elct_ReportEventName;              // Name of Phase
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.LocationID = locationID;
		colDef.WidthRatio = 0.1f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_AspectGlyph;                  // Aspect glyph
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.WidthRatio = 0.1f;
		eventListColumnDefinitions.Add(colDef);

		// Both choices measure from the radix chart's natal time. Age is shown in tropical years,
		// imminence as a signed day, hour and minute string.
		if( lifetime )
			colDef.columnType = TEventListColumnType.elct_Age;                      // Age
		else
			colDef.columnType = TEventListColumnType.elct_Imminence;                // Imminence
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 0;
		colDef.WidthRatio = 0.1f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_Date;                         // Date
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 0;
		colDef.WidthRatio = 0.1f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_Time;                         // Time
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 0;
		colDef.WidthRatio = 0.1f;
		eventListColumnDefinitions.Add(colDef);

		colDef.columnType = TEventListColumnType.elct_PositionMins;                 // Point 1 position
		colDef.columnAlignment = NSTextAlignment.Center;
		colDef.PID = 0;
		colDef.WidthRatio = 0.1f;
		eventListColumnDefinitions.Add(colDef);
	}

	/// <summary>
	/// Appends a two-column layout: a left-aligned date and a left-aligned direction, each at half
	/// width.
	/// </summary>
	public void setDefaultColumnsFoundReturns()
	{
		int locationID;

		TEventListLocation el1 = new TEventListLocation();
		TEventListTimeZone tz1 = new TEventListTimeZone();
		el1.eventListTimeZones.Add(tz1);
		eventListLocations.Add(el1);
		locationID = eventListLocations.Count - 1;

		TEventListColumnDef colDef = new TEventListColumnDef();
		colDef.PID = 0;
		colDef.columnType = TEventListColumnType.elct_Date;                         // Date
		colDef.columnAlignment = NSTextAlignment.Left;
		colDef.LocationID = locationID;
		colDef.WidthRatio = 0.5f;
		eventListColumnDefinitions.Add(colDef);

		// Direction reads the speed of PID 0; no reset is needed because PID is still 0.
		colDef.columnType = TEventListColumnType.elct_Direction;                    // Direction
		colDef.columnAlignment = NSTextAlignment.Left;
		colDef.WidthRatio = 0.5f;
		eventListColumnDefinitions.Add(colDef);
	}

	// MARK: getEventListColumnDataForColumnDef
	public void getEventListColumnDataForColumnDef(TEventListColumnDef colDef, TDynamicEvent dynEvent,
	DynReportRun dynReportRun, TEventListColumnData data)
	{
		// Fills one cell in stages. First come event-type special cases that may finish early.
		// Then per-column checks abandon the cell when the event lacks the needed point, house,
		// aspect or position. After that the font flag, color, time zone lookup and finally the
		// text are set. An early return writes only what was set before it. dms is null when the
		// run has no job, and later steps test for that.
		DynMethodSelection? dms = dynReportRun.dynReportJob?.dynMethodSelections[dynEvent.methodID];
		TAspectDefn? aspectDefn = null;

		// Set first so that even a cell abandoned by an early return keeps its width and
		// alignment.
		data.widthRatio = colDef.WidthRatio;
		data.textAlignment = colDef.columnAlignment;
		
		// MARK: getEventListColumnDataForColumnDef spots to save common computations
		switch( dynEvent.dynEventType )
		{
			// PointForEvent gives no second point for these ingress, egress, start/end, station
			// and apsis events, so second-point columns and aspect columns get special content
			// here.
			case TReportEvent.Hit_HouseIngress:
			case TReportEvent.Hit_SignIngress:
			case TReportEvent.Hit_HouseEgress:
			case TReportEvent.Hit_SignEgress:
			case TReportEvent.Hit_HouseAtStart:
			case TReportEvent.Hit_SignAtStart:
			case TReportEvent.Hit_HouseAtEnd:
			case TReportEvent.Hit_SignAtEnd:
			case TReportEvent.Hit_StationDirect:
			case TReportEvent.Hit_StationRetro:
			case TReportEvent.Hit_Peri:
			case TReportEvent.Hit_Apo:

				if( colDef.PID == 1 )
				{
					if( colDef.columnType == TEventListColumnType.elct_PointAbbr
					|| colDef.columnType == TEventListColumnType.elct_PointName
					|| colDef.columnType == TEventListColumnType.elct_PointGlyph )
					{
						switch( dynEvent.dynEventType )
						{
							case TReportEvent.Hit_HouseIngress:
							case TReportEvent.Hit_HouseEgress:
							case TReportEvent.Hit_HouseAtStart:
							case TReportEvent.Hit_HouseAtEnd:
								// House events put the house number from houseP[1] in the second
								// point's place, in the glyph font; e.g. a houseP[1] of 7 gives
								// "7".
								data.text = dynEvent.houseP[colDef.PID].ToString(System.Globalization.CultureInfo.InvariantCulture);
								data.useGlyphFont = true;
								return;

							case TReportEvent.Hit_StationDirect:
							case TReportEvent.Hit_StationRetro:
							case TReportEvent.Hit_Peri:
							case TReportEvent.Hit_Apo:
								// Stations and apsides have no second point, so the cell is
								// blanked.
								data.text = "";
								return;

							case TReportEvent.Hit_SignIngress:
							case TReportEvent.Hit_SignEgress:
							case TReportEvent.Hit_SignAtStart:
							case TReportEvent.Hit_SignAtEnd:
								// The column type is rewritten to elct_SignGlyph, so the later
								// switches follow the sign glyph path. The sign then comes from
								// dynPointID[1] for a sign ingress, or from dynPos[1] for the
								// other sign events.
								colDef.columnType = TEventListColumnType.elct_SignGlyph;
								break;

							default:
								break;
						}
					}
				}
				
				else if( colDef.columnType == TEventListColumnType.elct_AspectAbbr
				|| colDef.columnType == TEventListColumnType.elct_AspectName
				|| colDef.columnType == TEventListColumnType.elct_AspectGlyph		)
				{
					// Reached for aspect columns whose PID is not 1. The aspect slot shows a
					// marker for the event kind instead of an aspect, in the glyph font.
					switch( dynEvent.dynEventType )
					{
						case TReportEvent.Hit_StationDirect:
							data.text = "SD";
							data.useGlyphFont = true;
							return;

						case TReportEvent.Hit_StationRetro:
							data.text = "SR";
							data.useGlyphFont = true;
							// Retrograde stations take sign color entry 13 of the current sign
							// colors, the same entry used for negative speeds further down.
							data.color = TColorsGenericSet.LongIntToArgb(AppDefaults.shared.currentSignColors.colorForSign(13));
							return;

						case TReportEvent.Hit_Apo:
							data.text = "Ap";
							data.useGlyphFont = true;
							return;

						case TReportEvent.Hit_Peri:
							data.text = "Pe";
							data.useGlyphFont = true;
							return;

						case TReportEvent.Hit_HouseIngress:
						case TReportEvent.Hit_SignIngress:
							// Ingress shows ">" and egress "<"; the at-start and at-end events
							// fall to the default and get an empty cell.
							data.text = ">";
							data.useGlyphFont = true;
							return;

						case TReportEvent.Hit_HouseEgress:
						case TReportEvent.Hit_SignEgress:
							data.text = "<";
							data.useGlyphFont = true;
							return;

						default:
							data.text = "";
							return;
					}
				}
				break;

			// Eclipses are shown as a fixed point plus a conjunction marker, and only PID 0
			// columns carry content.
			case TReportEvent.Hit_EclipseSolar:
			case TReportEvent.Hit_EclipseLunar:

				if( colDef.PID != 0 )
				{
					data.text = "";
					return;
				}

				// Solar eclipses use point ID 3 and glyph 158, lunar ones point ID 1 and glyph
				// 159. These match the fixed points that PointForEvent returns for eclipses.
				bool kiIsSolar = dynEvent.dynEventType == TReportEvent.Hit_EclipseSolar;
				if( colDef.columnType == TEventListColumnType.elct_PointAbbr
				|| colDef.columnType == TEventListColumnType.elct_PointName
				|| colDef.columnType == TEventListColumnType.elct_PointGlyph		)
				{
					// pointDefinition is set here so the point validation below skips its lookup
					// and keeps this value.
					if( colDef.PID == 0 )
						data.pointDefinition = TChartPointDefinition.AsPoint((kiIsSolar) ? 3 : 1);
				}

				else if( colDef.columnType == TEventListColumnType.elct_AspectAbbr
				|| colDef.columnType == TEventListColumnType.elct_AspectName
				|| colDef.columnType == TEventListColumnType.elct_AspectGlyph		)
				{
					// The conjunction entry of the method's aspect set supplies the color; without
					// a method selection or aspect set the fallback color is used.
					aspectDefn = dms?.aspectSet?.aspectDefnForID(TAspectID.Conjunction);
					data.color = (aspectDefn == null) ? kColorBlack : Aspects.Aspects.colorForAspectDefn(aspectDefn);
					if (colDef.columnType == TEventListColumnType.elct_AspectGlyph)
					{
						data.text = GlyphHelper.StringFromGlyphAsChar((kiIsSolar) ? 158 : 159);
						data.useGlyphFont = true;
					}
					else if (colDef.columnType == TEventListColumnType.elct_AspectAbbr)
						data.text = (kiIsSolar) ? "Ecl" : "Ecl";
					// Returning here stops the later switches from replacing the eclipse color and
					// glyph. The abbreviation column gets "Ecl" for both eclipse kinds, and the
					// aspect name column leaves with only its color set.
					return;
				}
				else
				{
					if (colDef.PID != 0)
					{
						data.text = "";
						return;
					}
				}
				break;
		}

		// Each case either confirms the data its column needs or returns, so the later switches
		// can rely on that data being present.
		switch (colDef.columnType)
		{
			case TEventListColumnType.elct_PointAbbr:
			case TEventListColumnType.elct_PointName:
			case TEventListColumnType.elct_PointGlyph:

				// Eclipse point columns already got their fixed definition above and must not be
				// looked up again.
				if( dynEvent.dynEventType == TReportEvent.Hit_EclipseSolar || dynEvent.dynEventType == TReportEvent.Hit_EclipseLunar )
					break;
				
				// A negative point ID for the column's PID abandons the cell.
				if( dynEvent.dynPointID[colDef.PID] < 0 )
					return;
				// PointForEvent picks the from-list for PID 0 and the to-list for PID 1. It
				// returns null for out-of-range IDs or for event types without that point, and the
				// check below then abandons the cell.
				if( colDef.PID == 0 )
					data.pointDefinition = PointForEvent( dms, dynReportRun, dynEvent, 0);
				else
					data.pointDefinition = PointForEvent(dms, dynReportRun, dynEvent, 1);
				
				if( data.pointDefinition == null )
					return;
				break;

			case TEventListColumnType.elct_House:
				// House numbers of zero or less abandon the cell.
				if( dynEvent.houseP[colDef.PID] <= 0 )
					return;
				break;

			case TEventListColumnType.elct_AspectAbbr:
			case TEventListColumnType.elct_AspectName:
			case TEventListColumnType.elct_AspectGlyph:

				// A definition resolved earlier in the method is reused. Otherwise a negative
				// aspect ID abandons the cell, and a valid one is looked up in the method's aspect
				// set. That lookup may still give null, which leads to the fallback color and
				// empty text below.
				if (aspectDefn != null)
					break;
				if (dynEvent.dynAspectID < 0)
					return;
				aspectDefn = dms?.aspectSet?.aspectDefnForID(dynEvent.dynAspectID);
				break;
				
			case TEventListColumnType.elct_PositionMins:
			case TEventListColumnType.elct_PositionSecs:
			case TEventListColumnType.elct_Direction:
			case TEventListColumnType.elct_Speed:
				if( dynEvent.dynPos[colDef.PID] < 0 )					// if first chart radical pos for lunations() > 1, omit the direction
				{
					data.text = "";
					return;
				}
				break;
		}

		// Glyph columns draw in the glyph font, including a point column rewritten to
		// elct_SignGlyph above. All other columns reset the flag to false.
		switch (colDef.columnType)
		{
			case TEventListColumnType.elct_PointGlyph:
			case TEventListColumnType.elct_SignGlyph:
			case TEventListColumnType.elct_AspectGlyph:
				data.useGlyphFont = true;
				break;

			default:
				data.useGlyphFont = false;
				break;
		}

		switch( colDef.columnType )
		{
			case TEventListColumnType.elct_PointName:
			case TEventListColumnType.elct_PointAbbr:
			case TEventListColumnType.elct_PointGlyph:

				// Point columns take their color from the current point or sign color tables
				// through getColorFull.
				data.color = getColorFull( data.pointDefinition );
				break;

			case TEventListColumnType.elct_SignGlyph:

				// signID starts at 1 only as a default; both branches overwrite it before the
				// color lookup.
				int signID = 1;
				switch( dynEvent.dynEventType )
				{
					case TReportEvent.Hit_SignIngress:
						// A sign ingress carries the entered sign ID in the second point slot, so
						// it is used directly rather than derived from a position.
						signID = dynEvent.dynPointID[1];
						data.text = GlyphHelper.StringFromGlyphAsChar(PointTables.SignGlyph[signID]);
						break;

					default:
						signID = AngleMath.InSign(dynEvent.dynPos[colDef.PID] + 0.00001);  // fudge factor ensures that a position equal to the exact start degree of a sign (90.0) gets returned as the start degree of the next sign (90.0+ = Cancer) rather than returning the prior sign due to rounding
						data.text = GlyphHelper.StringFromGlyphAsChar(PointTables.SignGlyph[signID]);
						break;
				}
				// The color lookup uses the same signID as the glyph, so the glyph and its color
				// refer to the same sign.
				data.color = TColorsGenericSet.LongIntToArgb(AppDefaults.shared.currentSignColors.colorForSign( signID));
				break;

			case TEventListColumnType.elct_AspectName:
			case TEventListColumnType.elct_AspectAbbr:
			case TEventListColumnType.elct_AspectGlyph:
				
				data.color = ( aspectDefn == null ) ? kColorBlack : Aspects.Aspects.colorForAspectDefn( aspectDefn );
				break;

			case TEventListColumnType.elct_MethodFromTypeName:
			case TEventListColumnType.elct_MethodFromTypeAbbr:
			case TEventListColumnType.elct_MethodFromToTypeName:
			case TEventListColumnType.elct_MethodFromToTypeAbbr:

				// When chart-type colors are on, the method's from-type picks progressions or
				// directions. Any other type, or no method selection, picks transits. The color is
				// darkened by 0.5 and adjusted for reverse video and monochrome before conversion
				// to ARGB.
				if( AppDefaults.shared.defApplyChartTypeColors )
				{
					ChartTypeMethod chartTypeMethod = ChartTypeMethod.ChartTypeMethod_Transits;
					switch (dms?.dynTypeFrom.dynamicType)
					{
						case TDynamicType.Dyn_Progs:
							chartTypeMethod = ChartTypeMethod.ChartTypeMethod_Progressions;
							break;

						case TDynamicType.Dyn_Dirns:
							chartTypeMethod = ChartTypeMethod.ChartTypeMethod_Directions;
							break;

						default:
							break;
					}

					// The ChartTypeMethod value is used directly as an index into
					// defChartTypeColors.
					int longColor = AppDefaults.shared.defChartTypeColors[(int)chartTypeMethod];
					longColor = AppDefaults.darkenedLongInt( longColor, 0.5 );		// use darker option
					data.color = TColorsGenericSet.LongIntToArgb(ColorAppearance.colorFromForeLongInt(longColor, AppDefaults.shared.defReverseVideo, AppDefaults.shared.monochromeOverrideIsOn));
				}
				else
					data.color = kColorBlack;
				break;

			case TEventListColumnType.elct_House:
			case TEventListColumnType.elct_ReportEventName:
			case TEventListColumnType.elct_ReportEventAbbr:
				data.color = kColorBlack;
				break;

			case TEventListColumnType.elct_PositionMins:
			case TEventListColumnType.elct_PositionSecs:
			case TEventListColumnType.elct_Direction:
			case TEventListColumnType.elct_Speed:
				data.color = kColorBlack;
				// A negative speed for the column's point switches these cells to sign color entry
				// 13. This is the same condition that makes the direction column show R.
				if ( dynEvent.dynSpeed[colDef.PID] < 0.0 )
					data.color = TColorsGenericSet.LongIntToArgb(AppDefaults.shared.currentSignColors.colorForSign(13));
				break;

			default:
				data.color = kColorBlack;
				break;
		}

		// tzEntry is filled only for date, time and zone columns, and the display switch reads it
		// only in those cases.
		TEventListTimeZone? tzEntry = null;
		switch( colDef.columnType )
		{
			case TEventListColumnType.elct_Date:
			case TEventListColumnType.elct_Time:
			case TEventListColumnType.elct_ZoneAbbr:
			case TEventListColumnType.elct_ZoneHrs:
			case TEventListColumnType.elct_ZoneString:

				// If the column's LocationID is past the end, a blank location is appended and the
				// column is pointed at index 0. Appending first guarantees that index 0 exists
				// even when the list was empty. This also rewrites the definition's LocationID.
				if( eventListLocations.Count <= colDef.LocationID )						// if columnDef is set to a non-existent location, set to first entry
				{
					eventListLocations.Add(new TEventListLocation());
					colDef.LocationID = 0;
				}
				// The zone entry is chosen within that location for the event's UT Julian day.
				tzEntry = TEventListLocation.getLocationTZEntry(eventListLocations[colDef.LocationID], dynEvent.julDayUT);
				break;
		}

		// MARK: getEventListColumnDataForColumnDef display
		switch (colDef.columnType)
		{
			// Point text uses the full name, abbreviation or glyph of the definition that the
			// validation switch confirmed is non-null.
			case TEventListColumnType.elct_PointName:

				data.text = data.pointDefinition.getNameFull();
				break;

			case TEventListColumnType.elct_PointAbbr:

				data.text = data.pointDefinition.getAbbrFull();
				break;

			case TEventListColumnType.elct_PointGlyph:

				data.text = data.pointDefinition.getGlyphFull();
				break;

			case TEventListColumnType.elct_PositionMins:
			case TEventListColumnType.elct_PositionSecs:

				// coordType is 1 only for the second point of a radius-coordinate event, which
				// prints as a plain number with four decimals; e.g. 1.23456 gives "1.2346". All
				// other positions print as longitude.
				int coordType = 0;
				if (dynEvent.positionCoordinate == TPositionCoordinate.PC_Radius && colDef.PID == 1)
					coordType = 1;

				bool showSecs = (colDef.columnType == TEventListColumnType.elct_PositionSecs);
				switch (coordType)
				{
					case 0:
						// The two trailing flags are always opposite and follow whether the column
						// is the seconds variant.
						data.text = TChartPoint.angleAsText(dynEvent.dynPos[colDef.PID],AngleType.Angle_Longitude, false, !showSecs, showSecs);
						break;

					case 1:
						data.text = dynEvent.dynPos[colDef.PID].ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);
						break;

					case 2:
						data.text = TChartPoint.angleAsText(dynEvent.dynPos[colDef.PID],AngleType.Angle_Latitude, false, !showSecs, showSecs);
						break;

					case 3:
						data.text = TChartPoint.angleAsText(dynEvent.dynPos[colDef.PID],AngleType.Angle_Declination, false, !showSecs, showSecs);
						break;

					default:
						data.text = "?";
						break;
				}
				break;

			case TEventListColumnType.elct_Direction:
				// No direction letter is written for the second point of a radius event.
				if (dynEvent.positionCoordinate == TPositionCoordinate.PC_Radius && colDef.PID == 1)
					break;

				// A speed of exactly zero counts as direct.
				if (dynEvent.dynSpeed[colDef.PID] >= 0.0)
					data.text = "D";
				else
					data.text = "R";
				break;

			case TEventListColumnType.elct_House:
				data.text = dynEvent.houseP[colDef.PID].ToString(System.Globalization.CultureInfo.InvariantCulture);
				break;

			case TEventListColumnType.elct_AspectName:

				data.text = aspectDefn?.Name ?? "";
				break;

			case TEventListColumnType.elct_AspectAbbr:

				data.text = aspectDefn?.Abbr ?? "";
				break;

			case TEventListColumnType.elct_AspectGlyph:

				data.text = ( aspectDefn == null ) ? "" : GlyphHelper.StringFromGlyphAsChar(aspectDefn.Glyph);
				break;

			case TEventListColumnType.elct_MethodFromTypeAbbr:

				// The abbreviation or name of the from-type comes from DynMethodSelection; with no
				// method selection the cell is empty.
				data.text = ( dms == null ) ? "" : DynMethodSelection.getDynTypeAbbr(dms.dynTypeFrom) ?? "";
				break;

			case TEventListColumnType.elct_MethodFromTypeName:

				data.text = ( dms == null ) ? "" : DynMethodSelection.getDynTypeName(dms.dynTypeFrom, false) ?? "";
				break;

			case TEventListColumnType.elct_MethodFromToTypeAbbr:

				// The from-to variants join both types with a hyphen; e.g. abbreviations A and B
				// give "A-B".
				data.text =  ( dms == null) ? "" : DynMethodSelection.getDynTypeAbbr(dms.dynTypeFrom) + "-" + DynMethodSelection.getDynTypeAbbr(dms.dynTypeTo);
				break;

			case TEventListColumnType.elct_MethodFromToTypeName:

				data.text =  ( dms == null) ? "" : DynMethodSelection.getDynTypeName(dms.dynTypeFrom, false) + "-" + DynMethodSelection.getDynTypeName(dms.dynTypeTo,false);
				break;

			case TEventListColumnType.elct_ReportEventAbbr:

				// The event type's numeric value indexes DynamicConstants.ReportEventAbbr, and the
				// result is wrapped in parentheses.
				data.text = "(" + DynamicConstants.ReportEventAbbr[(int)dynEvent.dynEventType] + ")";
				break;

			case TEventListColumnType.elct_ReportEventName:

				data.text = DynamicConstants.ReportEventName[(int)dynEvent.dynEventType] ?? "";
				break;

			case TEventListColumnType.elct_Date:
			case TEventListColumnType.elct_Time:

				// Converts the event's UT Julian day to a date-time, then shifts it by the zone
				// offset in seconds; e.g. a zoneHrs of -5 shifts it by -18000 seconds before
				// formatting.
				ETDateTime dt = new ETDateTime();
				dt.setFromJD(dynEvent.julDayUT);

				dt.addTimeIntervalStaticTZ(tzEntry.zoneHrs * 3600.0);
				if (colDef.columnType == TEventListColumnType.elct_Date)
					data.text = dt.dateAsStringWithoutEra();
				else
					data.text = dt.timeAsString(false, false);
				break;

			case TEventListColumnType.elct_ZoneAbbr:

				// The zone abbreviation comes straight from the entry selected by the time zone
				// switch above.
				data.text = tzEntry.zoneAbbr;
				break;

			case TEventListColumnType.elct_Age:

				// Age is the time since the radix chart's natal UT Julian day, in tropical years;
				// without a radix chart the natal value is taken as 0. Precision narrows as the
				// age grows: 36.25 prints "36.25", 150.4 prints "150.4" and 1234.6 prints "1235".
				double ageYears = ( dynEvent.julDayUT - ( dynReportRun.radixPosChart?.chart?.StoredChart.NatalDetails.JDUT ?? 0 )) / PlanetConstants.YearTropical;
				if( ageYears >= -10 && ageYears < 100 )
					data.text = ageYears.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
				else if( ageYears >= -100 && ageYears < 1000 )
					data.text = ageYears.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
				else
					data.text = ageYears.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
				break;

			case TEventListColumnType.elct_Imminence:
				// Imminence is the signed gap between event and natal time; e.g. a gap of 2.75
				// days gives "+2d18h".
				data.text = DurationStringPrecise( dynEvent.julDayUT -  (dynReportRun.radixPosChart?.chart?.StoredChart.NatalDetails.JDUT ?? 0) );
				break;
		}
	}

	/// <summary>
	/// Looks the definition up by position in eventListColumnDefinitions; an index outside the list
	/// throws from the List indexer.
	/// </summary>
	public void getEventListColumnDataForColumnIndex( int colIndex, TDynamicEvent dynEvent, DynReportRun dynReportRun, TEventListColumnData data )
	{
		TEventListColumnDef colDef = eventListColumnDefinitions[colIndex];
		getEventListColumnDataForColumnDef(colDef, dynEvent, dynReportRun, data );
	}

	// MARK: reportEventAsText
	public string reportEventAsText( TDynamicEvent dynEvent, DynReportRun dynReportRun, bool useAbbr, bool omitMethod )
	{
		// Builds a one-line description: an optional method prefix, then wording chosen by event
		// type. Event types not listed below produce only the prefix.
		System.Text.StringBuilder sb = new System.Text.StringBuilder("");

		TChartPointDefinition pd;
		
		// Dynamic type
		DynMethodSelection? dms = dynReportRun.dynReportJob?.dynMethodSelections[dynEvent.methodID];
		// The prefix is the from-type's abbreviation or active name from PointTables; with no
		// method selection, index 0 of those tables is used.
		if( !omitMethod )
		{
			if (useAbbr)
				sb.Append($"{PointTables.DynamicTypeAbbr[(int)(dms?.dynTypeFrom.dynamicType ?? 0)]} ");
			else
				sb.Append($"{PointTables.DynamicTypeActiveName[(int)(dms?.dynTypeFrom.dynamicType ?? 0)]} ");
		}

		switch( dynEvent.dynEventType )
		{
			case TReportEvent.Hit_ExactAsp:
			case TReportEvent.Hit_EnterAsp:
			case TReportEvent.Hit_LeaveAsp:
			case TReportEvent.Hit_InOrbAtStart:
			case TReportEvent.Hit_InOrbAtEnd:

				// Aspect events read as first point, aspect, to-type, then second point. With
				// omitMethod set, the to-type is dropped too, giving the shape "P1 Abbr P2".
				TChartPointDefinition? pd1 = PointForEvent(dms, dynReportRun, dynEvent, 0);
				TAspectDefn? aspDefn = dms?.aspectSet?.aspectDefnForID(dynEvent.dynAspectID);
				TChartPointDefinition? pd2 = PointForEvent( dms, dynReportRun, dynEvent, 1);

				if (!omitMethod)
				{
					if (useAbbr)
						sb.Append($"{pd1?.getAbbrFull()} {aspDefn?.Abbr} {PointTables.DynamicTypeAbbr[(int)(dms?.dynTypeTo.dynamicType ?? 0)]} {pd2?.getAbbrFull()}");
					else
						sb.Append($"{pd1?.getNoTheNameFull()} {Aspects.Aspects.aspectNameAsVerb(aspDefn?.Name ?? "")} {PointTables.DynamicTypeActiveName[(int)(dms?.dynTypeTo.dynamicType ?? 0)]} {pd2?.getNoTheNameFull()}");
				}
				else
				{
					if (useAbbr)
						sb.Append($"{pd1?.getAbbrFull()} {aspDefn?.Abbr} {pd2?.getAbbrFull()}");
					else
						sb.Append($"{pd1?.getNoTheNameFull()} {Aspects.Aspects.aspectNameAsVerb(aspDefn?.Name ?? "")} {pd2?.getNoTheNameFull()}");
				}
				break;

			case TReportEvent.Hit_HouseIngress:
			case TReportEvent.Hit_SignIngress:
			case TReportEvent.Hit_HouseEgress:
			case TReportEvent.Hit_SignEgress:
			case TReportEvent.Hit_HouseAtStart:
			case TReportEvent.Hit_SignAtStart:
			case TReportEvent.Hit_HouseAtEnd:
			case TReportEvent.Hit_SignAtEnd:

				// All ingress, egress and start/end variants use the same "enters" wording. House
				// events then give the house ordinal from houseP[1], and sign events give the sign
				// from dynPointID[1].
				TChartPointDefinition? pd3 = PointForEvent(dms, dynReportRun, dynEvent, 0);
				if (useAbbr)
					sb.Append($"{pd3?.getAbbrFull()} enters ");
				else
					sb.Append($"{pd3?.getNoTheNameFull()} enters ");
				
				switch( dynEvent.dynEventType )
				{
					case TReportEvent.Hit_HouseIngress:
					case TReportEvent.Hit_HouseEgress:
					case TReportEvent.Hit_HouseAtStart:
					case TReportEvent.Hit_HouseAtEnd:

						int housePosI = 0;
						// houseP[1] is truncated to int before GlyphHelper.OrdinalString turns it
						// into ordinal text.
						housePosI = (int)dynEvent.houseP[1];
						sb.Append($"{GlyphHelper.OrdinalString(housePosI)} House");
						break;
						
					case TReportEvent.Hit_SignIngress:
					case TReportEvent.Hit_SignEgress:
					case TReportEvent.Hit_SignAtStart:
					case TReportEvent.Hit_SignAtEnd:

						int signID = dynEvent.dynPointID[1];
						if (useAbbr)
							sb.Append($"{PointTables.SignAbbr[signID]}");
						else
							sb.Append($"{PointTables.SignName[signID]}");
						break;
				}
				break;

			case TReportEvent.Hit_StationDirect:

				// Stations and perigee resolve the point through PointForEvent, so a missing
				// method selection or an out-of-range ID leaves the name blank.
				pd = PointForEvent(dms, dynReportRun, dynEvent, 0);
				if (useAbbr)
					sb.Append($"{pd?.getAbbrFull()} turns Direct");
				else
					sb.Append($"{pd?.getNameFull()} turns Direct");
				break;

			case TReportEvent.Hit_StationRetro:

				pd = PointForEvent(dms, dynReportRun, dynEvent, 0);
				if (useAbbr)
					sb.Append($"{pd?.getAbbrFull()} turns Retrograde");
				else
					sb.Append($"{pd?.getNameFull()} turns Retrograde");
				break;

			case TReportEvent.Hit_EclipseSolar:
				sb.Append("Solar Eclipse");
				break;

			case TReportEvent.Hit_EclipseLunar:
				sb.Append("Lunar Eclipse");
				break;

			case TReportEvent.Hit_Peri:

				pd = PointForEvent(dms, dynReportRun, dynEvent, 0);
				if (useAbbr)
					sb.Append($"{pd?.getAbbrFull()} at Perigee");
				else
					sb.Append($"{pd?.getNameFull()} at Perigee");
				break;

			case TReportEvent.Hit_Apo:
				// Apogee indexes the from-list directly instead of going through PointForEvent, so
				// dynPointID[0] has to be a valid index into pointDefinitionsFrom whenever a
				// method selection exists.
				TChartPointDefinition? pd4 = dms?.pointDefinitionsFrom[dynEvent.dynPointID[0]];
				if (useAbbr)
					sb.Append($"{pd4?.getAbbrFull()} at Apogee");
				else
					sb.Append($"{pd4?.getNameFull()} at Apogee");
				break;
		}

		return sb.ToString();
	}
	
	// MARK: tooltipEventAsText
	public string tooltipEventAsText( TDynamicEvent dynEvent, DynReportRun dynReportRun, double jdNow )
	{
		// Builds hover text relative to jdNow: verbs switch to past tense when the event is not
		// after jdNow, and a relative duration is appended. useAbbr is fixed to false, so only the
		// full-name branches run.
		bool useAbbr = false;
		// Positive when the event lies after jdNow; an event exactly at jdNow counts as past.
		double durationDays = dynEvent.julDayUT - jdNow;
		
		string entersText;
		if( durationDays > 0 )
			entersText = "Enters";
		else
			entersText = "Entered";


		string directsTo;
		if( durationDays > 0 )
			directsTo = "Turns";
		else
			directsTo = "Went";


		// Apside
		string perigeeText = dynReportRun.baseDynChart?.options.Coords == ChartCoords.coordsGeocentric ? "Perigee" : "Perihelion";
		// Geocentric charts say Perigee and Apogee; any other coordinate setting, or a missing
		// base chart, gives Perihelion and Aphelion.
		string apogeeText = dynReportRun.baseDynChart?.options.Coords == ChartCoords.coordsGeocentric ? "Apogee" : "Aphelion";


		System.Text.StringBuilder sb = new System.Text.StringBuilder("");
		DynMethodSelection? dms = dynReportRun.dynReportJob?.dynMethodSelections[dynEvent.methodID];

		string transitType = "";


		// The first point's longitude is formatted once here, and only the station wording uses
		// it.
		string positionText = TChartPoint.angleAsText(dynEvent.dynPos[0], AngleType.Angle_Longitude, false, true, false);

		switch( dynEvent.dynEventType )
		{
			case TReportEvent.Hit_ExactAsp:
			case TReportEvent.Hit_EnterAsp:
			case TReportEvent.Hit_LeaveAsp:
			case TReportEvent.Hit_InOrbAtStart:
			case TReportEvent.Hit_InOrbAtEnd:

				// Unlike reportEventAsText, the first point is left out, so the text begins with
				// the aspect verb.
				TAspectDefn? aspDefn = dms?.aspectSet?.aspectDefnForID(dynEvent.dynAspectID);
				TChartPointDefinition? pd2 = PointForEvent(dms, dynReportRun, dynEvent, 1);
				if (useAbbr )
					sb.Append($"{transitType}{aspDefn?.Abbr} {PointTables.DynamicTypeActiveName[(int)(dms?.dynTypeTo.dynamicType ?? 0)]} {pd2?.getAbbrFull()}");
				else
					sb.Append($"{transitType}{Aspects.Aspects.aspectNameAsVerb(aspDefn?.Name ?? "")} {PointTables.DynamicTypeActiveName[(int)(dms?.dynTypeTo.dynamicType ?? 0)]} {pd2?.getNoTheNameFull()}");
				break;

			case TReportEvent.Hit_HouseIngress:
			case TReportEvent.Hit_SignIngress:
			case TReportEvent.Hit_HouseEgress:
			case TReportEvent.Hit_SignEgress:
			case TReportEvent.Hit_HouseAtStart:
			case TReportEvent.Hit_SignAtStart:
			case TReportEvent.Hit_HouseAtEnd:
			case TReportEvent.Hit_SignAtEnd:

				// The tooltip names no point; it starts with Enters or Entered, followed by the
				// house ordinal or the sign name.
				if( useAbbr )
					sb.Append($"{transitType}{entersText} ");
				else
					sb.Append($"{transitType}{entersText} ");
				
				switch( dynEvent.dynEventType )
				{
					case TReportEvent.Hit_HouseIngress:
					case TReportEvent.Hit_HouseEgress:
					case TReportEvent.Hit_HouseAtStart:
					case TReportEvent.Hit_HouseAtEnd:

						int housePosI = 0;
						housePosI = (int)dynEvent.houseP[1];
						sb.Append($"{GlyphHelper.OrdinalString(housePosI)} House");
						break;
						
					case TReportEvent.Hit_SignIngress:
					case TReportEvent.Hit_SignEgress:
					case TReportEvent.Hit_SignAtStart:
					case TReportEvent.Hit_SignAtEnd:

						int signID = dynEvent.dynPointID[1];
						if( useAbbr )
							sb.Append($"{PointTables.SignAbbr[signID]}");
						else
							sb.Append($"{PointTables.SignName[signID]}");
						break;
				}
				break;

			case TReportEvent.Hit_StationDirect:

				// Stations read as "Turns Direct" or "Went Direct", followed by the first point's
				// longitude, depending on whether the event is after jdNow.
				sb.Append($"{transitType}{directsTo} Direct {positionText}");
				break;

			case TReportEvent.Hit_StationRetro:

				sb.Append($"{transitType}{directsTo} Retro {positionText}");
				break;

			case TReportEvent.Hit_EclipseSolar:
				sb.Append("Solar Eclipse");
				break;

			case TReportEvent.Hit_EclipseLunar:
				sb.Append("Lunar Eclipse");
				break;

			case TReportEvent.Hit_Peri:

				if( useAbbr )
					sb.Append($"{transitType}at {perigeeText}");
				else
					sb.Append($"{transitType}at {perigeeText}");
				break;

			case TReportEvent.Hit_Apo:

				if( useAbbr )
					sb.Append($"{transitType}at {apogeeText}");
				else
					sb.Append($"{transitType}at {apogeeText}");
				break;
		}

		// Date and time come from the column routine with a scratch definition at location 0, so
		// they match location-0 formatting in the list. colData is reused, and each call
		// overwrites its text.
		TEventListColumnData colData = new TEventListColumnData();
		TEventListColumnDef colDef = new TEventListColumnDef();
		colDef.LocationID = 0;
		
		colDef.columnType = TEventListColumnType.elct_Date;
		getEventListColumnDataForColumnDef(colDef, dynEvent, dynReportRun, colData);
		sb.Append($" {colData.text}");

		colDef.columnType = TEventListColumnType.elct_Time;
		getEventListColumnDataForColumnDef(colDef, dynEvent, dynReportRun, colData);
		sb.Append($" {colData.text}");

		// DurationString reports a single coarser unit than the imminence column; e.g. 2.75 days
		// gives "+2 days".
		sb.Append($" ({DurationString( durationDays )})");

		return sb.ToString();
	}

	// MARK: getCalDateValueForEvent
	public int getCalDateValueForEvent( TDynamicEvent dynEvent )
	{
		// Encodes the event's local calendar date at location 0 as one integer, Y*10000 + M*100 +
		// D; e.g. year 12, month 3, day 5 gives 120305. LocationFor creates location 0 if the list
		// is empty.
		TEventListTimeZone tz1 = TEventListLocation.getLocationTZEntry(LocationFor(0), dynEvent.julDayUT);

		ETDateTime dt = new ETDateTime();
		dt.setFromJD(dynEvent.julDayUT);
		dt.addTimeIntervalStaticTZ(tz1.zoneHrs * 3600.0);
		return dt.Day + dt.Month * 100 + dt.Year * 10000;
	}

	// MARK: getCalDateFromValue
	public void getCalDateFromValue( int value, out int year, out int month, out int day )
	{
		// Splits a Y*10000 + M*100 + D value back into parts. It works on the magnitude and
		// negates only the year; e.g. -120305 gives year -12, month 3, day 5.
		bool negative = false;
		if (value < 0)
		{
			value = -value;
			negative = true;
		}

		day = value % 100;
		month = (value % 10000) / 100;
		year = value / 10000;

		if( negative)
			year = -year;
	}

	// MARK: TEventListColumns LocationFor
	private TEventListLocation LocationFor( int locationID )
	{
		// Guarantees at least one location so index 0 is always valid, then falls back to it for
		// negative or too-large IDs.
		if( eventListLocations.Count <= 0 )				// if there are no locations defined, create
			eventListLocations.Add(new TEventListLocation());

		if( locationID < 0 || locationID >= eventListLocations.Count ) 
			return eventListLocations[0];
		return eventListLocations[locationID];
	}

	private static int getColorFull( TChartPointDefinition? pointDefinition )
	{
		// Point, part and node/apside definitions use the point color table by pointID1, and sign
		// boundaries use the sign color table by the same ID. Any other type, or a null
		// definition, gets the fallback color.
		int standardColor = kColorBlack;
		if( pointDefinition == null)
			return standardColor;

		switch( pointDefinition.pointType )
		{
			case TChartPointType.CP_Point:
			case TChartPointType.CP_Part:
			case TChartPointType.CP_NodeApside:

				standardColor = TColorsGenericSet.LongIntToArgb(AppDefaults.shared.currentPointColors.colorForPoint((ChartPoint)pointDefinition.pointID1));
				break;

			case TChartPointType.CP_SignBoundary:

				standardColor = TColorsGenericSet.LongIntToArgb(AppDefaults.shared.currentSignColors.colorForSign(pointDefinition.pointID1));
				break;

			default:
				break;
		}
		return standardColor;
	}

	private static TChartPointDefinition? PointForEvent( DynMethodSelection? dms, DynReportRun dynReportRun, TDynamicEvent dynEvent, int pointIndex )
	{
		// Resolves one of an event's two points, and a null method selection gives null before
		// anything else, even for eclipses. Index 0 is resolved for aspect, ingress, station and
		// apsis events; eclipses return fixed points without using the lists, and other types give
		// null. Index 1 is resolved only for aspect events. The ID is then range-checked against
		// the matching list.
		if( dms == null)
			return null;

		if( pointIndex == 0 )
		{
			switch (dynEvent.dynEventType)
			{
				case TReportEvent.Hit_ExactAsp:
				case TReportEvent.Hit_EnterAsp:
				case TReportEvent.Hit_LeaveAsp:
				case TReportEvent.Hit_InOrbAtStart:
				case TReportEvent.Hit_InOrbAtEnd:
				case TReportEvent.Hit_HouseIngress:
				case TReportEvent.Hit_SignIngress:
				case TReportEvent.Hit_HouseEgress:
				case TReportEvent.Hit_SignEgress:
				case TReportEvent.Hit_HouseAtStart:
				case TReportEvent.Hit_SignAtStart:
				case TReportEvent.Hit_HouseAtEnd:
				case TReportEvent.Hit_SignAtEnd:
				case TReportEvent.Hit_StationDirect:
				case TReportEvent.Hit_StationRetro:
				case TReportEvent.Hit_Peri:
				case TReportEvent.Hit_Apo:
					break;

				case TReportEvent.Hit_EclipseSolar:
					return TChartPointDefinition.AsPoint(3);

				case TReportEvent.Hit_EclipseLunar:
					return TChartPointDefinition.AsPoint(1);

				default:
					return null;
			}
		}
		else
		{
			switch (dynEvent.dynEventType)
			{
				case TReportEvent.Hit_ExactAsp:
				case TReportEvent.Hit_EnterAsp:
				case TReportEvent.Hit_LeaveAsp:
				case TReportEvent.Hit_InOrbAtStart:
				case TReportEvent.Hit_InOrbAtEnd:
					break;

				default:
					return null;
			}
		}

		int pointDefnID = dynEvent.dynPointID[pointIndex];
		// Any non-zero pointIndex that passes the event check uses the to-list.
		List<TChartPointDefinition> points = (pointIndex == 0) ? dms.pointDefinitionsFrom : dms.pointDefinitionsTo;
		if( pointDefnID >= 0 && pointDefnID < points.Count)
			return points[pointDefnID];
		return null;
	}

	// MARK: String Format Functions

	// MARK: DurationStringPrecise
	private static string DurationStringPrecise( double durationDays )
	{
		// Formats a signed duration in days, with less precision as it grows. Ten days or more
		// shows whole days, 1 to 10 days shows days and hours, and under a day shows hours with
		// two-digit minutes. E.g. 12.4 gives "+12d", 2.75 gives "+2d18h" and -0.0625 gives
		// "-1h30m".
		bool positive = durationDays >= 0;
		durationDays = Math.Abs(durationDays);

		int durationDaysInt = (int)Math.Truncate(durationDays);
		int durationHoursInt = (int)Math.Truncate((durationDays - durationDaysInt) * 24.0);
		// Minutes come from the fractional hours of the total. Adding 1.0 and taking % 1.0 again
		// keeps the fraction in [0, 1) even if the first remainder were negative.
		int durationMinsInt = (int)Math.Truncate( (((durationDays * 24.0 % 1.0) + 1.0 ) % 1.0 ) * 60);
		string durationString;
		if (durationDaysInt >= 10)
			durationString = $"{durationDaysInt}d";
		else if (durationDaysInt >= 1)
			durationString = $"{durationDaysInt}d{durationHoursInt}h";
		else
		{
			if (durationHoursInt >= 1)
				durationString = $"{durationHoursInt}h{durationMinsInt:00}m";
			else
				durationString = $"0h{durationMinsInt:00}m";
		}

		// A duration of zero counts as positive and gets a plus sign.
		if (!positive)
			return "-" + durationString;
		return "+" + durationString;
	}

	// MARK: DurationString internal functions
	private static string DurationString( double durationDays )
	{
		bool positive = durationDays >= 0;
		durationDays = Math.Abs(durationDays);

		int durationDaysInt = (int)Math.Truncate(durationDays);
		// Same split as DurationStringPrecise, but shown in one unit only: whole days if at least
		// one, otherwise whole hours, otherwise whole minutes. E.g. 0.0625 days gives "+1 hrs" and
		// -0.01 days gives "-14 mins".
		int durationHoursInt = (int)Math.Truncate(AngleMath.modulus(durationDays, 1.0) * 24.0);
		int durationMinsInt = (int)Math.Truncate(AngleMath.modulus(durationDays * 24.0, 1.0) * 60.0);
		string durationString;
		if (durationDaysInt >= 1)
		{
			if (durationDaysInt > 1)
				durationString = $"{durationDaysInt} days";
			else
				durationString = $"{durationDaysInt} days";
		}
		else if( durationHoursInt >= 1)
		{
			if (durationHoursInt > 1)
				durationString = $"{durationHoursInt} hrs";
			else
				durationString = $"{durationHoursInt} hrs";
		}
		else
		{
			if (durationMinsInt > 1)
				durationString = $"{durationMinsInt} mins";
			else
				durationString = $"{durationMinsInt} mins";
		}

		if (!positive)
			return "-" + durationString;
		return "+" + durationString;
	}
}
