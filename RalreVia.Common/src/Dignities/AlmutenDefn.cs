using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RalreVia.Common.Planets;

namespace RalreVia.Common.Dignities;

/// <summary>
/// One almuten definition as stored in a Solar Fire .alm file (579 bytes, little-endian):
/// the scoring options, then four Delphi short strings (full name, brief name, description, part file).
/// </summary>
public struct TAlmutenDefn
{
    public short Rulerships;             // 0 modern, 1 traditional
    /// <summary>
    /// A default TAlmutenDefn has every array null. toBytes writes zeros for null or short arrays,
    /// while FromBytes always fills them at full length.
    /// </summary>
    public short[] Scores;               // by AlmutenScoreType (16)
    public short[] CancelPeregrineMRs;   // mutual receptions that cancel peregrine: sign, exaltation, triplicity, term, face (VB booleans)
    public short[] HousePoints;          // accidental score of each house (12)
    public short PeregrineScore;
    public float[] CuspOffset;           // degrees before a cusp that count in the next house: angular, succedent, cadent
    public short TriplicityType;         // TTripOrigin
    public short TermType;               // TTermType
    public short MinimumHonours;
    public short DiurnalType;            // 0 any chart, 1 diurnal only, 2 nocturnal only
    public short DayOnlyPF;              // VB boolean
    public short HouseSystem;
    public short SignBoundary;           // 0 or 1 degree
    public short[] SummationPoints;      // 36 places: dispositor type * 1000 + point (1-50 points, 101-108 special, 201-212 cusps, 301+ parts)
    public short DegreeAlmutens;         // VB boolean: score each degree, not the chart
}

/// <summary>An almuten definition with its names, description and Arabic parts.</summary>
public class AlmutenDefn
{
    /// <summary>
    /// Layout sum: 170 bytes of options (2 + 32 + 10 + 24 + 2 + 12 + 14 + 72 + 2), then the strings
    /// at 41 + 21 + 256 + 91 = 409. That gives 579.
    /// </summary>
    public const int kDataLength = 579;
    /// <summary>
    /// Each string field takes one length byte plus this many characters, whatever the actual text
    /// length.
    /// </summary>
    private static readonly int[] StringLengths = [40, 20, 255, 90];
    /// <summary>
    /// Indexed by AlmutenScoreType. AlmutenDefnSet.DignityScoresAreDefault repeats these values, so
    /// the two must change together.
    /// </summary>
    private static readonly short[] StandardScores = [5, 4, 3, 0, 0, 2, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0];

    public TAlmutenDefn almutenStruct;
    public string fullName { get; set; } = "";
    public string brief { get; set; } = "";
    public string description { get; set; } = "";
    public string partFile { get; set; } = "";
    public TArabicPartsSet? arabicPartsSet { get; set; }

    public AlmutenDefn()
    {
        // Arrays are allocated at their record lengths. Scores gets its own copy, so editing one
        // definition can't alter StandardScores or another definition.
        almutenStruct = new TAlmutenDefn
        {
            Rulerships = 1,
            Scores = (short[])StandardScores.Clone(),
            CancelPeregrineMRs = new short[5],
            HousePoints = new short[12],
            CuspOffset = new float[3],
            TriplicityType = (short)TTripOrigin.trDorothean,
            TermType = (short)TTermType.termEgyptian,
            SummationPoints = new short[36],
        };
    }

    /// <summary>Essential dignity scores: ruler 5, exaltation 4, triplicity 3, term 2, face 1.</summary>
    public void setScoresStandard()
    {
        almutenStruct.Scores = (short[])StandardScores.Clone();
        // The standard scores have no house component, so any earlier house scores are cleared.
        almutenStruct.HousePoints = new short[12];
    }

    /// <summary>Ibn Ezra's almuten of the chart: the standard scores plus the ruler of the day (7) and of the hour (6), and house scores.</summary>
    public void setScoresChartIbnEzra()
    {
        // Must come first: it replaces Scores with a fresh copy, which would discard the day and
        // hour scores if they were set before it.
        setScoresStandard();
        almutenStruct.Scores[(int)AlmutenScoreType.as_DayPlanet] = 7;
        almutenStruct.Scores[(int)AlmutenScoreType.as_HourPlanet] = 6;
        // Index 0 is the first house.
        almutenStruct.HousePoints = [12, 6, 3, 9, 7, 1, 10, 4, 5, 11, 8, 2];
    }

    /// <summary>A point within 5° (angular), 3° (succedent) or 1° (cadent) before a cusp counts in that house.</summary>
    public void setCuspOffsetsVariable() => almutenStruct.CuspOffset = [5f, 3f, 1f];

    /// <summary>Dorothean triplicities and Egyptian terms.</summary>
    public void setTripsDoro_TermsEgyp()
    {
        almutenStruct.TriplicityType = (short)TTripOrigin.trDorothean;
        almutenStruct.TermType = (short)TTermType.termEgyptian;
    }

    public void setSummationPoints(int[] points)
    {
        almutenStruct.SummationPoints = new short[36];
        // Points past 36 are dropped, and unused places stay 0, which ends the list for readers.
        // Values must fit in a short.
        for (int i = 0; i < Math.Min(points.Length, 36); i++)
            almutenStruct.SummationPoints[i] = (short)points[i];
    }

    /// <summary>The name of each summation point in use, as the text export writes it (e.g. "Asc", "Ruler of H2").</summary>
    public List<string> summationPointNames()
    {
        // Parts whose names are already in this set are written as bare names, not full bracketed
        // definitions. The result therefore reads like "Ruler of Fortune".
        var partNames = new HashSet<string>(arabicPartsSet?.parts.Select(p => p.nameWithoutPrefix) ?? []);
        // The list ends at the first 0; any values after it are ignored.
        return (almutenStruct.SummationPoints ?? []).TakeWhile(v => v != 0)
            .Select(v => AlmutenDefnSet.SummationPointTextForExport(v, this, partNames))
            .Where(name => name.Length > 0).ToList();
    }

    public static AlmutenDefn FromBytes(ReadOnlySpan<byte> record)
    {
        // Longer spans are accepted; only the first 579 bytes are read.
        if (record.Length < kDataLength)
            throw new ArgumentException("An almuten record is 579 bytes", nameof(record));
        byte[] data = record.ToArray();
        int offset = 0;
        // The local readers advance the shared offset, so the reads below must stay in record
        // order.
        short ReadShort() { short v = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(offset, 2)); offset += 2; return v; }
        short[] ReadShorts(int count) { var a = new short[count]; for (int i = 0; i < count; i++) a[i] = ReadShort(); return a; }

        // Object initializer members are evaluated in the order written, so these four reads
        // follow the record layout.
        var s = new TAlmutenDefn { Rulerships = ReadShort(), Scores = ReadShorts(16), CancelPeregrineMRs = ReadShorts(5), HousePoints = ReadShorts(12) };
        s.PeregrineScore = ReadShort();
        s.CuspOffset = new float[3];
        for (int i = 0; i < 3; i++, offset += 4)
            s.CuspOffset[i] = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(offset, 4));
        s.TriplicityType = ReadShort();
        s.TermType = ReadShort();
        s.MinimumHonours = ReadShort();
        s.DiurnalType = ReadShort();
        s.DayOnlyPF = ReadShort();
        s.HouseSystem = ReadShort();
        s.SignBoundary = ReadShort();
        s.SummationPoints = ReadShorts(36);
        s.DegreeAlmutens = ReadShort();

        var strings = new string[StringLengths.Length];
        for (int i = 0; i < StringLengths.Length; i++)
        {
            // The length byte is clamped to the field size, so a bad length can't read into the
            // next string. Latin1 maps each byte to one character.
            int length = Math.Min(data[offset], StringLengths[i]);
            strings[i] = Encoding.Latin1.GetString(data, offset + 1, length);
            // Always advances by the whole field. The strings start at 170, 211, 232 and 488,
            // ending at 579.
            offset += StringLengths[i] + 1;
        }
        return new AlmutenDefn { almutenStruct = s, fullName = strings[0], brief = strings[1], description = strings[2], partFile = strings[3] };
    }

    public byte[] toBytes()
    {
        // The buffer starts zeroed, so unused string bytes and missing array entries are written
        // as 0.
        var data = new byte[kDataLength];
        int offset = 0;
        void WriteShort(short v) { BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(offset, 2), v); offset += 2; }
        void WriteShorts(short[]? values, int count) { for (int i = 0; i < count; i++) WriteShort(values != null && i < values.Length ? values[i] : (short)0); }

        var s = almutenStruct;
        WriteShort(s.Rulerships);
        WriteShorts(s.Scores, 16);
        WriteShorts(s.CancelPeregrineMRs, 5);
        WriteShorts(s.HousePoints, 12);
        WriteShort(s.PeregrineScore);
        for (int i = 0; i < 3; i++, offset += 4)
            BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(offset, 4), s.CuspOffset != null && i < s.CuspOffset.Length ? s.CuspOffset[i] : 0f);
        WriteShort(s.TriplicityType);
        WriteShort(s.TermType);
        WriteShort(s.MinimumHonours);
        WriteShort(s.DiurnalType);
        WriteShort(s.DayOnlyPF);
        WriteShort(s.HouseSystem);
        WriteShort(s.SignBoundary);
        WriteShorts(s.SummationPoints, 36);
        WriteShort(s.DegreeAlmutens);

        string[] strings = [fullName, brief, description, partFile];
        for (int i = 0; i < strings.Length; i++)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(strings[i] ?? "");
            // Longer text is cut to the field's byte limit; for example, a 50-character full name
            // keeps 40.
            int length = Math.Min(bytes.Length, StringLengths[i]);
            data[offset] = (byte)length;
            bytes.AsSpan(0, length).CopyTo(data.AsSpan(offset + 1));
            offset += StringLengths[i] + 1;
        }
        return data;
    }
}
