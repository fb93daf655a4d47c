/*
 * Holds a set of aspect definitions and reads and writes it in a binary layout. The default
 * constructor builds the five major aspects plus the two parallels. setFromData parses the header,
 * the orb ratios and the records, and toData writes them back in the same order; Clone copies a
 * set by writing and re-reading it. AspectRecs backs two lazily filtered views, longitude and
 * declination, whose caches are dropped whenever the list is handed out or replaced. aspectOptions
 * and setOptions translate between the header's orb flags and moiety field and the named option
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalreVia.Common.ChartFiles;

namespace RalreVia.Common.Aspects
{
    /// <summary>
    /// A set of aspect definitions with its orb options, as read from and written to an .asp file:
    /// a <see cref="TSFAspectSetDefn"/> header, the <see cref="TSFOrbRatios"/>, then one 145-byte
    /// <see cref="TAspectDefn"/> record per aspect.
    /// </summary>
    public class TAspectSet
    {
        private const int kDescLength = 40;
        /// <summary>
        /// Version (2 bytes), the description (40), then five 16-bit fields from OrbTypes to the
        /// aspect count: 52 bytes in all.
        /// </summary>
        private const int kHeaderLength = 2 + kDescLength + 2 * 5;
        /// <summary>
        /// One 4-byte float ratio for each of AspectConstants.AspectLimit slots.
        /// </summary>
        private const int kOrbRatiosLength = AspectConstants.AspectLimit * 4;

        public string filename { get; set; } = "";
        public TSFAspectSetDefn AspectSetDefn;
        public TSFOrbRatios OrbRatios = TSFOrbRatios.CreateDefault();
        public TSensitiveAngles? sensitiveAngles { get; set; }

        /// <summary>
        /// Backing list; the two cached views below are filtered from it and cleared whenever it
        /// may change.
        /// </summary>
        private List<TAspectDefn> _aspectRecs = new();
        private List<TAspectDefn>? _longitude, _declination;

        /// <summary>All aspect definitions, in file order.</summary>
        public List<TAspectDefn> AspectRecs
        {
            // The getter hands out the mutable list, so it drops both caches in case the caller
            // adds or removes entries. Internal reads use _aspectRecs so they keep the caches.
            get { _longitude = _declination = null; return _aspectRecs; }
            set { _aspectRecs = value; _longitude = _declination = null; }
        }

        /// <summary>The aspects of longitude.</summary>
        public List<TAspectDefn> AspectRecsLongitude =>
            _longitude ??= _aspectRecs.Where(a => !a.isAspectOfDeclination).ToList();

        /// <summary>The aspects of declination: [0] Parallel, [1] Contra-parallel.</summary>
        public List<TAspectDefn> AspectRecsDeclination =>
            _declination ??= _aspectRecs.Where(a => a.isAspectOfDeclination).OrderBy(a => a.AspectID).ToList();

        /// <summary>Names of the <see cref="AspectOptionsAG"/> values, in order.</summary>
        public static readonly string[] aspectSetOptionNames =
        [
            "Standard", "Standard, by sign", "Orb ratios", "Orb ratios, by sign", "Moieties", "Moieties, by sign", "By sign only"
        ];

        /// <summary>The minor aspects: id, name, abbreviation, angle and natal orb.</summary>
        public static readonly List<Dictionary<string, object>> minorAspectDicts = new()
        {
            MinorAspect(TAspectID.Semisquare, "Semisquare", "SSq", 45),
            MinorAspect(TAspectID.Sesquisquare, "Sesquisquare", "Ssq", 135),
            MinorAspect(TAspectID.Semisextile, "Semisextile", "SSx", 30),
            MinorAspect(TAspectID.Quincunx, "Quincunx", "Qcx", 150),
            MinorAspect(TAspectID.Quintile, "Quintile", "Qnt", 72),
            MinorAspect(TAspectID.BiQuintile, "BiQuintile", "bQn", 144),
            MinorAspect(TAspectID.SemiQuintile, "SemiQuintile", "SQn", 36),
            MinorAspect(TAspectID.SesquiQuintile, "SesquiQuintile", "SsQ", 108),
            MinorAspect(TAspectID.Septile, "Septile", "Sep", 360.0 / 7),
            MinorAspect(TAspectID.BiSeptile, "BiSeptile", "bSp", 720.0 / 7),
            MinorAspect(TAspectID.TriSeptile, "TriSeptile", "tSp", 1080.0 / 7),
            MinorAspect(TAspectID.Novile, "Novile", "Nov", 40),
            MinorAspect(TAspectID.BiNovile, "BiNovile", "bNv", 80),
            MinorAspect(TAspectID.QuadriNovile, "QuadriNovile", "qNv", 160),
            MinorAspect(TAspectID.Undecagon, "Undecagon", "Und", 360.0 / 11),
            MinorAspect(TAspectID.BiUndecagon, "BiUndecagon", "bUn", 720.0 / 11),
            MinorAspect(TAspectID.TriUndecagon, "TriUndecagon", "tUn", 1080.0 / 11),
            MinorAspect(TAspectID.QuadriUndecagon, "QuadriUndecagon", "qUn", 1440.0 / 11),
            MinorAspect(TAspectID.QuinqueUndecagon, "QuinqueUndecagon", "pUn", 1800.0 / 11),
        };

        /// <summary>
        /// Every minor aspect starts with a 2° orb, which addMinorAspectsFromDicts uses for both
        /// luminaries and other points.
        /// </summary>
        private static Dictionary<string, object> MinorAspect(TAspectID id, string name, string abbr, double angle) =>
            new() { ["id"] = (int)id, ["name"] = name, ["abbr"] = abbr, ["angle"] = angle, ["orb"] = 2.0 };

        /// <summary>A set read from .asp data (see <see cref="setFromData"/>).</summary>
        private TAspectSet(byte[] data)
        {
            setFromData(data);
        }

        /// <summary>A set of the major aspects with the usual orbs, and parallels.</summary>
        public TAspectSet()
        {
            // Version 1 with the description Standard; the other header fields keep their
            // defaults.
            AspectSetDefn = new TSFAspectSetDefn { Version = 1, Desc = "Standard" };
            // Five aspects of longitude, plus the two declination aspects with angle 0 and 1°
            // orbs.
            AspectRecs = new List<TAspectDefn>
            {
                CreateAspectDefn(TAspectID.Conjunction, "Conjunction", "Cnj", 0, 10, 8, true),
                CreateAspectDefn(TAspectID.Opposition, "Opposition", "Opp", 180, 10, 8, true),
                CreateAspectDefn(TAspectID.Trine, "Trine", "Tri", 120, 8, 6, true),
                CreateAspectDefn(TAspectID.Square, "Square", "Sqr", 90, 8, 6, true),
                CreateAspectDefn(TAspectID.Sextile, "Sextile", "Sxt", 60, 6, 4, true),
                CreateAspectDefn(TAspectID.Parallel, "Parallel", "Par", 0, 1, 1, true),
                CreateAspectDefn(TAspectID.CParallel, "Contra-Parallel", "CPa", 0, 1, 1, true),
            };
        }

        /// <summary>An aspect definition with the given natal orbs (luminaries, others); progressed and transit orbs are 1°.</summary>
        public static TAspectDefn CreateAspectDefn(TAspectID id, string name, string abbr, double angle, double orbLuminary,
            double orbOther, bool isOn)
        {
            var defn = new TAspectDefn().AspectDefn;
            defn.AspectID = (short)id;
            defn.Name = name;
            defn.Abbr = abbr;
            defn.Angle = angle;
            defn.IsOn = isOn ? AspectConstants.VBTrue : AspectConstants.VBFalse;
            // Weight comes from AspectTables.AspectWeight for ids up to MaxSFAspects2; any later
            // id gets weight 1.
            defn.Weight = (short)(id < TAspectID.MaxSFAspects2 + 1 ? AspectTables.AspectWeight[(int)id] : 1);
            defn.Color = Colors.TColorsGenericSet.ArgbToLongInt(Aspects.colorDefaultForAspectID(id));
            // Twelve orb slots, filled by OrbIndex for every combination of motion, planet type
            // and chart type.
            defn.Orb = new double[12];
            // Natal slots get the given orbs, luminary or other, and all other chart types get 1°.
            // For a Trine with 8 and 6, the natal luminary slots hold 8 and the natal other slots
            // hold 6.
            foreach (TAspMotion motion in Enum.GetValues<TAspMotion>())
                foreach (TAspPlanetType planetType in Enum.GetValues<TAspPlanetType>())
                    foreach (TAspChartType chartType in Enum.GetValues<TAspChartType>())
                        defn.Orb[TSFAspectDefn.OrbIndex(motion, planetType, chartType)] = chartType == TAspChartType.AS_Natal
                            ? (planetType == TAspPlanetType.AS_Luminary ? orbLuminary : orbOther)
                            : 1.0;
            return new TAspectDefn(defn);
        }

        /// <summary>Adds each aspect of the dictionaries that the set lacks, switched off.</summary>
        public void addMinorAspectsFromDicts(List<Dictionary<string, object>> dicts)
        {
            foreach (var dict in dicts)
            {
                // Ids are kept as int in the dictionaries, so the value is converted back to the
                // enum.
                var id = (TAspectID)Convert.ToInt32(dict["id"]);
                // An id already in the set is left unchanged, so a second call with the same
                // dictionaries adds nothing.
                if (aspectDefnForID(id) != null)
                    continue;
                double orb = Convert.ToDouble(dict["orb"]);
                // Added through the AspectRecs getter, which clears the cached views so they
                // include the new aspect.
                AspectRecs.Add(CreateAspectDefn(id, (string)dict["name"], (string)dict["abbr"], Convert.ToDouble(dict["angle"]),
                    orb, orb, false));
            }
        }

        public TAspectDefn? aspectDefnForID(TAspectID aspectID) =>
            _aspectRecs.FirstOrDefault(a => a.AspectID == aspectID);

        /// <summary>True when every aspect that is on has the same applying and separating orbs for that chart type.</summary>
        public bool hasApplySepOrbsSameForChartType(TAspChartType chartType) =>
            _aspectRecs.Where(a => a.IsOn).All(a => a.hasApplySepOrbsSameForChartType(chartType));

        /// <summary>The largest transit orb of the aspects of longitude that are on.</summary>
        public double maxTransitOrb =>
            AspectRecsLongitude.Where(a => a.IsOn)
                .SelectMany(a => new[] { TAspMotion.AS_Applying, TAspMotion.AS_Separating }
                    .SelectMany(m => new[] { TAspPlanetType.AS_Luminary, TAspPlanetType.AS_Other }
                        .Select(p => (double)a.orbForMotionType(m, p, TAspChartType.AS_Tran))))
                .DefaultIfEmpty(0.0).Max();

        /// <summary>The orb options, as kept in the header's OrbTypes and UseMoeity.</summary>
        public AspectOptionsAG aspectOptions
        {
            get
            {
                // OrbTypes holds TOrbType flags; orbBySign alone yields the by-sign-only option,
                // before any other flag is tested.
                var orbType = (TOrbType)AspectSetDefn.OrbTypes;
                if ((orbType & TOrbType.orbBySign) != 0)
                    return AspectOptionsAG.AspectOptionsAG_BySignOnly;
                // The base is 0 without orbRatios, 2 with ratios and 4 with ratios and moieties;
                // orbBySignAlso adds 1. Ratios with moieties and by-sign-also give 4 + 1 = 5,
                // "Moieties, by sign".
                int option = (orbType & TOrbType.orbRatios) == 0 ? 0 : AspectSetDefn.UseMoeity == AspectConstants.VBTrue ? 4 : 2;
                return (AspectOptionsAG)(option + ((orbType & TOrbType.orbBySignAlso) != 0 ? 1 : 0));
            }
        }

        public void setOptions(AspectOptionsAG options)
        {
            // Inverse of aspectOptions: an option of 2 or more sets orbRatios, otherwise
            // orbLumOth; an odd option adds orbBySignAlso; 4 and 5 turn UseMoeity on. Option 3
            // gives orbRatios with by-sign-also and moieties off.
            int option = (int)options;
            TOrbType orbType = options == AspectOptionsAG.AspectOptionsAG_BySignOnly ? TOrbType.orbBySign
                : (option >= 2 ? TOrbType.orbRatios : TOrbType.orbLumOth) | (option % 2 == 1 ? TOrbType.orbBySignAlso : 0);
            AspectSetDefn.OrbTypes = (short)orbType;
            AspectSetDefn.UseMoeity = option is 4 or 5 ? AspectConstants.VBTrue : AspectConstants.VBFalse;
        }

        public byte[] toData()
        {
            // Writes the layout setFromData reads: the header, the orb ratios, then each record.
            var output = new List<byte>();
            BinaryIO.WriteInt16(output, AspectSetDefn.Version);
            BinaryIO.WriteAsciiPadded(output, AspectSetDefn.Desc ?? "", kDescLength);
            BinaryIO.WriteInt16(output, AspectSetDefn.OrbTypes);
            BinaryIO.WriteInt16(output, AspectSetDefn.UseMoeity);
            BinaryIO.WriteInt16(output, AspectSetDefn.TrueBody);
            BinaryIO.WriteInt16(output, AspectSetDefn.UniDirect);
            // The count is taken from the list rather than the stored NumAspects, so it always
            // matches the records written.
            BinaryIO.WriteInt16(output, (short)_aspectRecs.Count);
            // Exactly AspectLimit ratios are written; missing entries, or a null array, are padded
            // with 1.
            for (int i = 0; i < AspectConstants.AspectLimit; i++)
                BinaryIO.WriteSingle(output, OrbRatios.Ratio != null && i < OrbRatios.Ratio.Length ? OrbRatios.Ratio[i] : 1f);
            foreach (var aspectDefn in _aspectRecs)
                aspectDefn.toData(output);
            return output.ToArray();
        }

        /// <summary>Reads the set from .asp data; throws <see cref="InvalidDataException"/> if the data is too short.</summary>
        public void setFromData(byte[] data)
        {
            // Checks for enough bytes for the header and ratios before any field is read.
            if (data.Length < kHeaderLength + kOrbRatiosLength)
                throw new InvalidDataException("Aspect set data too short");
            var defn = new TSFAspectSetDefn
            {
                Version = BinaryIO.ReadInt16(data, 0),
                Desc = BinaryIO.ReadAsciiPadded(data, 2, kDescLength),
            };
            int offset = 2 + kDescLength;
            defn.OrbTypes = BinaryIO.ReadInt16(data, offset);
            defn.UseMoeity = BinaryIO.ReadInt16(data, offset + 2);
            defn.TrueBody = BinaryIO.ReadInt16(data, offset + 4);
            defn.UniDirect = BinaryIO.ReadInt16(data, offset + 6);
            // NumAspects sets how many records follow; a negative count, or too few bytes for that
            // many records, throws.
            defn.NumAspects = BinaryIO.ReadInt16(data, offset + 8);
            offset = kHeaderLength;
            if (defn.NumAspects < 0 || data.Length < kHeaderLength + kOrbRatiosLength + defn.NumAspects * TAspectDefn.kDataLength)
                throw new InvalidDataException("Aspect set data too short");

            var ratios = new TSFOrbRatios { Ratio = new float[AspectConstants.AspectLimit] };
            for (int i = 0; i < AspectConstants.AspectLimit; i++, offset += 4)
                ratios.Ratio[i] = BinaryIO.ReadSingle(data, offset);

            var recs = new List<TAspectDefn>();
            for (int i = 0; i < defn.NumAspects; i++, offset += TAspectDefn.kDataLength)
                recs.Add(TAspectDefn.fromData(data, offset));

            // Fields are replaced only after every record parses, so a throw leaves the set as it
            // was.
            AspectSetDefn = defn;
            OrbRatios = ratios;
            // Assigned through the property so the cached views are cleared.
            AspectRecs = recs;
        }

        /// <summary>The set in an .asp file, or null if it can't be read.</summary>
        public static TAspectSet? FromFile(string path)
        {
            try
            {
                // filename keeps only the file's name, without its folder.
                return new TAspectSet(File.ReadAllBytes(path)) { filename = Path.GetFileName(path) };
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // Read failures and data rejected as invalid give null; any other exception still
                // propagates.
                return null;
            }
        }

        /// <summary>
        /// Copies by writing to bytes and reading them back, so only what toData writes, plus
        /// filename, carries over.
        /// </summary>
        public TAspectSet Clone() => new(toData()) { filename = filename };

        /// <summary>
        /// Compares the orb flags, UseMoeity, TrueBody, UniDirect, the ratios and the records in
        /// order; Version, Desc and filename are ignored.
        /// </summary>
        public override bool Equals(object? obj) =>
            obj is TAspectSet other
            && AspectSetDefn.OrbTypes == other.AspectSetDefn.OrbTypes
            && AspectSetDefn.UseMoeity == other.AspectSetDefn.UseMoeity
            && AspectSetDefn.TrueBody == other.AspectSetDefn.TrueBody
            && AspectSetDefn.UniDirect == other.AspectSetDefn.UniDirect
            && (OrbRatios.Ratio ?? []).SequenceEqual(other.OrbRatios.Ratio ?? [])
            && _aspectRecs.SequenceEqual(other._aspectRecs);

        /// <summary>
        /// Uses only values that Equals also fixes, since equal record sequences have equal counts,
        /// so equal sets hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(AspectSetDefn.OrbTypes, _aspectRecs.Count);
    }
}
