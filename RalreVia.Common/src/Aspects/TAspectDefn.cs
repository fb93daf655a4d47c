/*
 * Wraps one stored aspect record (TSFAspectDefn) and reads or writes it in a fixed binary layout.
 * The record in AspectDefn is the form used by Equals, GetHashCode, toData and the orb lookups,
 * while the properties are copies made by setPropertiesFromAspectDefn. Only IsOn and Color write
 * back to the record when set, so changes to other properties do not reach it. Flags use -1 for
 * true and 0 for false.
 */
using System;
using System.Collections.Generic;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Colors;

namespace RalreVia.Common.Aspects
{
    public class TAspectDefn
    {
        public TSFAspectDefn AspectDefn;
        /// <summary>
        /// Equals the sum of the field widths read by aspectDefnFromData: 49 header bytes plus 12
        /// orbs of 8 bytes each.
        /// </summary>
        public const int kDataLength = 145;

        private const string kConjunctionRecordBase64 =
            "AQBDb25qdW5jdGlvbiAgICAgICAgIENuaiDfAAAAAAAAAABkAAAAQEH//wAAAAAAAAAAAAAAACRAAAAAAAAA8D8AAAAAAADwPwAAAAAAACJAAAAAAAAA8D8AAAAAAADwPwAAAAAAACBAAAAAAAAA8D8AAAAAAADwPwAAAAAAABxAAAAAAAAA8D8AAAAAAADwPw==";

        public TAspectID AspectID { get; set; }
        public byte Glyph { get; set; }
        public double Angle { get; set; }
        public int dataLength { get; set; } = 145;
        public int Weight { get; set; }
        public float HarmonicSet { get; set; }

        private bool _isOn;
        private int _color;

        /// <summary>
        /// Setting stores true as -1 and false as 0 in the record. Reading returns the cached flag,
        /// which was true only for a stored -1.
        /// </summary>
        public bool IsOn
        {
            get => _isOn;
            set => AspectDefn.IsOn = (_isOn = value) ? (short)-1 : (short)0;
        }

        /// <summary>
        /// The property holds the ARGB form, while the record keeps the ArgbToLongInt conversion.
        /// </summary>
        public int Color
        {
            get => _color;
            set => AspectDefn.Color = TColorsGenericSet.ArgbToLongInt(_color = value);
        }

        public TDrawStyle DrawStyle { get; set; }

        public string Name { get; set; } = "";
        public string Abbr { get; set; } = "";

        /// <summary>
        /// Starts from the record decoded from the embedded base64 string at offset 0.
        /// </summary>
        public TAspectDefn()
        {
            dataLength = kDataLength;
            var data = Convert.FromBase64String(kConjunctionRecordBase64);
            AspectDefn = aspectDefnFromData(data, 0);
            setPropertiesFromAspectDefn();
        }

        public TAspectDefn(TSFAspectDefn defn)
        {
            AspectDefn = defn;
            setPropertiesFromAspectDefn();
        }

        /// <summary>
        /// IDs above CParallel, and NoAspect, count as user-defined; the glyph choice below and
        /// colorForAspectDefn depend on this.
        /// </summary>
        public bool isUserAspect => AspectID > TAspectID.CParallel || AspectID == TAspectID.NoAspect;

        public bool isAspectOfDeclination => AspectID == TAspectID.Parallel || AspectID == TAspectID.CParallel;

        /// <summary>
        /// Refreshes every property from the record. Because the properties are copies, it has to
        /// run again after AspectDefn is replaced or edited directly.
        /// </summary>
        public void setPropertiesFromAspectDefn()
        {
            AspectID = (TAspectID)AspectDefn.AspectID;
            Name = AspectDefn.Name;
            Abbr = AspectDefn.Abbr;
            // Built-in aspects take their glyph from AspectTables by ID and ignore the stored font
            // character.
            Glyph = isUserAspect ? AspectDefn.FontChar : (byte)AspectTables.AspectGlyph[(int)AspectID];
            Angle = AspectDefn.Angle;
            Weight = AspectDefn.Weight;
            HarmonicSet = AspectDefn.HarmonicSet;
            _isOn = AspectDefn.IsOn == -1;
            _color = TColorsGenericSet.LongIntToArgb(AspectDefn.Color);
            DrawStyle = (TDrawStyle)AspectDefn.DrawStyle;
        }

        public void setIsOn(bool on) => IsOn = on;

        /// <summary>
        /// The index into the 12 stored orbs comes from TSFAspectDefn.OrbIndex.
        /// </summary>
        public float orbForMotionType(TAspMotion motion, TAspPlanetType pType, TAspChartType cType)
        {
            return (float)AspectDefn.Orb[TSFAspectDefn.OrbIndex(motion, pType, cType)];
        }

        /// <summary>
        /// True when none of the four natal orbs (luminary or other, applying or separating) is
        /// positive; other chart types are not checked. findAspectFromPoint uses it to reject
        /// sign-based matches.
        /// </summary>
        public bool hasZeroOrbs
        {
            get
            {
                if (orbForMotionType(TAspMotion.AS_Applying, TAspPlanetType.AS_Luminary, TAspChartType.AS_Natal) > 0f)
                    return false;
                if (orbForMotionType(TAspMotion.AS_Separating, TAspPlanetType.AS_Luminary, TAspChartType.AS_Natal) > 0f)
                    return false;
                if (orbForMotionType(TAspMotion.AS_Applying, TAspPlanetType.AS_Other, TAspChartType.AS_Natal) > 0f)
                    return false;
                if (orbForMotionType(TAspMotion.AS_Separating, TAspPlanetType.AS_Other, TAspChartType.AS_Natal) > 0f)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// True when applying and separating orbs agree within 0.000001 for both luminary and other
        /// points of the given chart type.
        /// </summary>
        public bool hasApplySepOrbsSameForChartType(TAspChartType chartType)
        {
            double orbApp = orbForMotionType(TAspMotion.AS_Applying, TAspPlanetType.AS_Luminary, chartType);
            double orbSep = orbForMotionType(TAspMotion.AS_Separating, TAspPlanetType.AS_Luminary, chartType);
            if (Math.Abs(orbApp - orbSep) > 0.000001)
                return false;
            orbApp = orbForMotionType(TAspMotion.AS_Applying, TAspPlanetType.AS_Other, chartType);
            orbSep = orbForMotionType(TAspMotion.AS_Separating, TAspPlanetType.AS_Other, chartType);
            if (Math.Abs(orbApp - orbSep) > 0.000001)
                return false;
            return true;
        }

        /// <summary>
        /// Compares only the on flag (any nonzero counts as on), the angle and the orb values, so
        /// records that differ in ID, name or color can compare equal. Two null orb arrays are
        /// equal; one null and one non-null are not.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (!(obj is TAspectDefn other))
                return false;
            if (!isSameVBBool(AspectDefn.IsOn, other.AspectDefn.IsOn))
                return false;
            if (AspectDefn.Angle != other.AspectDefn.Angle)
                return false;
            if (AspectDefn.Orb == null || other.AspectDefn.Orb == null)
                return AspectDefn.Orb == other.AspectDefn.Orb;
            if (AspectDefn.Orb.Length != other.AspectDefn.Orb.Length)
                return false;
            for (int i = 0; i < AspectDefn.Orb.Length; i++)
            {
                if (AspectDefn.Orb[i] != other.AspectDefn.Orb[i])
                    return false;
            }
            return true;
        }

        private static bool isSameVBBool(short a, short b) =>
            (a == 0 && b == 0) || (a != 0 && b != 0);

        /// <summary>
        /// Hashes the same three things Equals compares, with the on flag reduced to nonzero, so
        /// equal records hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var hc = new HashCode();
            hc.Add(AspectDefn.IsOn != 0);
            hc.Add(AspectDefn.Angle);
            if (AspectDefn.Orb != null)
            {
                foreach (double d in AspectDefn.Orb)
                    hc.Add(d);
            }
            return hc.ToHashCode();
        }

        public static TAspectDefn fromData(byte[] data, int offset = 0)
        {
            return new TAspectDefn(aspectDefnFromData(data, offset));
        }

        /// <summary>
        /// Offsets follow the fixed layout: ID at 0, a 20-byte name at 2, a 4-byte abbreviation at
        /// 22, font char at 26, angle at 27, weight at 35, harmonic set at 37, on flag at 41, color
        /// at 43 and draw style at 47, then the 12 orbs from 49.
        /// </summary>
        private static TSFAspectDefn aspectDefnFromData(byte[] data, int offset)
        {
            var defn = new TSFAspectDefn
            {
                AspectID = BinaryIO.ReadInt16(data, offset),
                Name = BinaryIO.ReadAsciiPadded(data, offset + 2, 20),
                Abbr = BinaryIO.ReadAsciiPadded(data, offset + 22, 4),
                FontChar = BinaryIO.ReadByte(data, offset + 26),
                Angle = BinaryIO.ReadDouble(data, offset + 27),
                Weight = BinaryIO.ReadInt16(data, offset + 35),
                HarmonicSet = BinaryIO.ReadSingle(data, offset + 37),
                IsOn = BinaryIO.ReadInt16(data, offset + 41),
                Color = BinaryIO.ReadInt32(data, offset + 43),
                DrawStyle = BinaryIO.ReadInt16(data, offset + 47),
                Orb = new double[12]
            };
            for (int i = 0; i < 12; i++)
            {
                defn.Orb[i] = BinaryIO.ReadDouble(data, offset + 49 + i * 8);
            }
            return defn;
        }

        /// <summary>
        /// Appends the record's fields in the order aspectDefnFromData reads them. A null orb array
        /// writes twelve zeros, a shorter array is padded with zeros, and any values beyond twelve
        /// are dropped.
        /// </summary>
        public void toData(List<byte> output)
        {
            BinaryIO.WriteInt16(output, AspectDefn.AspectID);
            BinaryIO.WriteAsciiPadded(output, AspectDefn.Name, 20);
            BinaryIO.WriteAsciiPadded(output, AspectDefn.Abbr, 4);
            BinaryIO.WriteByte(output, AspectDefn.FontChar);
            BinaryIO.WriteDouble(output, AspectDefn.Angle);
            BinaryIO.WriteInt16(output, AspectDefn.Weight);
            BinaryIO.WriteSingle(output, AspectDefn.HarmonicSet);
            BinaryIO.WriteInt16(output, AspectDefn.IsOn);
            BinaryIO.WriteInt32(output, AspectDefn.Color);
            BinaryIO.WriteInt16(output, AspectDefn.DrawStyle);
            double[] orb = AspectDefn.Orb ?? new double[12];
            for (int i = 0; i < 12; i++)
                BinaryIO.WriteDouble(output, i < orb.Length ? orb[i] : 0);
        }
    }
}
