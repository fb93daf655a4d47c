/*
 * Reads and writes a fixed 292-byte Solar Fire chart record and derives classifications and
 * caption text from its fields. fromData decodes each field at a fixed offset, and toData writes
 * the same fields back in the same order, so the two must change together. toSolarWriterData first
 * passes the record through the copy constructor, which clamps enum and byte fields into ranges
 * and zeroes MemoPointer, then re-encodes six text fields as CP1252. Both fromData and the copy
 * constructor end with fixSFReturnCharts, which turns a return chart that has no base chart name
 * into a natal chart. The classification helpers feed baseIsNatal, which chooses whether
 * BaseDetails or EventDetails holds the natal data; the age, first name and caption members all
 * read from that choice.
 */
using System;
using System.Collections.Generic;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Common.ChartFiles
{
    /// <summary>
    /// The chart record stored in a Solar Fire chart (.cht) file, before any variable-length comments.
    /// </summary>
    /// <value>
    /// <para>Currently holds 292 bytes of data.</para>
    /// </value>
    public class SF5ChartRecord
    {
        /// <summary> Number of bytes used to encode a Solar Fire v6 chart record structure, not including variable-length comments. </summary>
        public const int             dataLength = 292;

        #region Property Data

        public SFChartType           ChartType            { get; set; } = SFChartType.ctNatal;
        public SFChartMethod         ChartMethod          { get; set; } = SFChartMethod.cmNoMethod;
        public ETEventDetails        EventDetails         { get; set; } = new ETEventDetails();
        public SFEventType           EventType            { get; set; } = SFEventType.EventType_Event;
        public string                Rating               { get; set; } = "";
        public string                SourceComment        { get; set; } = ""; // 2 + 30 = 32
        public byte                  AccuracyFlag         { get; set; }
        /// <summary>
        /// Index into PointTables.HouseSystemName when captions are built; the copy constructor
        /// clamps it to 1..30.
        /// </summary>
        public byte                  HouseSystem          { get; set; } = 5;
        /// <summary>
        /// Held as one less than the byte stored in the file. A value of 0 counts as tropical in
        /// canAllowZodiacChangeTo, and 0 or 8 selects the tropical year in ageYearsAtEvent.
        /// </summary>
        public byte                  Zodiac               { get; set; }
        public float                 UserSVP              { get; set; }
        /// <summary>
        /// A value of 1 adds no coordinate suffix to name captions; any other value appends
        /// PointTables.ChartCoordsAbbr[Coords].
        /// </summary>
        public byte                  Coords               { get; set; } = 1;
        /// <summary>
        /// Read from the file as is, but the copy constructor sets it to 0, so records produced by
        /// toSolarWriterData always carry 0 here.
        /// </summary>
        public int                   MemoPointer          { get; set; }
        public ETEventDetails        BaseDetails          { get; set; } = new ETEventDetails();
        /// <summary>
        /// Stored in the file as a 16-bit value. Any nonzero value reads as true, and true is
        /// written back as -1.
        /// </summary>
        public bool                  IsRelocated          { get; set; }
        public byte                  ProgDayTyp           { get; set; }
        /// <summary>
        /// Used as an index into PointTables.NoThePointName for "other return" titles. Reading
        /// chartTypeTitle caps this field and RetOrArcPlanet2 at 50 and writes the capped value
        /// back.
        /// </summary>
        public byte                  RetOrArcPlanet1      { get; set; }
        public byte                  RetOrArcPlanet2      { get; set; }
        /// <summary>
        /// Bit 1 backs isConverse and bit 2 backs isPrecessed; the other bits are passed through
        /// unchanged.
        /// </summary>
        public byte                  ChartFlags           { get; set; }
        public byte                  RetHarmOrCycle       { get; set; }
        /// <summary>
        /// For harmonic charts, chartTypeTitle prints this as the harmonic value in G6 format.
        /// </summary>
        public double                MultiPurpose         { get; set; }

        #endregion
        #region Inits

        /// <summary>
        /// Default initialization.
        /// </summary>
        public SF5ChartRecord()
            : base()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public SF5ChartRecord(SF5ChartRecord chart)
        {
            // Values are clamped into range rather than rejected. For example, a ChartType of 0
            // becomes 1, a HouseSystem of 40 becomes 30, and a Zodiac that wrapped to 255 becomes
            // 9. RetOrArcPlanet1/2, ChartFlags, RetHarmOrCycle and MultiPurpose are copied without
            // limits.
            ChartType = (SFChartType) Math.Clamp((int) chart.ChartType, 1, 17);
            ChartMethod = (SFChartMethod) Math.Clamp((int) chart.ChartMethod, 1, 85);
            // Each copy gets its own fresh ETEventDetails filled through setFromEvent, instead of
            // holding the source's instance.
            EventDetails = new ();
            EventDetails.setFromEvent(chart.EventDetails);
            EventType = (SFEventType) Math.Clamp((int) chart.EventType, 0, 4);
            Rating = chart.Rating;
            SourceComment = chart.SourceComment;
            AccuracyFlag = chart.AccuracyFlag;
            HouseSystem = (byte) Math.Clamp((int) chart.HouseSystem, 1, 30);
            Zodiac = (byte) Math.Clamp((int) chart.Zodiac, 0, 9);
            UserSVP = chart.UserSVP;
            Coords = (byte) Math.Clamp((int) chart.Coords, 1, 2);
            // MemoPointer is not carried over from the source; the copy always starts with 0.
            MemoPointer = 0;
            BaseDetails = new ();
            BaseDetails.setFromEvent(chart.BaseDetails);
            IsRelocated = chart.IsRelocated;
            ProgDayTyp = (byte) Math.Clamp((int) chart.ProgDayTyp, 0, 4);
            RetOrArcPlanet1 = chart.RetOrArcPlanet1;
            RetOrArcPlanet2 = chart.RetOrArcPlanet2;
            ChartFlags = chart.ChartFlags;
            RetHarmOrCycle = chart.RetHarmOrCycle;
            MultiPurpose = chart.MultiPurpose;
            // This runs after every field is set, because it reads chartTypeTitle, which depends
            // on ChartType, ChartMethod, EventType and the planet fields.
            fixSFReturnCharts();
        }

        /// <summary>
        /// Provide a value for each property stored within this structure.
        /// </summary>
        public static SF5ChartRecord fromData(byte[] data, int offset = 0)
        {
            // Fields are read from offset to offset+291. EventDetails takes the 115 bytes at
            // 2..116 and BaseDetails the 115 bytes at 162..276. Zodiac is stored one higher than
            // it is held, so a file byte of 1 gives Zodiac 0, and a file byte of 0 wraps to 255
            // when the arithmetic is unchecked.
            SF5ChartRecord chart = new ()
                {
                ChartType       = (SFChartType) (BinaryIO.ReadByte(data, offset + 0)),
                ChartMethod     = (SFChartMethod) (BinaryIO.ReadByte(data, offset + 1)),
                EventDetails    = ETEventDetails.fromData(data, offset + 2),
                EventType       = (SFEventType) (BinaryIO.ReadByte(data, offset + 117)),
                Rating          = BinaryIO.ReadAsciiPadded(data, offset + 118, 2),
                SourceComment   = BinaryIO.ReadAsciiPadded(data, offset + 120, 30),
                AccuracyFlag    = BinaryIO.ReadByte(data, offset + 150),
                HouseSystem     = BinaryIO.ReadByte(data, offset + 151),
                Zodiac          = (byte) (BinaryIO.ReadByte(data, offset + 152) - 1),
                UserSVP         = BinaryIO.ReadSingle(data, offset + 153),
                Coords          = BinaryIO.ReadByte(data, offset + 157),
                MemoPointer     = BinaryIO.ReadInt32(data, offset + 158),
                BaseDetails     = ETEventDetails.fromData(data, offset + 162),
                IsRelocated     = BinaryIO.ReadInt16(data, offset + 277) != 0,
                ProgDayTyp      = BinaryIO.ReadByte(data, offset + 279),
                RetOrArcPlanet1 = BinaryIO.ReadByte(data, offset + 280),
                RetOrArcPlanet2 = BinaryIO.ReadByte(data, offset + 281),
                ChartFlags      = BinaryIO.ReadByte(data, offset + 282),
                RetHarmOrCycle  = BinaryIO.ReadByte(data, offset + 283),
                MultiPurpose    = BinaryIO.ReadDouble(data, offset + 284)
                };
            // Return charts whose base name is empty are rewritten as natal charts before the
            // caller sees them.
            chart.fixSFReturnCharts();
            return chart;
        }

        /// <summary>
        /// Return a byte array to represent property values, to be written to a Solar Fire chart (.cht) file.
        /// </summary>
        public byte[] toData()
        {
            // The capacity is only a starting size. The array's final length is the sum of every
            // write below, which comes to 292 when each nested toData produces the 115 bytes that
            // fromData expects.
            List<byte> bytes = new (dataLength);
            BinaryIO.WriteByte(bytes, (byte) ChartType);
            BinaryIO.WriteByte(bytes, (byte) ChartMethod);
            // The write order must mirror the offsets in fromData. Inserting or reordering a write
            // here shifts every later field when the file is read back.
            bytes.AddRange(EventDetails.toData());
            BinaryIO.WriteByte(bytes, (byte) EventType);
            BinaryIO.WriteAsciiPadded(bytes, Rating, 2);
            BinaryIO.WriteAsciiPadded(bytes, SourceComment, 30);
            BinaryIO.WriteByte(bytes, AccuracyFlag);
            BinaryIO.WriteByte(bytes, HouseSystem);
            // Adds back the 1 that fromData subtracts, so Zodiac 0 is stored as byte 1.
            BinaryIO.WriteByte(bytes, (byte) (Zodiac + 1));
            BinaryIO.WriteSingle(bytes, UserSVP);
            BinaryIO.WriteByte(bytes, Coords);
            BinaryIO.WriteInt32(bytes, MemoPointer);
            bytes.AddRange(BaseDetails.toData());
            // True is written as -1 (all bits set) and false as 0; fromData accepts any nonzero
            // value as true.
            BinaryIO.WriteInt16(bytes, (short) (IsRelocated ? -1 : 0));
            BinaryIO.WriteByte(bytes, ProgDayTyp);
            BinaryIO.WriteByte(bytes, RetOrArcPlanet1);
            BinaryIO.WriteByte(bytes, RetOrArcPlanet2);
            BinaryIO.WriteByte(bytes, ChartFlags);
            BinaryIO.WriteByte(bytes, RetHarmOrCycle);
            BinaryIO.WriteDouble(bytes, MultiPurpose);
            return bytes.ToArray();
        }

        /// <summary>
        /// Current data representation in a byte array, compatible with Solar Writer reading of chart files.
        /// </summary>
        public byte[] toSolarWriterData()
        {
            // Chart files may store strings in UTF-8 encoding, but Solar Writer is only
            // compatible with the CP1252 encoding; this function converts for compatibility.

            // Generate a byte array in the standard pattern
            SF5ChartRecord chart = new SF5ChartRecord(this);
            // The copy's toData gives the bytes to patch, so the clamped values, and not this
            // record's own, are what reach the output.
            byte[] chartData = chart.toData();

            // Overwrite the UTF-8 encoded text with the Cp1252 encoding
            ConvertUTF8FieldToCP1252(chartData, 2, 50, chart.EventDetails.ChartName);
            // The offsets are record positions. Event fields begin at 2 (name 2..51, place 52..71,
            // country 72..91), and the base fields at 162, 212 and 232 lie at the same places
            // shifted by 160.
            ConvertUTF8FieldToCP1252(chartData, 52, 20, chart.EventDetails.Place.Placename);
            ConvertUTF8FieldToCP1252(chartData, 72, 20, chart.EventDetails.Place.Country);
            ConvertUTF8FieldToCP1252(chartData, 162, 50, chart.BaseDetails.ChartName);
            ConvertUTF8FieldToCP1252(chartData, 212, 20, chart.BaseDetails.Place.Placename);
            ConvertUTF8FieldToCP1252(chartData, 232, 20, chart.BaseDetails.Place.Country);
            return chartData;
        }
        /// <summary>
        /// Rewrites one fixed-width text field in place. The field is blanked to spaces and filled
        /// with the text's CP1252 bytes, with characters that cannot be encoded left out.
        /// </summary>
        static private void ConvertUTF8FieldToCP1252(byte[] chartData, int offset, int length, string text)
        {
            // Only fields whose first byte is 1 are rewritten; any other field stays exactly as
            // toData produced it.
            if (chartData[offset] != 1)
            {
                return;
            }
            // Null text is handled as empty, which leaves the whole field as spaces, including the
            // byte that was 1.
            byte[] bytes = Cp1252.GetTrimmedBytesOmittingUnencodable(text ?? "");
            Array.Fill<byte>(chartData, (byte) ' ', offset, length);
            // Bytes past the field width are dropped. For example, 60 encoded bytes in a 50-byte
            // name field keep only the first 50, and 12 bytes leave 38 trailing spaces.
            Array.Copy(bytes, 0, chartData, offset, Math.Min(bytes.Length, length));
        }

        /// <summary>
        /// Perform manipulations on the structure fields.
        /// </summary>
        public void fixSFReturnCharts()
        {
            // Only "any return" charts are touched; every other chart type passes through
            // unchanged.
            if (ChartType == SFChartType.ctAnyReturn)
            {
                // The title is captured before ChartType changes, because after the reset
                // chartTypeTitle would describe a natal chart. Any "Return" in the title is
                // shortened to "Ret".
                string srt = chartTypeTitle.Replace("Return","Ret");
                string ecn = EventDetails.ChartName;
                // With no base chart name, the return has nothing to refer back to. The record
                // becomes a plain natal chart, and its name records the former type, e.g. "X"
                // becomes "X - <title>".
                if (BaseDetails.ChartName.Length == 0)
                {
                    ChartType = SFChartType.ctNatal;
                    ChartMethod = SFChartMethod.cmNoMethod;
                    EventDetails.ChartName = ecn + " - " + srt;
                }
            }
        }

        #endregion
        #region Helper Flags

        /// <summary>
        /// Flag setter for whether ODCS chart is precessed.
        /// </summary>
        public bool isPrecessed
        {
            // Tests bit value 2 of ChartFlags.
            get => (ChartFlags & 2) == 2;
            // Only bit 2 changes. For example, ChartFlags 3 set to false gives 3 & ~2 = 1, and 1
            // set to true gives 3.
            set => ChartFlags = (byte) (value ? ChartFlags | 2 : ChartFlags & ~2);
        }

        /// <summary>
        /// Flag setter for whether ODCS chart is converse.
        /// </summary>
        public bool isConverse
        {
            // Tests bit value 1 of ChartFlags.
            get => (ChartFlags & 1) == 1;
            // Only bit 1 changes. For example, ChartFlags 2 set to true gives 3, and 3 set to
            // false gives 2.
            set => ChartFlags = (byte) (value ? ChartFlags | 1 : ChartFlags & ~1);
        }

        /// <summary>
        /// Returns true if the ChartType property works with natal or natal-type charts.
        /// </summary>
        public bool isNatalType()
        {
            switch (ChartType)
            {
            case SFChartType.ctNatal:
            case SFChartType.ctPreNatal: return true;
            // Returns count as natal-type unless they are profected or directed returns.
            case SFChartType.ctAnyReturn: return ChartMethod != SFChartMethod.cmProfectedReturn && ChartMethod != SFChartMethod.cmDirectedReturn;
            // Among combined charts, only Davison counts as natal-type.
            case SFChartType.ctCombined: return ChartMethod == SFChartMethod.cmDavison;
            // Vedic charts count only when no method is set.
            case SFChartType.ctVedic: return ChartMethod == SFChartMethod.cmNoMethod;
            default: return false;
            }
        }

        /// <summary>
        /// Are the transits stored in this chart as its actual natal data? This is true for a natal chart
        /// whose name contains "transit" or is exactly "Clock".
        /// </summary>
        public bool isTransitsType()
        {
            // Only natal-type charts can be transit holders; all other types return false straight
            // away.
            if (ChartType != SFChartType.ctNatal)
            {
                return false;
            }
            // The name comes from NatalDetails, so baseIsNatal decides which name is checked. A
            // natal chart with no method checks EventDetails, while one with a method other than
            // relocation checks BaseDetails.
            string chartName = NatalDetails.ChartName;
            // The match is a substring match that ignores case, so "My Transits" and "TRANSIT"
            // both match.
            if (chartName.IndexOf("transit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            // "Clock" must match exactly, including case; "clock" or "Clock 2" return false here.
            if (string.Equals(chartName, "Clock", StringComparison.Ordinal))
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Returns true if the ChartType property works with dynamic charts (transformations)
        /// that use an editable subsidiary natal, such as progressions, directions and transits.
        /// </summary>
        public bool isDynamicType()
        {
            switch (ChartType)
            {
            // A natal chart counts as dynamic only when isTransitsType treats it as a transit
            // holder.
            case SFChartType.ctNatal: return isTransitsType();
            case SFChartType.ctSecProg:
            case SFChartType.ctTertProg:
            case SFChartType.ctMinorProg:
            case SFChartType.ctUserProg:
            case SFChartType.ctTrueTertProg:
            case SFChartType.ctTransits: return true;
            // Directed charts are dynamic unless they use a user arc.
            case SFChartType.ctArcDirected: return ChartMethod != SFChartMethod.cmUserArc;
            // Harmonic charts are dynamic only for the age-based methods.
            case SFChartType.ctHarmonic: return ChartMethod == SFChartMethod.cmAge || ChartMethod == SFChartMethod.cmAgePlus1; // prog-like
            default: return false;
            }
        }

        /// <summary>
        /// Returns true if the ChartType property works with progressions.
        /// </summary>
        public bool isProgressedType()
        {
            // The middle test depends on the declared order of SFChartType. Every value between
            // ctTertProg and ctUserProg counts as progressed, so inserting a new member between
            // them changes this result.
            return ChartType == SFChartType.ctSecProg
                || ChartType >= SFChartType.ctTertProg && ChartType <= SFChartType.ctUserProg
                || ChartType == SFChartType.ctTrueTertProg;
        }

        /// <summary>
        /// Returns true if the ChartType property works with directions.
        /// </summary>
        public bool isDirectedType()
        {
            return ChartType == SFChartType.ctArcDirected;
        }
        
        /// <summary>
        /// Returns true if the ChartType property works with dynamic charts with an
        /// editable subsidiary natal (e.g., as from the Chart menu or keyboard arrows).
        /// </summary>
        public bool isDynamicSubsidType()
        {
            // Dynamic charts qualify only when a base chart name exists. An empty BaseDetails name
            // means there is no subsidiary natal to edit.
            return isDynamicType() && BaseDetails.ChartName.Length > 0;
        }

        /// <summary>
        /// Returns true if this chart works with an editable natal (e.g., as from the Chart menu).
        /// </summary>
        public bool isEditableSubsidType()
        {
            // This list is not the same as isDynamicType. Harmonic, antiscia and directed charts
            // qualify whatever their method, and natal transit holders do not.
            switch (ChartType)
            {
            case SFChartType.ctSecProg:
            case SFChartType.ctArcDirected:
            case SFChartType.ctHarmonic:
            case SFChartType.ctAntiscia:
            case SFChartType.ctTertProg:
            case SFChartType.ctMinorProg:
            case SFChartType.ctUserProg:
            case SFChartType.ctTrueTertProg:
            case SFChartType.ctTransits:
                return true;
            default:
                return false;
            }
        }

        /// <summary>
        /// Returns true if zodiac changes are supported.
        /// </summary>
        public bool canAllowZodiacChangeTo(byte zodiacType)
        {
            // Only the tropical/non-tropical split matters here, with 0 meaning tropical. A move
            // between two non-zero zodiacs, or from 0 to 0, is always allowed.
            var tropFull = zodiacType == 0;
            var tropBase = Zodiac == 0;
            if (tropFull == tropBase)
            {
                return true;
            }
            // A move across the split is refused only for returns. For example, a return with
            // Zodiac 0 asked to move to 3 gives false, and a secondary progression gives true.
            return ChartType != SFChartType.ctAnyReturn;
        }

        /// <summary>
        /// The "natal age" of the chart this represents, as a floating-point number with the units of years.
        /// </summary>
        public double ageYearsAtEvent
        {
            get
            {
                // Charts that are not dynamic report an age of 0.
                if (!isDynamicType())
                {
                    return 0;
                }
                // Zodiac 0 or 8 divides by the tropical year length; every other zodiac divides by
                // the sidereal one.
                var lengthOfYear = Zodiac == 0 || Zodiac == 8 ? PlanetConstants.YearTropical : PlanetConstants.YearSidereal;
                // The Julian-day difference is divided by the year length. About 3652.4 days
                // between the natal and event JDUT gives roughly 10 years, and an event before the
                // natal gives a negative age. A natal transit holder with no method uses
                // EventDetails on both sides, so its age is 0.
                return (EventDetails.JDUT - NatalDetails.JDUT) / lengthOfYear;
            }
        }

        /// <summary>
        /// Returns true if the base chart is the actual natal chart, and false if the event details are the ones that describe
        /// the natal chart.
        /// </summary>
        public bool baseIsNatal
        {
            get
            {
                // Natal-type charts are sorted first; the switch below handles only the types that
                // isNatalType rejected.
                if (isNatalType())
                {
                    // Special usage: relocated charts
                    if (ChartType == SFChartType.ctNatal && ChartMethod == SFChartMethod.cmRelocatedChart)
                    {
                        // A relocated natal chart keeps its natal data in EventDetails.
                        return false;
                    }
                    // Any return that reaches this branch has already passed isNatalType, so its
                    // method is neither profected nor directed and this returns false.
                    if (ChartType == SFChartType.ctAnyReturn)
                    {
                        return ChartMethod == SFChartMethod.cmProfectedReturn || ChartMethod == SFChartMethod.cmDirectedReturn;
                    }
                    // A plain natal chart with no method returns false, while natal charts with a
                    // method, pre-natal charts and Vedic charts with no method return true.
                    // Davison combined charts return false.
                    return (ChartType != SFChartType.ctNatal || ChartMethod != SFChartMethod.cmNoMethod)
                        && ChartType != SFChartType.ctCombined; // Combined is ambiguous
                }
                // These types failed isNatalType. Progressions, directions, transits, harmonics
                // and antiscia keep the natal in BaseDetails.
                switch (ChartType)
                {
                case SFChartType.ctSecProg:
                case SFChartType.ctArcDirected:
                case SFChartType.ctTertProg:
                case SFChartType.ctMinorProg:
                case SFChartType.ctUserProg:
                case SFChartType.ctTrueTertProg:
                case SFChartType.ctTransits:
                    return true;
                case SFChartType.ctAnyReturn:
                    // Reached only for profected or directed returns, because isNatalType accepts
                    // all other returns, so this returns true.
                    return ChartMethod == SFChartMethod.cmProfectedReturn || ChartMethod == SFChartMethod.cmDirectedReturn;
                case SFChartType.ctCombined:
                    // Davison charts were handled in the natal-type branch, so of the combined
                    // methods that reach here, only Coalescent returns true.
                    return ChartMethod == SFChartMethod.cmDavison || ChartMethod == SFChartMethod.cmCoalescent; 
                case SFChartType.ctHarmonic:
                    return true;
                case SFChartType.ctAntiscia:
                    return true;
                default:
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the event describing the natal chart, regardless of whether the base chart is the actual natal chart.
        /// </summary>
        public ETEventDetails NatalDetails => baseIsNatal ? BaseDetails : EventDetails;

        /// <summary>
        /// Returns only the first name of the chart ("natal") stored in this structure.
        /// </summary>
        public string firstName
        {
            get
            {
                // The name comes from NatalDetails, so baseIsNatal decides which chart's name is
                // split.
                string s = NatalDetails.ChartName;
                // Names with no space are returned whole, even if they contain a comma; for
                // example, "A,B" stays "A,B".
                if (s.IndexOf(' ') >= 0)
                {
                    // The name is split at both commas and spaces and the first piece is kept, so
                    // "Alpha, Beta" gives "Alpha". A name that starts with a space gives an empty
                    // string.
                    s = s.Split(new char [] { ',', ' ' })[0];
                }
                return s;
            }
        }

        /// <summary>
        /// Just returns the gender stored within the chart, either "male" or "female".
        /// </summary>
        public SFEventType chartGender => (EventType == SFEventType.EventType_Female) ? SFEventType.EventType_Female : SFEventType.EventType_Male;

        /// <summary>
        /// A friendly but brief descriptor of the chart type.
        /// </summary>
        public string chartTypeAbbr
        {
            get
            {
                var chartTypeIdx = ChartType;
                var chartMethodIdx = ChartMethod;
                
                // Out-of-range values are replaced with the unknown members before the PointTables
                // lookups, so the arrays are never indexed with a value outside 1..17 or 1..85.
                if ((int) chartTypeIdx < 1 || (int) chartTypeIdx > 17)
                {
                    chartTypeIdx = SFChartType.ctUnknown;
                }
                if ((int) chartMethodIdx < 1 || (int) chartMethodIdx > 85)
                {
                    chartMethodIdx = SFChartMethod.cmUnknown;
                }

                // Type plus method
                var chartTypeStr = PointTables.ChartTypeName[(int) chartTypeIdx];

                switch (chartTypeIdx)
                {
                case SFChartType.ctSecProg:
                case SFChartType.ctTertProg:
                case SFChartType.ctMinorProg:
                case SFChartType.ctUserProg:
                case SFChartType.ctTrueTertProg:
                    return "Progressed";
                case SFChartType.ctArcDirected:
                    // The profected check includes the annual method and every method declared
                    // from cmProfectedMonthly to cmProfectedMonthlyWholeSign. It depends on enum
                    // order; all other directed methods give "Directed".
                    return chartMethodIdx == SFChartMethod.cmProfectedAnnual || (chartMethodIdx >= SFChartMethod.cmProfectedMonthly  && chartMethodIdx <= SFChartMethod.cmProfectedMonthlyWholeSign)
                        ? "Profected" : "Directed";
                case SFChartType.ctCombined:
                    switch (chartMethodIdx)
                    {
                    case SFChartMethod.cmDavison: return "Davison";
                    case SFChartMethod.cmCoalescent: return "Coalescent";
                    default: return "Composite";
                    }
                case SFChartType.ctHarmonic:
                    return "Harmonic";
                case SFChartType.ctAntiscia:
                    return "Antiscia";
                default:
                    // Any type not listed above returns the plain table name for its type.
                    return chartTypeStr;
                }
            }
        }

        /// <summary>
        /// A descriptor of the chart type and method.
        /// </summary>
        public string chartTypeTitle
        {
            get
            {
                var chartTypeIdx = ChartType;
                var chartMethodIdx = ChartMethod;
                
                // The same range guard as chartTypeAbbr keeps the ChartTypeName and
                // ChartMethodName lookups in bounds.
                if ((int) chartTypeIdx < 1 || (int) chartTypeIdx > 17)
                {
                    chartTypeIdx = SFChartType.ctUnknown;
                }
                if ((int) chartMethodIdx < 1 || (int) chartMethodIdx > 85)
                {
                    chartMethodIdx = SFChartMethod.cmUnknown;
                }

                // Type plus method
                var chartTypeStr = PointTables.ChartTypeName[(int) chartTypeIdx];
                var chartMethodStr = PointTables.ChartMethodName[(int) chartMethodIdx];
                // "Type Method" is the fallback title, and it is kept for any type the switch does
                // not handle, such as Vedic or pre-natal.
                var chartTitle = chartTypeStr + " " + chartMethodStr;

                switch (chartTypeIdx)
                {
                case SFChartType.ctNatal:
                    // Natal charts with a method keep the fallback title unless the method is one
                    // of the three clock-style methods, which read "<type> from <method>".
                    if (chartMethodIdx != SFChartMethod.cmNoMethod)
                    {
                        if (chartMethodIdx == SFChartMethod.cmWindowsClock || chartMethodIdx == SFChartMethod.cmWorldClock || chartMethodIdx == SFChartMethod.cmJayneUranus)
                        {
                            chartTitle = chartTypeStr + " from " + chartMethodStr;
                        }
                    }
                    else
                    {
                        // Natal charts with no method get "Natal" for plain events, and otherwise
                        // the EventTypeName entry for their EventType.
                        if (EventType == SFEventType.EventType_Event)
                        {
                            chartTitle = "Natal";
                        }
                        else
                        {
                            chartTitle = PointTables.EventTypeName[(int) EventType];
                        }
                    }
                    break;
                case SFChartType.ctSecProg:
                    chartTitle = chartTypeStr;
                    // A ProgDayTyp of 1 adds " Q1"; no other value adds anything.
                    if (ProgDayTyp == 1)
                    {
                        chartTitle += " Q1";
                    }
                    break;
                case SFChartType.ctTertProg:
                case SFChartType.ctMinorProg:
                case SFChartType.ctUserProg:
                case SFChartType.ctTrueTertProg:
                    chartTitle = chartTypeStr;
                    break;
                case SFChartType.ctArcDirected:
                    // Calls chartTypeAbbr so that the title starts with "Profected" or "Directed".
                    chartTitle = chartTypeAbbr + " " + chartMethodStr;
                    if (ProgDayTyp == 1)
                    {
                        chartTitle += " Q1";
                    }
                    break;
                case SFChartType.ctAnyReturn:
                    // Returns other than cmOtherRet put the method first, as "<method> <type>".
                    if (chartMethodIdx != SFChartMethod.cmOtherRet)
                    {
                        chartTitle = chartMethodStr + " " + chartTypeStr;
                    }
                    else
                    {
                        if (RetOrArcPlanet1 > 0)
                        {
                            // The value is capped at 50 to stay within NoThePointName. Because a
                            // getter does this, reading the title can change RetOrArcPlanet1 and
                            // RetOrArcPlanet2.
                            RetOrArcPlanet1 = (byte) Math.Min((int) RetOrArcPlanet1, 50);
                            if (RetOrArcPlanet2 == 0)
                            {
                                chartTitle = PointTables.NoThePointName[RetOrArcPlanet1] + " " + chartTypeStr;
                            }
                            else
                            {
                                RetOrArcPlanet2 = (byte) Math.Min((int) RetOrArcPlanet2, 50);
                                // The pair 1 and 3 has its own fixed "Lunar Phase" wording; other
                                // pairs are built from both point names.
                                if (RetOrArcPlanet1 == 1 && RetOrArcPlanet2 == 3)
                                {
                                    chartTitle = "Lunar Phase " + chartTypeStr;
                                }
                                else
                                {
                                    chartTitle = $"{PointTables.NoThePointName[RetOrArcPlanet1]}/{PointTables.NoThePointName[RetOrArcPlanet2]} Phase {chartTypeStr}";   
                                }
                            }
                        }
                        else
                        {
                            // A planet value of 0 gives the generic "Point" title, whatever
                            // RetOrArcPlanet2 holds.
                            chartTitle = "Point " + chartTypeStr;
                        }
                    }
                    break;
                case SFChartType.ctHarmonic:
                    // MultiPurpose is used to store the harmonic value
                    switch (chartMethodIdx)
                    {
                    // G6 prints at most six significant digits, so a MultiPurpose of 2.5 gives
                    // "HrmAge 2.5" and 1.23456789 gives "HrmAge 1.23457".
                    case SFChartMethod.cmAge: chartTitle = $"HrmAge {MultiPurpose:G6}"; break;
                    case SFChartMethod.cmAgePlus1: chartTitle = $"HrmAge+1 {MultiPurpose:G6}"; break;
                    case SFChartMethod.cmDuads: chartTitle = "Duads (Portman)"; break;
                    default: chartTitle = $"Harmonic {MultiPurpose:G6}"; break;
                    }
                    break;
                case SFChartType.ctAntiscia:
                    switch (chartMethodIdx)
                    {
                    case SFChartMethod.cmAntCap: chartTitle = "Antiscia"; break;
                    case SFChartMethod.cmAntAri: chartTitle = "ContraAntiscia"; break;
                    default: chartTitle = "Reflection"; break;
                    }
                    break;
                case SFChartType.ctCombined:
                    switch (chartMethodIdx)
                    {
                    case SFChartMethod.cmDavison: chartTitle = "Relationship " + chartMethodStr; break;
                    case SFChartMethod.cmCoalescent: chartTitle = "Coalescent " + chartMethodStr; break;
                    default: chartTitle = "Composite " + chartMethodStr; break;
                    }
                    break;
                }

                // Every path ends here, and only the cases above replace the fallback title.
                return chartTitle;
            }
        }

        /// <summary>
        /// Return a chart caption string for an option from the enum.
        /// </summary>
        public string captionStringForItem(ChartCaptionItemType itemType)
        {
            switch (itemType)
            {
            case ChartCaptionItemType.ccName:
                // Uses the same base-or-event choice as NatalDetails, so the caption names the
                // natal chart.
                return baseIsNatal ? BaseDetails.ChartName : EventDetails.ChartName;
            case ChartCaptionItemType.ccNameReversed:
                return baseIsNatal ? BaseDetails.ChartNameReversed : EventDetails.ChartNameReversed;
            case ChartCaptionItemType.ccNameAndOptionalType:
                string n = baseIsNatal ? BaseDetails.ChartName : EventDetails.ChartName;
                // Only non-natal charts get the bracketed type title.
                if (ChartType != SFChartType.ctNatal)
                {
                    n += " [" + chartTypeTitle + "]";
                }
                // A Coords of 1 adds nothing; any other value adds its abbreviation, e.g. "
                // [<abbr>]".
                if (Coords != 1)
                {
                    n += " [" + PointTables.ChartCoordsAbbr[Coords] + "]";
                }
                return n;
            case ChartCaptionItemType.ccNameAndOptionalType_ExtendedForTransits:
                string e = baseIsNatal ? BaseDetails.ChartName : EventDetails.ChartName;
                if (ChartType != SFChartType.ctNatal)
                {
                    e += " [" + chartTypeTitle + "]";
                }
                // isTransitsType is true only for natal charts, so no type bracket was added
                // above. For a transit holder that has a base name, the whole string becomes the
                // base name plus " [Transits]" before any coordinate suffix is added.
                if (isDynamicSubsidType() && isTransitsType())
                {
                    e = BaseDetails.ChartName + " [Transits]";
                }
                if (Coords != 1)
                {
                    e += " [" + PointTables.ChartCoordsAbbr[Coords] + "]";
                }
                return e;
            case ChartCaptionItemType.ccFirstNameAndOptionalType:
                // Uses the FirstName of the chosen details, not this class's firstName property,
                // which splits the name on its own.
                string f = baseIsNatal ? BaseDetails.FirstName : EventDetails.FirstName;
                if (ChartType != SFChartType.ctNatal)
                {
                    f += " [" + chartTypeTitle + "]";
                }
                if (Coords != 1)
                {
                    f += " [" + PointTables.ChartCoordsAbbr[Coords] + "]";
                }
                return f;
            case ChartCaptionItemType.ccChartType:
                return chartTypeTitle;
            case ChartCaptionItemType.ccChartTypeAndNonDefaultOptions:
                // Defaults come from the shared application settings, so this caption changes when
                // those defaults change.
                TPlanetOptions defaults = AppDefaults.shared.defPlanetOptions;
                var options = new List<string>();
                // Only settings that differ from the defaults are listed, in the order
                // coordinates, zodiac, house system. With none, the result is just the type title.
                if (Coords != (byte) defaults.Coords)
                {
                    options.Add(PointTables.ChartCoordsAbbr[Coords]);
                }
                if (Zodiac != (byte) defaults.Zodiac)
                {
                    options.Add(PointTables.ZodiacNameFor(Zodiac));
                }
                if (HouseSystem != (byte) defaults.HSystem)
                {
                    options.Add(PointTables.HouseSystemName[HouseSystem]);
                }
                var title = chartTypeTitle;
                if (options.Count > 0)
                {
                    // Options are joined after a " - ", e.g. "<title> - <coords>, <zodiac>".
                    title += " - " + string.Join(", ", options);
                }
                return title;
            case ChartCaptionItemType.ccDate:
                return EventDetails.DateTime.dateAsStringWithDOW(false);
            case ChartCaptionItemType.ccDateWithDayOfWeek:
                return EventDetails.DateTime.dateAsStringWithDOW(true);
            case ChartCaptionItemType.ccTime:
                // The time and zone text are joined with a single space.
                string c = EventDetails.DateTime.timeAsString(true, false);
                string d = EventDetails.TimeZone.zoneAsString();
                return c + " " + d;
            case ChartCaptionItemType.ccPlace:
                // The place name is limited to 40 characters here and to 24 in the short form.
                return EventDetails.Place.shortName(40);
            case ChartCaptionItemType.ccPlaceShort:
                return EventDetails.Place.shortName(24);
            case ChartCaptionItemType.ccLatLong:
                return EventDetails.Place.latAsString() + " " + EventDetails.Place.longAsString();
            case ChartCaptionItemType.ccCoords:
                return PointTables.ChartCoordsName[Coords];
            case ChartCaptionItemType.ccHouses:
                return PointTables.HouseSystemName[HouseSystem];
            case ChartCaptionItemType.ccZodiac:
            case ChartCaptionItemType.ccZodiacAndHouses:
                string h;
                h = PointTables.ZodiacNameFor(Zodiac);
                // Only Zodiac 9 appends the UserSVP angle to the zodiac name.
                if (Zodiac == 9)
                {
                    h += " " + AngleFormatter.angleAsText(UserSVP, AngleType.Angle_General, false, false, false);
                }
                string zh = h;
                // The zodiac-only and zodiac-with-houses captions share the code above; only the
                // latter appends the house system.
                if (itemType == ChartCaptionItemType.ccZodiacAndHouses)
                {
                    zh = h + ", " + PointTables.HouseSystemName[HouseSystem];
                }
                return zh;
            case ChartCaptionItemType.ccNode:
                // This reads the shared defaults, not any field of this record, so every chart
                // shows the same node caption.
                return (AppDefaults.shared.defPlanetOptions.UseTrueNode) ? "True Node" : "Mean Node";
            default:
                // Unhandled caption types return "?" rather than throwing.
                return "?";
            }
        }

        /// <summary>
        /// Compare two charts and indicate whether they are the same.
        /// </summary>
        public bool isEqual(SF5ChartRecord other)
        {
            // A null record is never equal to one that exists.
            if (other == null)
            {
                return false;
            }
            // Rating, SourceComment, MemoPointer, RetOrArcPlanet2 and MultiPurpose are not part of
            // this comparison. The UserSVP test uses float ==, so a NaN on either side makes the
            // records unequal.
            return ChartType == other.ChartType && ChartMethod == other.ChartMethod && EventType == other.EventType
                && EventDetails.isEqual(other.EventDetails) && AccuracyFlag == other.AccuracyFlag
                && HouseSystem == other.HouseSystem && Zodiac == other.Zodiac && UserSVP == other.UserSVP && Coords == other.Coords
                && BaseDetails.isEqual(other.BaseDetails) && IsRelocated == other.IsRelocated && ProgDayTyp == other.ProgDayTyp
                && RetOrArcPlanet1 == other.RetOrArcPlanet1
                && ChartFlags == other.ChartFlags && RetHarmOrCycle == other.RetHarmOrCycle;
        }
        /// <summary>
        /// The pattern match returns false for null or for any object that is not an
        /// SF5ChartRecord, then defers to isEqual.
        /// </summary>
        public override bool Equals(object obj) => obj is SF5ChartRecord other && isEqual(other);
        /// <summary>
        /// Hashes only four of the fields that isEqual compares. Any change to the fields isEqual
        /// compares should keep these four among them.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(ChartType, ChartMethod, EventDetails, Zodiac);

        #endregion
    }
}
