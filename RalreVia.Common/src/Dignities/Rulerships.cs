using System;
using System.Collections.Generic;
using RalreVia.Common.Settings;

namespace RalreVia.Common.Dignities;

/// <summary>
/// The rulers of one triplicity (element): by day, by night and participating, for each <see cref="TTripOrigin"/>.
/// Values are <see cref="Planets.ChartPoint"/> numbers; 0 where a scheme names no ruler.
/// </summary>
public struct TTripDigs
{
    public byte[] Rulers; // [origin * 3 + sect]

    /// <summary>
    /// A sect or origin at or past its count returns 0, the same value a scheme with no ruler
    /// gives, instead of reading past the nine entries.
    /// </summary>
    public int GetRuler(TTripSect sect, TTripOrigin origin) =>
        sect < TTripSect.tripCount && origin < TTripOrigin.trCount ? Rulers[(int)origin * 3 + (int)sect] : 0;
}

/// <summary>Traditional tables of essential dignity: sign rulers and exaltations, triplicities, terms and faces.</summary>
public class Rulerships
{
    /// <summary>
    /// Chart point numbers stored in every table below; the tables use only these.
    /// </summary>
    private const byte Moon = 1, Sun = 3, Mercury = 5, Venus = 6, Mars = 7, Jupiter = 8, Saturn = 9, Uranus = 10, Neptune = 11, Pluto = 12;

    /// <summary>
    /// One mutable instance: its scheme and indexes are seen by every caller of shared.
    /// </summary>
    public static Rulerships shared { get; } = new Rulerships();

    public RulershipType rulershipType { get; set; } = RulershipType.RulershipType_Traditional;

    /// <summary>0 for modern rulers, 1 for traditional (as an almuten definition stores it).</summary>
    public int rulershipLevel
    {
        // Every scheme except Modern reads as 1, so reading and writing this back turns any other
        // scheme into Traditional.
        get => rulershipType == RulershipType.RulershipType_Modern ? 0 : 1;
        set => rulershipType = value == 0 ? RulershipType.RulershipType_Modern : RulershipType.RulershipType_Traditional;
    }

    /// <summary>
    /// Matches the level rulershipLevel gives for any scheme other than Modern.
    /// </summary>
    public int indexRulershipsTraditional => 1;

    /// <summary>The rulership scheme the user chose last, kept in the settings.</summary>
    public static RulershipType defaultRulershipType() => constrainedRulershipType((int)AppDefaults.shared.defaultRulershipType);

    public static void setDefaultRulershipType(RulershipType type) => AppDefaults.shared.defaultRulershipType = type;

    /// <summary>
    /// A stored setting outside the enum's range is pulled to the nearer end instead of being used
    /// as is.
    /// </summary>
    public static RulershipType constrainedRulershipType(int type) =>
        (RulershipType)Math.Clamp(type, (int)RulershipType.RulershipType_First, (int)RulershipType.RulershipType_Last);

    public SignRulerships signRulerShips { get; }

    /// <summary>0 fire, 1 earth, 2 air, 3 water.</summary>
    public int triplicityIndex { get; set; }
    /// <summary>
    /// The index is clamped, so 7 reads water and -2 reads fire. Each read builds a new wrapper,
    /// but the Rulers array inside is the static table's array.
    /// </summary>
    public TripDigs triplicityDignities => new() { triplicity = Triplicities[Math.Clamp(triplicityIndex, 0, 3)] };

    /// <summary>Degree of the zodiac, 0..359.</summary>
    public int degreeIndex { get; set; }
    /// <summary>
    /// Wraps either way: -1 gives 359 and 365 gives 5.
    /// </summary>
    public DegDigs degreeDignities => new(DegreeTable[((degreeIndex % 360) + 360) % 360]);

    public Rulerships()
    {
        // The sign view reads this instance's scheme on every access, so switching rulershipType
        // changes what signDigs returns.
        signRulerShips = new SignRulerships(this);
    }

    /// <summary>The sign dignities of the sign at <see cref="signIndex"/> (0 = Aries).</summary>
    public class SignRulerships
    {
        private readonly Rulerships _owner;
        internal SignRulerships(Rulerships owner) => _owner = owner;

        public int signIndex { get; set; }

        public TSignDigs signDigs
        {
            get
            {
                // Wraps either way: -1 gives 11 (Pisces), 13 gives 1 (Taurus).
                int sign = ((signIndex % 12) + 12) % 12;
                TSignDigs digs = SignTable[sign];
                // Only ruler and detriment follow the modern scheme; exaltation, fall and faces
                // stay traditional.
                if (_owner.rulershipType == RulershipType.RulershipType_Modern)
                {
                    digs.Ruler = ModernRuler(sign, digs.Ruler);
                    // Detriment is the ruler of the opposite sign, so Taurus (1) takes Pluto from
                    // Scorpio (7).
                    digs.Detriment = ModernRuler((sign + 6) % 12, digs.Detriment);
                }
                return digs;
            }
        }

        /// <summary>
        /// Only Scorpio, Aquarius and Pisces change; every other sign keeps the ruler passed in.
        /// </summary>
        private static byte ModernRuler(int sign, byte traditional) => sign switch
        {
            7 => Pluto,
            10 => Uranus,
            11 => Neptune,
            _ => traditional
        };
    }

    public class TripDigs
    {
        public TTripDigs triplicity;
    }

    /// <summary>
    /// Indexed by sign, 0 = Aries.
    /// </summary>
    private static readonly byte[] SignRulers = [Mars, Venus, Mercury, Moon, Sun, Mercury, Venus, Mars, Jupiter, Saturn, Saturn, Jupiter];
    /// <summary>
    /// 0 where a sign has no exaltation; ExaltationDegrees runs in step, with 0 at the same places.
    /// </summary>
    private static readonly byte[] Exaltations = [Sun, Moon, 0, Jupiter, 0, Mercury, Saturn, 0, 0, Mars, 0, Venus];
    private static readonly byte[] ExaltationDegrees = [19, 3, 0, 15, 0, 15, 21, 0, 0, 28, 0, 27];
    /// <summary>
    /// Faces run through this cycle from Aries' first face, three per sign.
    /// </summary>
    private static readonly byte[] ChaldeanOrder = [Mars, Sun, Venus, Mercury, Moon, Saturn, Jupiter];

    private static readonly TSignDigs[] SignTable = BuildSignTable();

    private static TSignDigs[] BuildSignTable()
    {
        var table = new TSignDigs[12];
        for (int sign = 0; sign < 12; sign++)
        {
            // Even signs count as diurnal. Detriment and fall come from the opposite sign: Libra
            // (6) takes Mars and the Sun from Aries. Faces carry on the cycle: Taurus uses entries
            // 3, 4, 5 (Mercury, Moon, Saturn).
            table[sign] = new TSignDigs
            {
                Ruler = SignRulers[sign],
                Diurnal = (byte)(sign % 2 == 0 ? 1 : 0),
                Exalted = Exaltations[sign],
                ExaltedDegree = ExaltationDegrees[sign],
                Detriment = SignRulers[(sign + 6) % 12],
                Fall = Exaltations[(sign + 6) % 12],
                Face0 = ChaldeanOrder[(sign * 3) % 7],
                Face1 = ChaldeanOrder[(sign * 3 + 1) % 7],
                Face2 = ChaldeanOrder[(sign * 3 + 2) % 7],
            };
        }
        return table;
    }

    // Day, night, participating rulers for Ptolemy, Lilly and Dorotheus; fire, earth, air, water.
    private static readonly TTripDigs[] Triplicities =
    [
        new() { Rulers = [Sun, Jupiter, 0, Sun, Jupiter, 0, Sun, Jupiter, Saturn] },
        new() { Rulers = [Venus, Moon, 0, Venus, Moon, 0, Venus, Moon, Mars] },
        new() { Rulers = [Saturn, Mercury, 0, Saturn, Mercury, 0, Saturn, Mercury, Jupiter] },
        new() { Rulers = [Venus, Mars, 0, Mars, Mars, 0, Venus, Mars, Moon] },
    ];

    // (ruler, last degree) of the five terms of each sign.
    private static readonly (byte ruler, int end)[][] EgyptianTerms =
    [
        [(Jupiter, 6), (Venus, 12), (Mercury, 20), (Mars, 25), (Saturn, 30)],
        [(Venus, 8), (Mercury, 14), (Jupiter, 22), (Saturn, 27), (Mars, 30)],
        [(Mercury, 6), (Jupiter, 12), (Venus, 17), (Mars, 24), (Saturn, 30)],
        [(Mars, 7), (Venus, 13), (Mercury, 19), (Jupiter, 26), (Saturn, 30)],
        [(Jupiter, 6), (Venus, 11), (Saturn, 18), (Mercury, 24), (Mars, 30)],
        [(Mercury, 7), (Venus, 17), (Jupiter, 21), (Mars, 28), (Saturn, 30)],
        [(Saturn, 6), (Mercury, 14), (Jupiter, 21), (Venus, 28), (Mars, 30)],
        [(Mars, 7), (Venus, 11), (Mercury, 19), (Jupiter, 24), (Saturn, 30)],
        [(Jupiter, 12), (Venus, 17), (Mercury, 21), (Saturn, 26), (Mars, 30)],
        [(Mercury, 7), (Jupiter, 14), (Venus, 22), (Saturn, 26), (Mars, 30)],
        [(Mercury, 7), (Venus, 13), (Jupiter, 20), (Mars, 25), (Saturn, 30)],
        [(Venus, 12), (Jupiter, 16), (Mercury, 19), (Mars, 28), (Saturn, 30)],
    ];

    /// <summary>
    /// Same layout as EgyptianTerms, one row per sign from Aries.
    /// </summary>
    private static readonly (byte ruler, int end)[][] PtolemaicTerms =
    [
        [(Jupiter, 6), (Venus, 14), (Mercury, 21), (Mars, 26), (Saturn, 30)],
        [(Venus, 8), (Mercury, 15), (Jupiter, 22), (Saturn, 26), (Mars, 30)],
        [(Mercury, 7), (Jupiter, 14), (Venus, 21), (Saturn, 25), (Mars, 30)],
        [(Mars, 6), (Jupiter, 13), (Mercury, 20), (Venus, 27), (Saturn, 30)],
        [(Saturn, 6), (Mercury, 13), (Venus, 19), (Jupiter, 25), (Mars, 30)],
        [(Mercury, 7), (Venus, 13), (Jupiter, 18), (Saturn, 24), (Mars, 30)],
        [(Saturn, 6), (Venus, 11), (Jupiter, 19), (Mercury, 24), (Mars, 30)],
        [(Mars, 6), (Jupiter, 14), (Venus, 21), (Mercury, 27), (Saturn, 30)],
        [(Jupiter, 8), (Venus, 14), (Mercury, 19), (Saturn, 25), (Mars, 30)],
        [(Venus, 6), (Mercury, 12), (Jupiter, 19), (Mars, 25), (Saturn, 30)],
        [(Saturn, 6), (Mercury, 12), (Venus, 20), (Jupiter, 25), (Mars, 30)],
        [(Venus, 8), (Jupiter, 14), (Mercury, 20), (Mars, 26), (Saturn, 30)],
    ];

    /// <summary>
    /// A term covers the degrees below its end: with Aries' first Egyptian end at 6, degrees 0..5
    /// give Jupiter and 6 gives Venus. Every row ends at 30, so 0 is returned only if a row stops
    /// short.
    /// </summary>
    private static byte TermRuler((byte ruler, int end)[][] terms, int degree)
    {
        // degree must be 0..359; 360 or more indexes past the twelve rows and throws.
        foreach (var term in terms[degree / 30])
            if (degree % 30 < term.end)
                return term.ruler;
        return 0;
    }

    private static readonly TDegDigs[] DegreeTable = BuildDegreeTable();

    private static TDegDigs[] BuildDegreeTable()
    {
        var table = new TDegDigs[360];
        for (int degree = 0; degree < 360; degree++)
        {
            byte egyptian = TermRuler(EgyptianTerms, degree);
            // The user terms start out as the Egyptian ones.
            table[degree] = new TDegDigs { PtolTerm = TermRuler(PtolemaicTerms, degree), EgypTerm = egyptian, UserTerm = egyptian };
        }
        return table;
    }
}
