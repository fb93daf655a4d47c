/*
 * Describes report columns for event lists. ColumnType names a column by a genre plus an integer
 * whose meaning depends on that genre: for position and speed it indexes the coordinate name and
 * abbreviation tables, and for other columns it holds a ColumnOtherValue. Its equality and hashing
 * go by those two fields only. Column pairs a ColumnType with an optional chart point to build a
 * header label and a base width.
 */
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;

namespace RalreVia.Common.Dynamic;

using System;

/// <summary>
/// The things needed by a particular column to set up its data as "the most recent change before a JD time".
/// </summary>
public class ColumnType : IEquatable<ColumnType>
{
    public ColumnGenre genre { get; set; }
    public int value { get; set; } // Constants: ColumnOtherValue, or TPositionCoordinate

    public ColumnType()
    {
    }

    /// <summary>
    /// No check is made that v fits the genre; a bad coordinate index only fails when a title or
    /// abbreviation is read.
    /// </summary>
    public ColumnType(ColumnGenre g, int v)
    {
        genre = g;
        value = v;
    }

    /// <summary>
    /// Position and speed titles index the coordinate name table with value, so an out-of-range
    /// value throws; a genre outside the four handled ones gives an empty string.
    /// </summary>
    public string title => genre switch
    {
        ColumnGenre.CG_Position => PointTables.PositionCoordinateNames[value],
        ColumnGenre.CG_Speed => "Speed of " + PointTables.PositionCoordinateNames[value],
        ColumnGenre.CG_Other => OtherTitle((ColumnOtherValue)value),
        ColumnGenre.CG_SpeedStatus => "D / R / SD / SR",
        _ => "",
    };

    public string abbr => genre switch
    {
        ColumnGenre.CG_Position => PointTables.PositionCoordinateAbbrs[value],
        ColumnGenre.CG_Speed => "Spd " + PointTables.PositionCoordinateAbbrs[value],
        ColumnGenre.CG_Other => OtherAbbr((ColumnOtherValue)value),
        ColumnGenre.CG_SpeedStatus => "D/R",
        _ => "",
    };

    public bool Equals(ColumnType? other)
    {
        // Two distinct instances with the same genre and value are equal, and null is never equal.
        return other != null && other.genre == genre && other.value == value;
    }

    public override bool Equals(object? obj)
    {
        return obj is ColumnType type && Equals(type);
    }

    public override int GetHashCode()
    {
        // Hashes the same two fields that Equals compares, so equal column types land in the same
        // dictionary or set bucket.
        return HashCode.Combine(genre, value);
    }

    static string OtherTitle(ColumnOtherValue value)
    {
        return value switch
        {
            ColumnOtherValue.CO_Date => "Date",
            ColumnOtherValue.CO_Time => "Time",
            ColumnOtherValue.CO_Timezone => "Zone",
            ColumnOtherValue.CO_DayOfWeek => "Dayname",
            ColumnOtherValue.CO_JulianDay => "Julian Day (UT)",
            ColumnOtherValue.CO_SiderealTime => "Sidereal Time",

            _ => "",
        };
    }

    static string OtherAbbr(ColumnOtherValue value)
    {
        return value switch
        {
            ColumnOtherValue.CO_Date => "Date",
            ColumnOtherValue.CO_Time => "Time",
            ColumnOtherValue.CO_Timezone => "Zone",
            ColumnOtherValue.CO_DayOfWeek => "Day",
            ColumnOtherValue.CO_JulianDay => "JD(UT)",
            ColumnOtherValue.CO_SiderealTime => "SidTime",
            _ => "",
        };
    }
}

/// <summary>
/// The absolute minimum needed for an event column to format and expand itself.
/// </summary>
public class Column
{
    public ColumnType columnType { get; set; } = new();
    public TChartPointDefinition? pointDef { get; set; } // For Position and Speed columnTypeds

    public string title
    {
        get
        {
            // A position header is the point's full name, a line break, then the coordinate
            // abbreviation; with no point definition the name part is empty and the header starts
            // with the line break. Other columns use the short abbreviation rather than the long
            // title.
            return columnType.genre switch
            {
                ColumnGenre.CG_Position => pointDef?.nameFullNoThe + "\n" + PointTables.PositionCoordinateAbbrs[columnType.value],
                ColumnGenre.CG_Speed => SpeedTitle(),
                ColumnGenre.CG_Other => columnType.abbr,
                ColumnGenre.CG_SpeedStatus => "D/R",
                _ => "",
            };
        }
    }

    string SpeedTitle()
    {
        // Only the PC_RAlat and PC_DecSolstice coordinates get a per-minute speed label; every
        // other coordinate is labelled per day.
        var isLat = (TPositionCoordinate)columnType.value is
            TPositionCoordinate.PC_RAlat or
            TPositionCoordinate.PC_DecSolstice
            ? true
            : false;
        var suffix = isLat ? "/min" : "/day";
        return $"{pointDef?.nameFullNoThe ?? ""}\nSpd {PointTables.PositionCoordinateAbbrs[columnType.value]} {suffix}";
    }

    public double baseWidth
    {
        get
        {
            // Position and speed columns are 100 wide and speed status 30; other columns depend on
            // their value, e.g. CO_JulianDay gets 120 and CO_Timezone 46, and an unknown value or
            // genre falls back to 100.
            switch (columnType.genre)
            {
                case ColumnGenre.CG_Position:
                    return 100;
                case ColumnGenre.CG_Speed:
                    return 100;
                case ColumnGenre.CG_Other:
                    var result = (ColumnOtherValue)columnType.value switch
                    {
                        ColumnOtherValue.CO_Date => 90,
                        ColumnOtherValue.CO_Time => 76,
                        ColumnOtherValue.CO_Timezone => 46,
                        ColumnOtherValue.CO_DayOfWeek => 44,
                        ColumnOtherValue.CO_JulianDay => 120,
                        ColumnOtherValue.CO_SiderealTime => 100,
                        _ => 100,
                    };
                    return result;
                case ColumnGenre.CG_SpeedStatus:
                    return 30;
                default:
                    return 100;
            }
        }
    }
}
