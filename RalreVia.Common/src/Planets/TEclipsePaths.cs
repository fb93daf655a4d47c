/*
 * Loads the packed eclipse-element file once into a byte array and serves 114-byte records from it
 * by index or by Julian day. The data comes from the settings folder, else the application folder,
 * else an embedded resource; if none is found the array is empty and lookups return -1 or null.
 * getElementsForEclipseNearJD pairs an eclipse from TEclipses with the nearest element record,
 * found by binary search over each record's jdET. EclipseDetails is a separate value type for
 * eclipse timings and positions.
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
    public sealed class TEclipsePaths
    {
        public const string EclipsePathsFile = "eclelms.bin";
        public const int EclipsePathsFileYearMin = -1200;
        public const int EclipsePathsFileYearMax = 2400;
        /// <summary>
        /// Must match TEclipseAndElements.RecordLength; count and slicing assume records follow one
        /// another with no header.
        /// </summary>
        public const int EclipsePathsFileRecordLen = 114;

        private static TEclipsePaths _shared;
        private readonly byte[] _eclipsePathsFileData;

        public static TEclipsePaths sharedInstance
            => _shared ??= new TEclipsePaths();

        /// <summary>
        /// Integer division drops any partial record at the end.
        /// </summary>
        public int count => _eclipsePathsFileData.Length / EclipsePathsFileRecordLen;

        public TEclipsePaths()
        {
            _eclipsePathsFileData = LoadEclipsePathsData();
        }

        /// <summary>
        /// The eclipse search starts one day before jdUT and the element search starts two days
        /// before. A missing or non-solar eclipse yields an empty result. A year outside [-1200,
        /// 2400), or no data, yields the eclipse with unparsed elements, so elementsAreValid is
        /// false. If no record follows, the empty result is reused.
        /// </summary>
        public TEclipseAndElements getElementsForEclipseNearJD(double jdUT)
        {
            var result = new TEclipseAndElements();
            var eclipse = TEclipses.sharedInstance.getNextEclipseFromJD(jdUT - 1.0, false);
            if (eclipse == null || !eclipse.isSolarEclipse)
                return result;

            var eclipseTime = new ETDateTime();
            eclipseTime.setFromJD(eclipse.jdUT_exactPhase);
            if (count <= 0 || eclipseTime.Year < EclipsePathsFileYearMin || eclipseTime.Year >= EclipsePathsFileYearMax)
            {
                result.eclipse = eclipse;
                return result;
            }

            var elements = getNextEclipseElementsFromJD(jdUT - 2.0, false) ?? result;
            elements.eclipse = eclipse;
            return elements;
        }

        public TEclipseAndElements getNextEclipseElementsFromJD(double jdUT, bool backward)
        {
            int index = indexOfNextEclipseElementsFromJD(jdUT, backward);
            if (index < 0)
                return null;
            return eclipseElementsAtIndex(index);
        }

        /// <summary>
        /// backward steps back one record from the search result; -1 covers an empty file and any
        /// index outside [0, count).
        /// </summary>
        public int indexOfNextEclipseElementsFromJD(double jdUT, bool backward)
        {
            if (_eclipsePathsFileData.Length == 0 || count == 0)
                return -1;

            int index = binarySearch(jdUT);
            if (backward)
                index--;

            if (index < 0 || index >= count)
                return -1;
            return index;
        }

        public TEclipseAndElements eclipseElementsAtIndex(int index)
        {
            if (index < 0 || index >= count)
                throw new ArgumentOutOfRangeException(nameof(index));

            return new TEclipseAndElements(_eclipsePathsFileData.AsSpan(index * EclipsePathsFileRecordLen, EclipsePathsFileRecordLen));
        }

        /// <summary>
        /// Returns a record whose jdET lies within 2 days of jdUT, otherwise the insertion point.
        /// Example: with jdET values 100, 200 and 300 and jdUT 250, it probes 200 then 300 and
        /// returns 2; backward would then give 1. Records must be sorted by jdET, and each probe
        /// parses a full record.
        /// </summary>
        private int binarySearch(double jdUT)
        {
            int low = 0;
            int high = count - 1;

            while (low <= high)
            {
                int mid = (low + high) / 2;
                double midJD = eclipseElementsAtIndex(mid).elements.jdET;
                if (Math.Abs(jdUT - midJD) < 2.0)
                    return mid;

                if (jdUT < midJD)
                    high = mid - 1;
                else
                    low = mid + 1;
            }

            return low;
        }

        /// <summary>
        /// A read error on a file is swallowed and the next source is tried; the resource is
        /// matched by a name suffix, ignoring case.
        /// </summary>
        private static byte[] LoadEclipsePathsData()
        {
            string settingsFile = Path.Combine(SettingsPaths.Root, EclipsePathsFile);
            if (File.Exists(settingsFile))
            {
                try
                {
                    return File.ReadAllBytes(settingsFile);
                }
                catch
                {
                }
            }

            string runtimeFile = Path.Combine(AppContext.BaseDirectory, EclipsePathsFile);
            if (File.Exists(runtimeFile))
            {
                try
                {
                    return File.ReadAllBytes(runtimeFile);
                }
                catch
                {
                }
            }

            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".Planets.Data.eclelms.bin", StringComparison.OrdinalIgnoreCase));
            if (resourceName != null)
            {
                using Stream stream = assembly.GetManifestResourceStream(resourceName);
                if (stream != null)
                {
                    using var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }

            return Array.Empty<byte>();
        }
    }

    public struct EclipseDetails
    {
        public double jdUT_maxEclipse;

        public double jdUT_startPartial;
        public double jdUT_endPartial;
        public double jdUT_startTotality;
        public double jdUT_endTotality;
        public double jdUT_startCentrality;
        public double jdUT_endCentrality;
        public double durationSecs;
        public double durationTotalitySecs;

        public double[] xxCelestialMaxTropical;
        public EclipseGeoLocation geoLocationMax;

        /// <summary>
        /// A default struct has a null array, so this allocates the six-element array.
        /// </summary>
        public static EclipseDetails CreateDefault()
            => new()
            {
                xxCelestialMaxTropical = new double[6]
            };
    }
    
}
