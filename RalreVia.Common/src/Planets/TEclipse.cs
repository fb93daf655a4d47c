/*
 * Finds solar and lunar eclipses through the Swiss Ephemeris and stores each one as a fixed
 * 36-byte little-endian record. The two static search methods run the library's eclipse search and
 * map the returned flag bits to an EclipseType. They then fill an EclipseDetails with contact
 * times, durations and positions, and set the record fields from a lunation search and the eclipse
 * attributes. A record decoded from bytes holds only the six serialized fields, so its details are
 * rebuilt on first read by repeating the search from one day before the stored exact-phase time.
 */
using System;
using System.Buffers.Binary;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Settings;
using RalreVia.SwissEph;

namespace RalreVia.Common.Planets
{
    public class TEclipse
    {
        /// <summary>
        /// Size of one record: an 8-byte type, three 8-byte doubles and two 2-byte shorts. Record n
        /// starts at byte n * 36, so index 3 begins at byte 108.
        /// </summary>
        public const int kEclipseDataLen = 36;

        public int dataLength { get; set; } = kEclipseDataLen;
        public int aspectsCount { get; set; } = -1;
        public  EclipseType type { get; set; }
        public double jdUT_exactPhase { get; set; }
        public double longitudeTropicalExactPhase { get; set; }
        public double magnitude { get; set; }
        public short sarosCycle { get; set; }
        public short sarosCycleMember { get; set; }

        /// <summary>
        /// The getter runs the matching search once, starting one day before jdUT_exactPhase, and
        /// keeps that result's details. The setter marks details as present so no search follows,
        /// and it makes sure the position array has six elements.
        /// </summary>
        public EclipseDetails details
        {
            get
            {
                if (!_detailsCalculated)
                {
                    TEclipse e;
                    if (isSolarEclipse)
                    {
                        e = calcNextEclipseSolarFromStartJD(jdUT_exactPhase - 1, false);
                    }
                    else
                    {
                        e = calcNextEclipseLunarFromStartJD(jdUT_exactPhase - 1, false);
                    }
                    _details = e.detailsWithoutCalculationCheck();
                    _detailsCalculated = true;
                }
                return _details;
            }
            set
            {
                _details = value;
                if (_details.xxCelestialMaxTropical == null)
                    _details.xxCelestialMaxTropical = new double[6];
                _detailsCalculated = true;
            }
        }

        // private:
        private EclipseDetails _details = EclipseDetails.CreateDefault();
        /// <summary>
        /// False after the default or byte constructor; true once details are computed or assigned.
        /// </summary>
        private bool _detailsCalculated;

        // methods:
        public TEclipse() { }

        public TEclipse(byte[] data)
            : this(data.AsSpan())
        {
        }

        /// <summary>
        /// Decodes the layout written by data(). Bytes past the first 36 are ignored, and the
        /// 64-bit type value is cast directly to EclipseType.
        /// </summary>
        public TEclipse(ReadOnlySpan<byte> data)
        {
            if (data.Length < kEclipseDataLen)
            {
                throw new ArgumentException("Eclipse data record is too short.", nameof(data));
            }

            dataLength = kEclipseDataLen;
            type = (EclipseType)BinaryPrimitives.ReadInt64LittleEndian(data.Slice(0, 8));
            jdUT_exactPhase = BinaryPrimitives.ReadDoubleLittleEndian(data.Slice(8, 8));
            longitudeTropicalExactPhase = BinaryPrimitives.ReadDoubleLittleEndian(data.Slice(16, 8));
            magnitude = BinaryPrimitives.ReadDoubleLittleEndian(data.Slice(24, 8));
            sarosCycle = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(32, 2));
            sarosCycleMember = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(34, 2));
            aspectsCount = -1;
            _details = EclipseDetails.CreateDefault();
        }

        /// <summary>
        /// Uses the same offsets and byte order as the span constructor. Details, aspectsCount and
        /// dataLength are not stored, so they return to their defaults after a round trip.
        /// </summary>
        public byte[] data()
        {
            var bytes = new byte[kEclipseDataLen];

            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(0, 8), (long)type);
            BinaryPrimitives.WriteDoubleLittleEndian(bytes.AsSpan(8, 8), jdUT_exactPhase);
            BinaryPrimitives.WriteDoubleLittleEndian(bytes.AsSpan(16, 8), longitudeTropicalExactPhase);
            BinaryPrimitives.WriteDoubleLittleEndian(bytes.AsSpan(24, 8), magnitude);
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(32, 2), sarosCycle);
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(34, 2), sarosCycleMember);

            return bytes;
        }

        public static TEclipse eclipseFromData(byte[] data) => new TEclipse(data);

        public EclipseDetails detailsWithoutCalculationCheck() => _details;

        /// <summary>
        /// If the library reports an error, the returned object keeps its defaults, with
        /// jdUT_exactPhase at 0. The table builder treats that value as the end of the search.
        /// </summary>
        public static TEclipse calcNextEclipseSolarFromStartJD(double jdUT, bool backward)
        {
            var eclipse = new TEclipse();
            var tret = new double[10];
            var serr = new System.Text.StringBuilder(256);
            int ifltype = 63;

            int iflag = Swe.swe_sol_eclipse_when_glob(jdUT, 0, ifltype, tret, backward ? 1 : 0, serr);
            if (iflag == -1)
            {
                return eclipse;
            }

            // The bits are tested in this order, so the first set bit decides the type; if none is
            // set, type keeps its default.
            if ((iflag & 4) != 0)
            {
                eclipse.type = EclipseType.EclipseSolar_Total;
            }
            else if ((iflag & 8) != 0)
            {
                eclipse.type = EclipseType.EclipseSolar_Annular;
            }
            else if ((iflag & 32) != 0)
            {
                eclipse.type = EclipseType.EclipseSolar_Hybrid;
            }
            else if ((iflag & 16) != 0)
            {
                eclipse.type = EclipseType.EclipseSolar_Partial;
            }

            var details = EclipseDetails.CreateDefault();

            details.jdUT_maxEclipse = tret[0];
            details.jdUT_startPartial = tret[2];
            details.jdUT_endPartial = tret[3];
            details.jdUT_startTotality = tret[4];
            details.jdUT_endTotality = tret[5];
            details.jdUT_startCentrality = tret[6];
            details.jdUT_endCentrality = tret[7];
            // Julian-day differences are in days, so multiplying by 86400 gives seconds; for
            // example, 0.05 days becomes 4320 s.
            details.durationSecs = (tret[3] - tret[2]) * 86400.0;
            if (eclipse.type != EclipseType.EclipseSolar_Partial)
            {
                details.durationTotalitySecs = (tret[5] - tret[4]) * 86400.0;
            }

            // The stored exact-phase time and longitude come from the lunation search (angle 0.0
            // here, 180.0 in the lunar method) started a day before maximum, not from the eclipse
            // maximum itself. The eclipse table is ordered and searched by this time.
            var nextSun = TChartPoints.calcNextLunationFromJDUT(details.jdUT_maxEclipse - 1, 0.0, false);
            eclipse.jdUT_exactPhase = nextSun.JDUT;
            eclipse.longitudeTropicalExactPhase = nextSun.xxCelestial[0];

            var xxMax = new double[6];
            if (Swe.swe_calc_ut(tret[0], 0, 0, xxMax, serr) != -1)
            {
                Array.Copy(xxMax, details.xxCelestialMaxTropical, 6);
            }

            var geopos = new double[10];
            var attr = new double[20];
            iflag = Swe.swe_sol_eclipse_where(tret[0], 0, geopos, attr, serr);
            if (iflag != -1)
            {
                // The longitude is stored with the sign of geopos[0] reversed.
                details.geoLocationMax = new EclipseGeoLocation { latitude = geopos[1], longitude = -geopos[0] };
            }

            if (eclipse.type != EclipseType.EclipseSolar_Partial)
            {
                // Searches from the position that the previous call just wrote into geopos. This
                // call overwrites tret and attr, but details already hold the global times, so
                // only durationTotalitySecs changes, now taken from tret[2] and tret[3].
                iflag = Swe.swe_sol_eclipse_when_loc(tret[0] - 1, 0, geopos, tret, attr, 0, serr);
                if (iflag != -1)
                {
                    details.durationTotalitySecs = (tret[3] - tret[2]) * 86400.0;
                }
            }

            // attr holds whatever the where call or the local search wrote last.
            applySarosAndMagnitude(eclipse, attr);

            eclipse.details = details;
            return eclipse;
        }

        public static readonly string[] eclipseTypeName = new string[]
        {
            "Solar Total",
            "Solar Annular",
            "Solar Hybrid",
            "Solar Partial",
            "Lunar Total",
            "Lunar Partial",
            "Lunar Penumbral"
        };

        /// <summary>
        /// Works like the solar search, with the same behavior on failure, but the exact phase
        /// comes from the lunation at angle 180.
        /// </summary>
        public static TEclipse calcNextEclipseLunarFromStartJD(double jdUT, bool backward)
        {
            var eclipse = new TEclipse();
            var tret = new double[10];
            var serr = new System.Text.StringBuilder(256);
            int ifltype = 84;

            int iflag = Swe.swe_lun_eclipse_when(jdUT, 0, ifltype, tret, backward ? 1 : 0, serr);
            if (iflag == -1)
            {
                return eclipse;
            }

            if ((iflag & 4) != 0)
            {
                eclipse.type = EclipseType.EclipseLunar_Total;
            }
            else if ((iflag & 16) != 0)
            {
                eclipse.type = EclipseType.EclipseLunar_Partial;
            }
            else if ((iflag & 64) != 0)
            {
                eclipse.type = EclipseType.EclipseLunar_Penumbral;
            }

            var details = EclipseDetails.CreateDefault();

            details.jdUT_maxEclipse = tret[0];
            details.jdUT_startPartial = tret[2];
            details.jdUT_endPartial = tret[3];
            details.jdUT_startTotality = tret[4];
            details.jdUT_endTotality = tret[5];
            details.durationSecs = (tret[3] - tret[2]) * 86400.0;

            if (eclipse.type == EclipseType.EclipseLunar_Total)
            {
                details.durationTotalitySecs = (tret[5] - tret[4]) * 86400.0;
            }

            var nextSun = TChartPoints.calcNextLunationFromJDUT(details.jdUT_maxEclipse - 1, 180.0, false);
            eclipse.jdUT_exactPhase = nextSun.JDUT;
            eclipse.longitudeTropicalExactPhase = nextSun.xxCelestial[0];

            var xxMax = new double[6];
            if (Swe.swe_calc_ut(tret[0], 1, 0, xxMax, serr) != -1)
            {
                Array.Copy(xxMax, details.xxCelestialMaxTropical, 6);
            }

            // Turns the Moon position at maximum into a ground point. Sidereal time in hours times
            // 15 gives degrees; that is subtracted from the first entry, wrapped and negated for
            // longitude, and the second entry becomes latitude.
            Swe.swe_calc_ut(tret[0], 1, 2048, xxMax, serr);
            double moonMaxDec = xxMax[1];
            double moonMaxRa = AngleMath.range180(xxMax[0] - Swe.swe_sidtime(tret[0]) * 15);
            details.geoLocationMax = new EclipseGeoLocation { latitude = moonMaxDec, longitude = -moonMaxRa };

            var planetRA = new double[] { moonMaxRa, moonMaxDec, 0.0 };
            var attr = new double[20];
            // Saros and magnitude are set only when this call succeeds; otherwise all three stay
            // 0.
            iflag = Swe.swe_lun_eclipse_how(tret[0], 0, planetRA, attr, serr);
            if (iflag != -1)
            {
                applySarosAndMagnitude(eclipse, attr);
            }

            eclipse.details = details;
            return eclipse;
        }

        /// <summary>
        /// Reads magnitude from attr[8], and the saros series and member from attr[9] and attr[10],
        /// rounded. A negative value or a short array gives -1 for the saros fields and 0.0 for
        /// magnitude.
        /// </summary>
        private static void applySarosAndMagnitude(TEclipse eclipse, double[] attr)
        {
            eclipse.magnitude = attr.Length > 8 ? attr[8] : 0.0;
            eclipse.sarosCycle = attr.Length > 9 && attr[9] >= 0 ? (short)Math.Round(attr[9]) : (short)-1;
            eclipse.sarosCycleMember = attr.Length > 10 && attr[10] >= 0 ? (short)Math.Round(attr[10]) : (short)-1;
        }

        public bool isSolarEclipse
        {
            get
            {
                var t = type;
                return t == EclipseType.EclipseSolar_Total ||
                       t == EclipseType.EclipseSolar_Annular ||
                       t == EclipseType.EclipseSolar_Hybrid ||
                       t == EclipseType.EclipseSolar_Partial;
            }
        }

        /// <summary>
        /// Any type that is not partial or penumbral counts, so annular and hybrid solar eclipses
        /// also return true.
        /// </summary>
        public bool isTotalEclipse
        {
            get
            {
                var t = type;
                return t != EclipseType.EclipseSolar_Partial &&
                       t != EclipseType.EclipseLunar_Partial &&
                       t != EclipseType.EclipseLunar_Penumbral;
            }
        }
    }
}
