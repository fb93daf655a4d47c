/*
 * Keeps eclipses as one contiguous byte array of 36-byte records, which the lookups treat as
 * sorted by exact-phase time, and answers next or previous eclipse queries against it. Data is
 * loaded from the writable settings folder, the application folder or an embedded resource. When
 * none of these yields bytes, a table covering yearMin to yearMax is built by merging the solar
 * and lunar searches and then written out. Setting eclipsesData recomputes count, jdFirst and
 * jdLast, which every lookup relies on, and records are decoded only when they are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Settings;

namespace RalreVia.Common.Planets
{
    public class TEclipses
    {
        public static readonly int yearMin = -1200;
        public static readonly int yearMax = 2400;

        public byte[] eclipsesData
        {
            get => _eclipsesData;
            set
            {
                _eclipsesData = value ?? Array.Empty<byte>();
                // Integer division drops any trailing partial record; for example, 100 bytes give
                // 2 records.
                count = _eclipsesData.Length / TEclipse.kEclipseDataLen;
                jdFirst = count > 0 ? eclipseAtIndex(0).jdUT_exactPhase : 0;
                jdLast = count > 0 ? eclipseAtIndex(count - 1).jdUT_exactPhase : 0;
            }
        }

        public int count { get; private set; }
        public double jdFirst { get; private set; }
        public double jdLast { get; private set; }

        private static TEclipses? _shared;

        /// <summary>
        /// Created on first access, which runs the constructor's load or its full computation.
        /// </summary>
        public static TEclipses sharedInstance
        {
            get
            {
                return _shared ??= new TEclipses();
            }
        }

        private const string kEclipsesFile = "eclipses.bin";
        private byte[] _eclipsesData = Array.Empty<byte>();

        public TEclipses()
        {
            eclipsesData = LoadEclipsesData();

            if (eclipsesData.Length == 0)
                createEclipseFile();
        }

        /// <summary>
        /// Merges two forward searches into one time-ordered stream. Each pass appends whichever
        /// pending eclipse has the earlier exact phase (the lunar one on a tie) and restarts that
        /// search one day after it. The loop stops at the end year, or when either search returns
        /// time 0.
        /// </summary>
        public void createEclipseFile()
        {
            var bytes = new List<byte>();

            ETDateTime dt = new ETDateTime() { Year = TEclipses.yearMin, Month = 1, Day = 1 };
            double jd = dt.JDGregorian;
            dt.Year = TEclipses.yearMax;
            double jdEnd = dt.JDGregorian;

            double nextEclipseJD = jd;
            var nextSolarEclipse = TEclipse.calcNextEclipseSolarFromStartJD(nextEclipseJD, false);
            var nextLunarEclipse = TEclipse.calcNextEclipseLunarFromStartJD(nextEclipseJD, false);

            while (nextEclipseJD < jdEnd && nextSolarEclipse.jdUT_exactPhase > 0 && nextLunarEclipse.jdUT_exactPhase > 0)
            {
                if (nextSolarEclipse.jdUT_exactPhase < nextLunarEclipse.jdUT_exactPhase)
                {
                    bytes.AddRange(nextSolarEclipse.data());
                    nextEclipseJD = nextSolarEclipse.jdUT_exactPhase + 1.0;
                    nextSolarEclipse = TEclipse.calcNextEclipseSolarFromStartJD(nextEclipseJD, false);
                }
                else
                {
                    bytes.AddRange(nextLunarEclipse.data());
                    nextEclipseJD = nextLunarEclipse.jdUT_exactPhase + 1.0;
                    nextLunarEclipse = TEclipse.calcNextEclipseLunarFromStartJD(nextEclipseJD, false);
                }
            }

            eclipsesData = bytes.ToArray();

            if (eclipsesData.Length == 0)
                return;

            // Write failures are ignored, and the computed table stays in memory for this
            // instance.
            try { File.WriteAllBytes(Path.Combine(SettingsPaths.Root, kEclipsesFile), eclipsesData); }
            catch { }
        }

        /// <summary>
        /// Forward returns the first record at or after jdUT, and -1 at or past the last record.
        /// Backward returns the record just before the one that time matches or falls ahead of,
        /// except that any time at or past the last record gives the last one. With times 10, 20
        /// and 30, jdUT 25 gives 2 forward and 1 backward; jdUT 20 gives 1 and 0.
        /// </summary>
        public int indexOfNextEclipseFromJD(double jdUT, bool backward)
        {
            if (eclipsesData.Length == 0 || count == 0)
                return -1;

            if (jdUT <= jdFirst)
                return backward ? -1 : 0;

            if (jdUT >= jdLast)
                return backward ? count - 1 : -1;

            int index = binarySearch(jdUT);
            if (backward)
                index -= 1;

            if (index < 0 || index >= count)
                return -1;

            return index;
        }

        public TEclipse eclipseAtIndex(int index)
        {
            if (index < 0 || index >= count)
                throw new ArgumentOutOfRangeException(nameof(index));

            // Decodes a new TEclipse on each call, so its details are recomputed on first access.
            return new TEclipse(eclipsesData.AsSpan(index * TEclipse.kEclipseDataLen, TEclipse.kEclipseDataLen));
        }

        public TEclipse? getNextEclipseFromJD(double jdUT, bool backward)
        {
            int index = indexOfNextEclipseFromJD(jdUT, backward);
            if (index < 0)
                return null;

            return eclipseAtIndex(index);
        }

        /// <summary>
        /// An empty type set accepts any eclipse. A rejected eclipse is skipped by searching again
        /// from one day past its exact phase in the search direction, until a match or the end of
        /// the table.
        /// </summary>
        public TEclipse? getNextEclipseFromJD(double jdUT, IReadOnlyCollection<EclipseType> allowedEclipseTypes, bool backward)
        {
            double searchJD = jdUT;

            while (true)
            {
                int index = indexOfNextEclipseFromJD(searchJD, backward);
                if (index < 0)
                    return null;

                var eclipse = eclipseAtIndex(index);
                if (allowedEclipseTypes.Count == 0 || allowedEclipseTypes.Contains(eclipse.type))
                    return eclipse;

                searchJD = eclipse.jdUT_exactPhase + (backward ? -1.0 : 1.0);
            }
        }

        /// <summary>
        /// Returns the index of a record within 1e-9 days of jdUT; otherwise it returns l, the
        /// first record later than jdUT. Each probe decodes one record.
        /// </summary>
        private int binarySearch(double jdUT)
        {
            int l = 0;
            int r = count - 1;

            while (l <= r)
            {
                int m = (l + r) / 2;
                double midJD = eclipseAtIndex(m).jdUT_exactPhase;

                if (Math.Abs(jdUT - midJD) < 1e-9)
                    return m;

                if (jdUT < midJD)
                    r = m - 1;
                else
                    l = m + 1;
            }

            return l;
        }

        /// <summary>
        /// A failed file read falls through to the next source. The resource is matched by name
        /// suffix, and if nothing is found the result is an empty array.
        /// </summary>
        private static byte[] LoadEclipsesData()
        {
            // 1) the writable Data folder (wins if present)
            string writablePath = Path.Combine(SettingsPaths.Root, kEclipsesFile);
            if (File.Exists(writablePath))
            {
                try { return File.ReadAllBytes(writablePath); } catch { }
            }

            // 2) next to the application binaries
            string basePath = Path.Combine(AppContext.BaseDirectory, kEclipsesFile);
            if (File.Exists(basePath))
            {
                try { return File.ReadAllBytes(basePath); } catch { }
            }

            // 3) embedded resource fallback
            var asm = Assembly.GetExecutingAssembly();
            var resName = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(".Planets.Data.eclipses.bin", StringComparison.OrdinalIgnoreCase));

            if (resName != null)
            {
                using var s = asm.GetManifestResourceStream(resName);
                if (s != null)
                {
                    using var ms = new MemoryStream();
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }

            return Array.Empty<byte>();
        }
    }
}
