namespace RalreVia.Common.ChartFiles;

using System;
using System.Collections.Generic;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Common.ChartInterps;

/// <summary>
/// A chart as stored in a Solar Fire chart (.cht) file: the chart record, its chart events, and its comments.
/// </summary>
public class TSF6Chart
{
    public SF5ChartRecord        StoredChart          { get; set; } = new SF5ChartRecord ();  // 292 bytes
    public ETChartEvents         ChartEvents          { get; set; } = new ETChartEvents ();
    public string                Comments             { get; set; } = "";                     // long string
    public TEncoding             commentsEncoding     { get; set; } = TEncoding.TEncoding_Legacy;
    /// <summary>
    /// Stays -1 until fromData sets it to the number of bytes consumed.
    /// </summary>
    public int                   dataLength           { get; set; } = -1;

    /// <summary>
    /// Default chart with default data, should be chart type <see cref="SFChartType.ctNatal"/>.
    /// </summary>
    public TSF6Chart () : base ()
    {
    }

    /// <summary>
    /// This copies the given chart record only - it doesn't pass on the comments or chart events.
    /// </summary>
    public TSF6Chart (SF5ChartRecord chart)
    {
        // Chart events and comments keep their defaults.
        StoredChart = new (chart);
    }

    /// <summary>
    /// Return a natal chart with transits event data for the user's default home place and planet options.
    /// </summary>
    public static TSF6Chart CreateCurrentTransits()
    {
        var transitsEvent = ETEventDetails.CreateTransitsForPlaceWithDefaultTZ(AppDefaults.shared.defPlaceHome);
        var astrologers = new SF5ChartRecord
            {
            ChartType = SFChartType.ctNatal,
            ChartMethod = SFChartMethod.cmNoMethod,
            EventDetails = transitsEvent,
            EventType = SFEventType.EventType_Event,
            HouseSystem = (byte) AppDefaults.shared.defPlanetOptions.HSystem,
            Zodiac = (byte) AppDefaults.shared.defPlanetOptions.Zodiac,
            UserSVP = (float) AppDefaults.shared.defPlanetOptions.UserSVP1900,
            Coords = (byte) AppDefaults.shared.defPlanetOptions.Coords,
            };
        return new (astrologers);
    }

    /// <summary>
    /// Return a copy of this chart instance filled with property fields.
    ///
    /// Bounces through file data...
    /// </summary>
    public TSF6Chart Clone()
    {
        // Cloning runs toData on this instance, which can update its commentsEncoding.
        return fromData(this.toData());
    }

    /// <summary>
    /// Compare two charts items and indicate if they are the same.
    ///
    /// This doesn't compare ChartEvents or Comments.
    /// </summary>
    public bool isEqual(TSF6Chart other)
    {
        if (other == null)
        {
            return false;
        }
        return StoredChart.isEqual(other.StoredChart);
    }

    public override bool Equals(object obj) =>
        obj is TSF6Chart other && isEqual(other);
    /// <summary>
    /// Only StoredChart feeds the hash, matching Equals, which ignores chart events and comments.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(StoredChart);

    /// <summary>
    /// Returns the high-level math type of the stored chart, e.g. so that a view controller can show the
    /// matching controls.
    /// </summary>
    public ChartTypeMethod getChartTypeMethod()
    {
        switch (StoredChart.ChartType)
        {
        case SFChartType.ctNatal:
        case SFChartType.ctLocality:
            // Natal charts named exactly "Transits" or "Clock" are treated as transits
            var chartName = StoredChart.EventDetails.ChartName;
            // Ordinal comparison, so case must match exactly.
            if (string.Equals(chartName, "Transits", StringComparison.Ordinal) || string.Equals(chartName, "Clock", StringComparison.Ordinal))
            {
                return ChartTypeMethod.ChartTypeMethod_Transits;
            }
            return ChartTypeMethod.ChartTypeMethod_Static;
        case SFChartType.ctTransits: return ChartTypeMethod.ChartTypeMethod_Transits;
        case SFChartType.ctSecProg:
        case SFChartType.ctTertProg:
        case SFChartType.ctMinorProg:
        case SFChartType.ctUserProg:
        case SFChartType.ctTrueTertProg: return ChartTypeMethod.ChartTypeMethod_Progressions;
        case SFChartType.ctArcDirected: return ChartTypeMethod.ChartTypeMethod_Directions;
        case SFChartType.ctAnyReturn:
        case SFChartType.ctLunarPhase: return ChartTypeMethod.ChartTypeMethod_ReturnOrIngress;
        case SFChartType.ctCombined: return ChartTypeMethod.ChartTypeMethod_Combined;
        case SFChartType.ctHarmonic:
        case SFChartType.ctAntiscia:
        case SFChartType.ctVedic: return ChartTypeMethod.ChartTypeMethod_Transform;
        // Chart types not listed fall back to static.
        default: return ChartTypeMethod.ChartTypeMethod_Static;
        }
    }

    /// <summary>
    /// Get Solar Fire chart events (.cht) file data from byte array, from a given offset in the file.
    /// </summary>
    /// <returns>Initialized chart item.</returns>
    static public TSF6Chart fromData(byte[] data, int offset = 0)
    {
        TSF6Chart c = new ();
        c.dataLength = 0;
        c.StoredChart = SF5ChartRecord.fromData(data, offset);
        int p = offset + SF5ChartRecord.dataLength;
        c.dataLength = SF5ChartRecord.dataLength;
        c.ChartEvents = ETChartEvents.fromData(data, p);
        p += c.ChartEvents.dataLength;
        c.dataLength += c.ChartEvents.dataLength;
        // Comments are stored as a 4-byte length followed by the text data
        int length = 0;
        // With fewer than 4 bytes left, the comment length stays 0 and comments read as empty.
        if (data.Length - p >= 4)
        {
            length = BinaryIO.ReadInt32(data, p);
            p += 4;
        }
        // The 4-byte length field is always counted, even when it was not present, so callers
        // stepping by dataLength move past where it belongs.
        c.dataLength += 4;
        // A zero or negative length gives empty comments.
        if (length > 0)
        {
            // A length larger than the remaining bytes throws rather than copying past the end of
            // the buffer.
            if (length > data.Length - p)
            {
                throw new ArgumentException("Comment length exceeds the available chart data.", nameof(data));
            }
            byte[] chartComments = new byte[length];
            Array.Copy(data, p, chartComments, 0, length);
            // The detected encoding is kept so toData writes the comments back the same way.
            c.Comments = AGTextEncoding.textFromData(chartComments, out var encoding, false);
            c.commentsEncoding = encoding;
            c.dataLength += length;
        }
        else
        {
            c.Comments = "";
        }
        return c;
    }

    /// <summary>
    /// Return Solar Fire chart (.cht) file data for chart information and event details.
    /// </summary>
    public byte[] toData()
    {
        List<byte> bytes = new ();
        bytes.AddRange(StoredChart.toData());
        bytes.AddRange(ChartEvents.toData());
        // Output mirrors fromData: chart record, chart events, Int32 comment byte count, then the
        // comment bytes.
        byte[] commentData = AGTextEncoding.dataFromText(Comments, commentsEncoding, out var savedEncoding);
        // The encoding actually used may differ from the one requested; storing it keeps later
        // saves consistent with this one.
        commentsEncoding = savedEncoding;
        BinaryIO.WriteInt32(bytes, commentData.Length);
        // Empty comments write only the zero length field.
        if (commentData.Length > 0)
        {
            bytes.AddRange(commentData);
        }
        return bytes.ToArray();
    }
}
