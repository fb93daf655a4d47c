/*
 * Exposes the native Swiss Ephemeris library (swedll64.dll) to .NET as one static class of numeric
 * constants and P/Invoke entry points. Callers combine the constants into body numbers and flag
 * words. They allocate output double arrays and StringBuilder buffers, and read back whatever the
 * native routine writes into them. The class keeps no state of its own. The ephemeris path,
 * sidereal mode and topocentric observer are held inside the native library, so they must be set
 * before the calculations that rely on them.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RalreVia.SwissEph
{
    /// <summary>Swiss Ephemeris wrapper for .NET (64‑bit).
    /// Provides P/Invoke definitions to access the native Swiss Ephemeris library.
    /// </summary>
    public static class Swe
    {
        // ─────────────────────────────────────────────────────────────
        //  Constants (planets, flags, coordinate systems, etc.)
        // ─────────────────────────────────────────────────────────────
        // DllImport name constant
        private const string Dll = "swedll64.dll";

        #region Public constants (SE_* identifiers)
        // Planets
        public const int SE_SUN = 0, SE_MOON = 1, SE_MERCURY = 2, SE_VENUS = 3,
             SE_MARS = 4, SE_JUPITER = 5, SE_SATURN = 6, SE_URANUS = 7,
             SE_NEPTUNE = 8, SE_PLUTO = 9, SE_MEAN_NODE = 10, SE_TRUE_NODE = 11,
             SE_MEAN_APOG = 12, SE_OSCU_APOG = 13, SE_EARTH = 14,
             SE_CHIRON = 15, SE_PHOLUS = 16, SE_CERES = 17, SE_PALLAS = 18,
             SE_JUNO = 19, SE_VESTA = 20, SE_NPLANETS = 23;

        // Uranian planets (“Hamburg School”)
        public const int SE_CUPIDO = 40, SE_HADES = 41, SE_ZEUS = 42, SE_KRONOS = 43,
             SE_APOLLON = 44, SE_ADMETOS = 45, SE_VULKANUS = 46, SE_POSEIDON = 47,
             SE_ISIS = 48;
        /// <summary>
        /// Both constants sit outside the contiguous 40–48 Uranian block, so range checks on that
        /// block will not include them.
        /// </summary>
        public const int SE_VULCAN = 55, SE_WHITE_MOON = 56;

        // Fixed-star pseudo body
        public const int SE_FIXSTAR = -10;

        // Calendar flags
        public const int SE_JUL_CAL = 0, SE_GREG_CAL = 1;

        // Flag bits for swe_calc / swe_calc_ut
        public const int SEFLG_JPLEPH = 1, SEFLG_SWIEPH = 2, SEFLG_MOSEPH = 4,
             SEFLG_HELCTR = 8, SEFLG_TRUEPOS = 16, SEFLG_J2000 = 32,
             SEFLG_NONUT = 64, SEFLG_SPEED3 = 128, SEFLG_SPEED = 256,
             SEFLG_NOGDEFL = 512, SEFLG_NOABERR = 1024, SEFLG_EQUATORIAL = 2048,
             SEFLG_XYZ = 4096, SEFLG_RADIANS = 8192, SEFLG_BARYCTR = 16384,
             SEFLG_TOPOCTR = 32768, SEFLG_SIDEREAL = 65536;

        // House cusp/point identifiers
        public const int SE_ASC = 0, SE_MC = 1, SE_ARMC = 2, SE_VERTEX = 3,
             SE_EQUASC = 4, SE_COASC1 = 5, SE_COASC2 = 6, SE_POLASC = 7, SE_NASCMC = 8;

        // Return codes
        public const int OK = 0, ERR = -1;

        // Misc offsets and identifiers
        public const int SE_ECL_NUT = -1, SE_AST_OFFSET = 10000;
        /// <summary>
        /// Asteroid numbers are their catalogue number plus SE_AST_OFFSET, so Hygeia is 10000 + 10
        /// = 10010.
        /// </summary>
        public const int SE_HYGEIA = SE_AST_OFFSET + 10;
        /// <summary>
        /// SE_VULCAN_WESTON has the same value as SE_VULCAN, so passing either name selects the
        /// same body number.
        /// </summary>
        public const int SE_ASTRAEA = SE_AST_OFFSET + 5, SE_VULCAN_WESTON = 55;
        /// <summary>
        /// Sedna resolves to 10000 + 90377 = 100377, which lies far above the planet numbers.
        /// </summary>
        public const int SE_SEDNA = SE_AST_OFFSET + 90377, SE_ERIS = SE_AST_OFFSET + 136199;

        // Ayanamsha modes (sidereal)
        public const int SE_SIDM_FAGAN_BRADLEY = 0, SE_SIDM_LAHIRI = 1, SE_SIDM_DELUCE = 2,
             SE_SIDM_RAMAN = 3, SE_SIDM_USHASHASHI = 4, SE_SIDM_KRISHNAMURTI = 5,
             SE_SIDM_DJWHAL_KHUL = 6, SE_SIDM_USER = 255;

        // Sidereal options bits
        public const int SE_SIDBIT_ECL_T0 = 256, SE_SIDBIT_SSY_PLANE = 512,
             SE_SIDBIT_USER_UT = 1024;

        // Node/apsides method flags
        public const int SE_NODBIT_MEAN = 1, SE_NODBIT_OSCU = 2, SE_NODBIT_OSCU_BAR = 4,
             SE_NODBIT_FOPOINT = 256;

        // Eclipse types and attributes
        public const int SE_ECL_CENTRAL = 1, SE_ECL_NONCENTRAL = 2, SE_ECL_TOTAL = 4,
             SE_ECL_ANNULAR = 8, SE_ECL_PARTIAL = 16, SE_ECL_ANNULAR_TOTAL = 32,
             SE_ECL_HYBRID = SE_ECL_ANNULAR_TOTAL, SE_ECL_PENUMBRAL = 64,
             SE_ECL_ALLTYPES_SOLAR = SE_ECL_CENTRAL | SE_ECL_NONCENTRAL | SE_ECL_TOTAL |
                                          SE_ECL_ANNULAR | SE_ECL_PARTIAL | SE_ECL_ANNULAR_TOTAL,
             SE_ECL_ALLTYPES_LUNAR = SE_ECL_TOTAL | SE_ECL_PARTIAL | SE_ECL_PENUMBRAL,
             SE_ECL_VISIBLE = 128, SE_ECL_MAX_VISIBLE = 256,
             SE_ECL_1ST_VISIBLE = 512, SE_ECL_PARTBEG_VISIBLE = SE_ECL_1ST_VISIBLE,
             SE_ECL_2ND_VISIBLE = 1024, SE_ECL_TOTBEG_VISIBLE = SE_ECL_2ND_VISIBLE,
             SE_ECL_3RD_VISIBLE = 2048, SE_ECL_TOTEND_VISIBLE = SE_ECL_3RD_VISIBLE,
             SE_ECL_4TH_VISIBLE = 4096, SE_ECL_PARTEND_VISIBLE = SE_ECL_4TH_VISIBLE,
             SE_ECL_PENUMBBEG_VISIBLE = 8192, SE_ECL_PENUMBEND_VISIBLE = 16384,
             SE_ECL_ONE_TRY = 32768;
        #endregion

        // ─────────────────────────────────────────────────────────────
        //  Primary API (static P/Invoke methods)
        // ─────────────────────────────────────────────────────────────
        #region Library API

        [DllImport(Dll, CharSet = CharSet.Ansi)]
        public static extern void swe_set_ephe_path(string path);

        /// <summary>
        /// Computes one body at a Universal Time Julian day. The iflag bits are ORed together, so
        /// SEFLG_SWIEPH | SEFLG_SPEED gives 2 | 256 = 258. The six values written to xx are the
        /// position and its speed, and xx must hold at least that many. A negative return signals
        /// an error, with the message placed in serr, so serr needs enough capacity for that text.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi)]
        public static extern int swe_calc_ut(
            double tjd_ut, int ipl, int iflag,
            [Out] double[] xx, StringBuilder serr);

        #region Eclipse routines

        /// <summary>
        /// ifltype filters which eclipse kinds qualify. SE_ECL_ALLTYPES_SOLAR is 1|2|4|8|16|32 =
        /// 63. A nonzero backward value searches toward earlier dates. The found times are written
        /// to tret, which must be long enough for every time slot the native routine fills.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi)]
        public static extern int swe_sol_eclipse_when_glob(
            double tjd_start, int ifl, int ifltype,
            [Out] double[] tret, int backward, StringBuilder serr);

        /// <summary>
        /// Works the same way as the solar search, but SE_ECL_ALLTYPES_LUNAR is 4|16|64 = 84, and
        /// SE_ECL_PENUMBRAL is meaningful here.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi)]
        public static extern int swe_lun_eclipse_when(
            double tjd_start, int ifl, int ifltype,
            [Out] double[] tret, int backward, StringBuilder serr);

        /// <summary>
        /// For a given instant, fills geopos with the geographic point of greatest eclipse and attr
        /// with its attributes. The return value carries the SE_ECL_* bits of the eclipse type.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi)]
        public static extern int swe_sol_eclipse_where(
            double tjd_ut, int ifl,
            [Out] double[] geopos, [Out] double[] attr, StringBuilder serr);

        /// <summary>
        /// Unlike the global search, the observer location is passed in through geopos. It is
        /// marked [In] because the native code only reads it. tret and attr receive local contact
        /// times and attributes.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi)]
        public static extern int swe_sol_eclipse_when_loc(
            double tjd_start, int ifl,
            [In] double[] geopos, [Out] double[] tret, [Out] double[] attr,
            int backward, StringBuilder serr);

        /// <summary>
        /// Describes a lunar eclipse at one instant for the observer at geopos. The returned type
        /// bits can be tested against SE_ECL_TOTAL, SE_ECL_PARTIAL and SE_ECL_PENUMBRAL.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi)]
        public static extern int swe_lun_eclipse_how(
            double tjd_ut, int ifl,
            [In] double[] geopos, [Out] double[] attr, StringBuilder serr);
        #endregion

        /// <summary>
        /// Converts a calendar date and decimal hour to a Julian day number. gregflag takes
        /// SE_GREG_CAL or SE_JUL_CAL. For example, 2000-01-01 at 12.0 h Gregorian gives 2451545.0.
        /// </summary>
        [DllImport(Dll)]
        public static extern double swe_julday(int year, int month, int day, double hour, int gregflag);

        /// <summary>
        /// Inverse of swe_julday. It splits a Julian day into year, month, day and decimal hour
        /// through out parameters, using the same calendar flag.
        /// </summary>
        [DllImport(Dll)]
        public static extern void swe_revjul(double tjd, int gregflag,
                                             out int jyear, out int jmon, out int jday, out double jut);

        /// <summary>
        /// Releases the native library's open ephemeris files and cached state.
        /// </summary>
        [DllImport(Dll)] public static extern void swe_close();
        /// <summary>
        /// Sets the ayanamsha used by later calculations that pass SEFLG_SIDEREAL. A mode such as
        /// SE_SIDM_LAHIRI can be ORed with SE_SIDBIT_* option bits.
        /// </summary>
        [DllImport(Dll)] public static extern void swe_set_sid_mode(int sid_mode, double t0, double ayan_t0);
        /// <summary>
        /// Returns sidereal time for the given UT Julian day, in hours.
        /// </summary>
        [DllImport(Dll)] public static extern double swe_sidtime(double tjd_ut);
        /// <summary>
        /// Returns Delta T, the difference between ephemeris time and UT, as a fraction of a day.
        /// Add it to a UT Julian day to get the tjd_et input that the orbital-element routines
        /// below expect.
        /// </summary>
        [DllImport(Dll)] public static extern double swe_deltat(double tjd_ut);
        /// <summary>
        /// Rotates six values, position and speed, from xpo into xpn by the obliquity eps. Both
        /// arrays need at least six elements.
        /// </summary>
        [DllImport(Dll)] public static extern void swe_cotrans_sp([In] double[] xpo, [Out] double[] xpn, double eps);
        /// <summary>
        /// Stores the observer location used by later calls that pass SEFLG_TOPOCTR.
        /// </summary>
        [DllImport(Dll)] public static extern void swe_set_topo(double geolon, double geolat, double geoalt);

        /// <summary>
        /// The star name is a StringBuilder rather than a string because the native routine can
        /// write the resolved star name back into the same buffer. The buffer therefore needs spare
        /// capacity.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi)]
        public static extern int swe_fixstar2_ut(StringBuilder star, double tjd_ut, int iflag,
                                                  [Out] double[] xx, StringBuilder serr);

        /// <summary>
        /// Writes the name of body ipl into spname, so the caller must size the buffer before the
        /// call.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi)]
        public static extern void swe_get_planet_name(int ipl, StringBuilder spname);

        /// <summary>
        /// method takes SE_NODBIT_* values. Each of the four output arrays receives one point:
        /// ascending node, descending node, perihelion or aphelion.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi)]
        public static extern int swe_nod_aps_ut(double tjd_ut, int ipl, int iflag, int method,
                                                [Out] double[] xnasc, [Out] double[] xndsc,
                                                [Out] double[] xperi, [Out] double[] xaphe,
                                                StringBuilder serr);

        /// <summary>
        /// Takes tjd_et, which is ephemeris time rather than UT, so a UT date needs swe_deltat
        /// added first.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi)]
        public static extern int swe_get_orbital_elements(double tjd_et, int ipl, int iflag,
                                                          [Out] double[] dret, StringBuilder serr);

        /// <summary>
        /// Returns the maximum, minimum and current distance of the body through the three out
        /// parameters.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi)]
        public static extern int swe_orbit_max_min_true_distance(double tjd_et, int ipl, int iflag,
                                                                 out double dmax, out double dmin, out double dtrue,
                                                                 StringBuilder serr);

        /// <summary>
        /// hsys is the house-system letter passed as its character code, for example 'P' cast to
        /// int. ascmc is indexed by the SE_ASC … SE_NASCMC constants, so ascmc[SE_MC] holds the
        /// Midheaven.
        /// </summary>
        [DllImport(Dll)]
        public static extern int swe_houses_ex(double tjd_ut, int iflag, double geolat, double geolon,
                                               int hsys, [Out] double[] cusps, [Out] double[] ascmc);

        /// <summary>
        /// Computes houses from a given ARMC and obliquity instead of a date, so no ephemeris
        /// lookup is needed.
        /// </summary>
        [DllImport(Dll)]
        public static extern int swe_houses_armc(double armc, double geolat, double eps,
                                                 int hsys, [Out] double[] cusps, [Out] double[] ascmc);

        /// <summary>
        /// Private because the returned pointer is ignored, and only the buffer text reaches
        /// callers through SEVersionString.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi)]
        private static extern nint swe_version(StringBuilder svers);

        /// <summary>Version string of the native library.</summary>
        public static string SEVersionString
        {
            get
            {
                // A capacity of 256 gives the native routine room to write the version text. A
                // smaller buffer could be too short for it.
                var buf = new StringBuilder(256);
                swe_version(buf);
                // Prefixes "v" to the raw version text, so a native "2.10" becomes "v2.10".
                return $"v{buf}";
            }
        }
        #endregion
    }
}
