/*
 * Keeps the list of aspect sets loaded from .asp files in the settings folder, and computes
 * aspects between chart points under a set's orb rules. On construction it first copies bundled
 * .asp resources into that folder, then loads every file found there in name order. Lookups by
 * filename fall back to the Standard.asp set and hand out Clone() results rather than the stored
 * objects. findAspectFromPoint tests longitude aspects, findPllCplFromPoint tests declination
 * parallels, and the other static helpers pick colors and convert orbs to and from text. The
 * static shared instance is created by the type's static initializer, so the file work runs then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalreVia.Common.Colors;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Common.Aspects
{
    public class Aspects
    {
        /// <summary>
        /// reloadAspectSets replaces this list as a whole. After the constructor it holds at least
        /// one entry, but a later reload that finds no readable file leaves it empty.
        /// </summary>
        public List<TAspectSet> aspectFiles { get; set; } = new List<TAspectSet>();

        public Aspects()
        {
            // Copying comes before loading so that a first run already sees the bundled files in
            // the folder.
            copyAspectFilesFromBundleIfNeeded();
            reloadAspectSets();
            // A placeholder set named Standard.asp gives lookups such as standardAspectSet an
            // entry to return when nothing could be loaded.
            if (aspectFiles.Count == 0)
                aspectFiles.Add(new TAspectSet { filename = "Standard.asp" });
        }

        public void reloadAspectSets()
        {
            // The new list is built aside and swapped in at the end. If an exception occurs, the
            // sets read up to that point still replace the old list.
            List<TAspectSet> newAspectSets = new List<TAspectSet>();
            try
            {
                string path = SettingsPaths.Root;
                var files = createArrayWithAspectFilesInPath(path);
                foreach (string f in files)
                {
                    // Files that FromFile cannot turn into a set (null) are skipped.
                    TAspectSet? aspectSet = TAspectSet.FromFile(Path.Combine(path, f));
                    if (aspectSet != null)
                        newAspectSets.Add(aspectSet);
                }
            }
            catch (Exception)
            {
                // ignore
            }
            aspectFiles = newAspectSets;
        }

        /// <summary>
        /// Returns the bare names of *.asp files directly in path, sorted case-insensitively with
        /// the current culture. A missing folder or an enumeration error gives an empty or partial
        /// list instead of an exception.
        /// </summary>
        private static List<string> createArrayWithAspectFilesInPath(string path)
        {
            var filenames = new List<string>();
            try
            {
                if (Directory.Exists(path))
                {
                    foreach (string filename in Directory.EnumerateFiles(path, "*.asp", SearchOption.TopDirectoryOnly))
                        filenames.Add(Path.GetFileName(filename));
                }
            }
            catch (Exception)
            {
                // ignore
            }
            filenames.Sort((a, b) => string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase));
            return filenames;
        }

        /// <summary>
        /// Seeds the settings folder from embedded resources. Into a folder with no .asp file every
        /// bundled .asp is copied; once the folder holds any, only names accepted by
        /// isUndeletableAspectFile are restored. Existing files are never overwritten and a
        /// resource that cannot be opened is skipped, but errors while creating or writing a file
        /// are not caught here.
        /// </summary>
        private static void copyAspectFilesFromBundleIfNeeded()
        {
            string destinationPath = SettingsPaths.Root;
            bool hasAspectFilesInUserDir = createArrayWithAspectFilesInPath(destinationPath).Count > 0;

            foreach (string filename in createArrayWithBundledAspectFiles())
            {
                if (hasAspectFilesInUserDir && !isUndeletableAspectFile(filename))
                    continue;

                string dest = Path.Combine(destinationPath, filename);
                if (File.Exists(dest))
                    continue;

                string resourceName = bundledAspectResourceName(filename);
                using Stream? input = typeof(Aspects).Assembly.GetManifestResourceStream(resourceName);
                if (input == null)
                    continue;
                using var output = File.Create(dest);
                input.CopyTo(output);
            }
        }

        /// <summary>
        /// Lists embedded resources under the Bundled prefix and strips that prefix, so
        /// RalreVia.Common.Aspects.Bundled.Standard.asp becomes Standard.asp. Only names ending in
        /// .asp are kept, sorted the same way as the folder listing.
        /// </summary>
        private static List<string> createArrayWithBundledAspectFiles()
        {
            var names = new List<string>();
            foreach (string resourceName in typeof(Aspects).Assembly.GetManifestResourceNames())
            {
                if (!resourceName.StartsWith("RalreVia.Common.Aspects.Bundled.", StringComparison.OrdinalIgnoreCase))
                    continue;
                string file = resourceName.Substring("RalreVia.Common.Aspects.Bundled.".Length);
                if (file.EndsWith(".asp", StringComparison.OrdinalIgnoreCase))
                    names.Add(file);
            }
            names.Sort((a, b) => string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase));
            return names;
        }

        /// <summary>
        /// Rebuilds the full resource name, undoing the prefix stripping done in
        /// createArrayWithBundledAspectFiles.
        /// </summary>
        private static string bundledAspectResourceName(string aspectFile) =>
            "RalreVia.Common.Aspects.Bundled." + aspectFile;

        /// <summary>
        /// Picks the first set whose filename is Standard.asp in any letter case, otherwise the
        /// first set in the list, and returns a Clone() of it. With an empty list the result is
        /// null despite the non-nullable type.
        /// </summary>
        public TAspectSet standardAspectSet
        {
            get
            {
                TAspectSet? result = null;
                foreach (TAspectSet a in aspectFiles)
                    if (string.Equals(a.filename, "Standard.asp", StringComparison.OrdinalIgnoreCase))
                    {
                        result = a;
                        break;
                    }
                if (result == null)
                    result = aspectFiles.Count > 0 ? aspectFiles[0] : null;
                return result?.Clone() ?? null!;
            }
        }

        /// <summary>
        /// Resolves the filename stored in AppDefaults; an unknown name falls back to
        /// standardAspectSet.
        /// </summary>
        public TAspectSet defaultAspectSet => aspectSetForFilename(AppDefaults.shared.defAspectFile);

        /// <summary>
        /// defaultAspectSet returns a Clone(), so the search depends on TAspectSet.Equals rather
        /// than reference identity; the result is -1 when nothing matches.
        /// </summary>
        public int indexOfDefaultAspectSet => indexOfAspectSet(defaultAspectSet);

        /// <summary>
        /// Matches filenames case-insensitively and returns a Clone() of the first hit.
        /// </summary>
        public TAspectSet aspectSetForFilename(string name)
        {
            foreach (TAspectSet a in aspectFiles)
                if (string.Equals(a.filename, name, StringComparison.OrdinalIgnoreCase))
                    return a.Clone();
            return standardAspectSet;
        }

        public int indexOfAspectSet(TAspectSet aspectSet)
        {
            if (aspectSet == null)
                return -1;
            for (int i = 0; i < aspectFiles.Count; i++)
                if (aspectFiles[i].Equals(aspectSet))
                    return i;
            return -1;
        }

        /// <summary>
        /// Works like aspectSetForFilename but returns the list position, or -1, with no fallback.
        /// </summary>
        public int indexOfAspectSetWithFilename(string filename)
        {
            for (int i = 0; i < aspectFiles.Count; i++)
                if (string.Equals(aspectFiles[i].filename, filename, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        /// <summary>
        /// Uses an exact, case-sensitive comparison, unlike the filename lookups above.
        /// copyAspectFilesFromBundleIfNeeded uses it to decide which bundled files to restore into
        /// a folder that already has .asp files.
        /// </summary>
        public static bool isUndeletableAspectFile(string filenameNoPath) =>
            filenameNoPath == "Standard.asp" || filenameNoPath == "FixedStars.asp" ||
            filenameNoPath == "Eclipses.asp" || filenameNoPath == "MinorsOnly.asp";

        public static Aspects shared { get; set; } = new Aspects();

        public static AspectColorsMode aspectColorsMode { get; set; } = AspectColorsMode.AspectColors_FromAspectFile;

        /// <summary>
        /// Chooses a drawing color in priority order. The all-black mode returns one fixed value
        /// for every aspect, and user aspects keep their own Color. Built-in aspects take the color
        /// for their ID from the current aspect color set in AppDefaults, converted with
        /// LongIntToArgb. Without such a set, the definition's own Color is used.
        /// </summary>
        public static int colorForAspectDefn(TAspectDefn aspectDefn)
        {
            if (aspectColorsMode == AspectColorsMode.AspectColors_AllBlack)
                return -16777216;
            if (aspectDefn.isUserAspect)
                return aspectDefn.Color;
            TColorsAspectSet? set = AppDefaults.shared.currentAspectColors;
            if (set != null)
                return TColorsGenericSet.LongIntToArgb(set.colorForAspect((int)aspectDefn.AspectID));
            return aspectDefn.Color;
        }

        /// <summary>
        /// Gives the default color per built-in aspect ID, grouped by family. Conjunction has its
        /// own value. Opposition, Square, Semisquare, Sesquisquare and Quincunx share one value,
        /// and Trine, Sextile and Semisextile share another. The quintile and septile families have
        /// one each, while the novile and undecagon families and every other ID share the default
        /// value.
        /// </summary>
        public static int colorDefaultForAspectID(TAspectID aspectID)
        {
            int id;
            switch (aspectID)
            {
                case TAspectID.Conjunction: id = -16777216; break;
                case TAspectID.Opposition:
                case TAspectID.Square:
                case TAspectID.Semisquare:
                case TAspectID.Sesquisquare: id = -1428711; break;
                case TAspectID.Trine:
                case TAspectID.Sextile:
                case TAspectID.Semisextile: id = -16776971; break;
                case TAspectID.Quincunx: id = -1428711; break;
                case TAspectID.Quintile:
                case TAspectID.BiQuintile:
                case TAspectID.SemiQuintile:
                case TAspectID.SesquiQuintile: id = -9044995; break;
                case TAspectID.Septile:
                case TAspectID.BiSeptile:
                case TAspectID.TriSeptile: id = -1494024; break;
                case TAspectID.Novile:
                case TAspectID.BiNovile:
                case TAspectID.QuadriNovile: id = -8355712; break;
                case TAspectID.Undecagon:
                case TAspectID.BiUndecagon:
                case TAspectID.TriUndecagon:
                case TAspectID.QuadriUndecagon:
                case TAspectID.QuinqueUndecagon: id = -8355712; break;
                default: id = -8355712; break;
            }
            return id;
        }

        /// <summary>
        /// Maps a whole-sign distance of 0 to 6 signs to an aspect, for the sign-based orb modes.
        /// For example, sign indices 1 and 4 differ by 3, giving Square; indices 1 and 11 differ by
        /// 10, which folds to 2 and gives Sextile.
        /// </summary>
        private static readonly TAspectID[] AspBySign =
        {
            TAspectID.Conjunction, TAspectID.Semisextile, TAspectID.Sextile, TAspectID.Square,
            TAspectID.Trine, TAspectID.Quincunx, TAspectID.Opposition
        };

        /// <summary>
        /// Finds the first enabled longitude aspect between two points and returns it in a
        /// TFoundAspect; anAspectWasFound tells whether one matched, and aspectID is NoAspect when
        /// none did. point1 and point2 supply luminary status and orb ratio indices, while
        /// celestial1 and celestial2 supply positions and motion. toChartFixed treats point 2 as
        /// not moving when deciding whether the aspect is applying.
        /// </summary>
        public static TFoundAspect findAspectFromPoint(
            TChartPointDefinition point1, TChartPointDefinition point2,
            TPointCelestial celestial1, TPointCelestial celestial2,
            TAspectSet aspectSet, TAspChartType chartType, bool toChartFixed)
        {
            var foundAspect = new TFoundAspect { anAspectWasFound = false, isDexter = false };

            // A negative longitude on either point returns no aspect straight away.
            if (celestial1.longitude < 0 || celestial2.longitude < 0)
                return foundAspect;

            float q1 = 1f, q2 = 1f;
            // dlong is point 2's longitude measured forward from point 1, from 0 to 360. It is
            // also kept as the raw angle, and speed is the difference of the two motion rates.
            double dlong = AngleMath.mod360(celestial2.longitude - celestial1.longitude);
            foundAspect.angle = (float)dlong;
            foundAspect.speed = (float)(celestial2.dLongitude - celestial1.dLongitude);

            double d;
            // Flag fields in the set use -1 for set, as IsOn does. With TrueBody set, the
            // separation d is the true angular distance including latitude; otherwise it is the
            // longitude difference folded into 0 to 180.
            if (aspectSet.AspectSetDefn.TrueBody == -1)
            {
                d = AngleMath.AngularSep(celestial1.longitude, celestial1.latitude,
                    celestial2.longitude, celestial2.latitude);
            }
            else
            {
                // For example, longitudes 10 and 300 give dlong 290, so d is 70 and the aspect is
                // marked dexter.
                if (dlong <= 180)
                    d = dlong;
                else
                {
                    d = 360 - dlong;
                    foundAspect.isDexter = true;
                }
                q1 = 1f;
            }

            TAspPlanetType pType = TAspPlanetType.AS_Other;
            TOrbType orbType = (TOrbType)aspectSet.AspectSetDefn.OrbTypes;
            // Luminary orbs apply when either point is a luminary, but only when no orb mode bit
            // is set or orbBySignAlso is set. Otherwise the general orbs are used, unless orb
            // ratios override them below.
            if (aspectSet.AspectSetDefn.OrbTypes == 0 || (orbType & TOrbType.orbBySignAlso) == TOrbType.orbBySignAlso)
            {
                if (point1.isLuminary || point2.isLuminary)
                    pType = TAspPlanetType.AS_Luminary;
            }

            // With orb ratios, every pair uses the luminary orb column, scaled by the points'
            // ratios, which are looked up with 1-based orb point IDs. A set moiety flag adds both
            // ratios (1.0 and 0.5 give 1.5); otherwise a set unidirect flag takes the larger one;
            // with neither flag, point 1's ratio alone applies.
            if ((orbType & TOrbType.orbRatios) == TOrbType.orbRatios)
            {
                pType = TAspPlanetType.AS_Luminary;
                q1 = aspectSet.OrbRatios.Ratio[(int)point1.pointIDForAspectOrbs - 1];
                q2 = aspectSet.OrbRatios.Ratio[(int)point2.pointIDForAspectOrbs - 1];
                if (aspectSet.AspectSetDefn.UseMoeity == -1)
                    q1 += q2;
                else if (aspectSet.AspectSetDefn.UniDirect == -1 && q2 > q1)
                    q1 = q2;
            }

            // In whole-sign mode the aspect comes from the sign distance alone, with no orb limit,
            // and the function returns without running the longitude search below.
            // orbProportionOfMax is not set on this path.
            if ((orbType & TOrbType.orbBySign) == TOrbType.orbBySign)
            {
                int sInd1 = AngleMath.InSign(celestial1.longitude);
                int diff = Math.Abs(AngleMath.InSign(celestial2.longitude) - sInd1);
                if (diff > 6)
                    diff = 12 - diff;
                foundAspect.aspectID = AspBySign[diff];
                TAspectDefn? defn = aspectSet.aspectDefnForID(foundAspect.aspectID);
                // A set without a record for the sign-based aspect reports no aspect.
                if (defn == null)
                {
                    foundAspect.anAspectWasFound = false;
                    foundAspect.aspectID = TAspectID.NoAspect;
                    return foundAspect;
                }
                foundAspect.aspectDefn = defn;
                foundAspect.orbDegs = (float)(d - foundAspect.aspectDefn.Angle);
                float t = (float)(d - foundAspect.aspectDefn.Angle);
                // t follows the same sign convention as q in the loop below and is negated when
                // dlong exceeds 180.
                if (dlong > 180)
                    t = -t;
                // The aspect is applying when "motion is forward" and "t is negative" disagree.
                // With a fixed chart only point 1's motion counts; otherwise the difference of
                // both motions is used.
                if (toChartFixed)
                    foundAspect.isApplying = !((celestial1.dLongitude > 0) == (t < 0));
                else
                    foundAspect.isApplying = !((celestial2.dLongitude - celestial1.dLongitude < 0) == (t < 0));

                // Disabled records, records with no positive natal orb and IDs above 9 are
                // rejected, even though the sign distance named them.
                if (!foundAspect.aspectDefn.IsOn || foundAspect.aspectDefn.hasZeroOrbs || (int)foundAspect.aspectID > 9)
                {
                    foundAspect.anAspectWasFound = false;
                    foundAspect.aspectID = TAspectID.NoAspect;
                }
                else
                    foundAspect.anAspectWasFound = true;
                return foundAspect;
            }

            foundAspect.anAspectWasFound = false;
            // Records are tried in list order and the first one within orb wins, so earlier
            // records take precedence where orbs overlap. On a miss, aspectDefn, orbDegs and
            // isApplying keep the values of the last record tried.
            for (int i = 0; i < aspectSet.AspectRecsLongitude.Count && !foundAspect.anAspectWasFound; i++)
            {
                foundAspect.aspectDefn = aspectSet.AspectRecsLongitude[i];
                foundAspect.aspectID = foundAspect.aspectDefn.AspectID;
                if (!foundAspect.aspectDefn.IsOn)
                    continue;

                // q is the distance from exact. Both orbs are scaled by the ratio multiplier q1,
                // which stays 1 without orb ratios.
                float q = (float)(d - foundAspect.aspectDefn.Angle);
                float orbDegsApp = q1 * foundAspect.aspectDefn.orbForMotionType(TAspMotion.AS_Applying, pType, chartType);
                float orbDegsSep = q1 * foundAspect.aspectDefn.orbForMotionType(TAspMotion.AS_Separating, pType, chartType);

                // A distance outside both the applying and the separating orb cannot match either
                // way, so the record is skipped early.
                if (!(Math.Abs(q) < orbDegsApp || Math.Abs(q) < orbDegsSep))
                    continue;

                // q is negated when dlong exceeds 180, and orbDegs keeps this signed value.
                if (dlong > 180)
                    q = -q;
                // With true-body separation, applying is decided by moving one point on by 1/24 of
                // its longitude and latitude rates, point 1 for a fixed chart and point 2
                // otherwise. The aspect is applying if the distance from exact does not grow.
                if (aspectSet.AspectSetDefn.TrueBody == -1)
                {
                    double d1;
                    if (toChartFixed)
                        d1 = AngleMath.AngularSep(
                            celestial1.longitude + celestial1.dLongitude / 24.0,
                            celestial1.latitude + celestial1.dLatitude / 24.0,
                            celestial2.longitude, celestial2.latitude);
                    else
                        d1 = AngleMath.AngularSep(
                            celestial1.longitude, celestial1.latitude,
                            celestial2.longitude + celestial2.dLongitude / 24.0,
                            celestial2.latitude + celestial2.dLatitude / 24.0);
                    foundAspect.isApplying = Math.Abs(d1 - foundAspect.aspectDefn.Angle) <= Math.Abs(q);
                }
                else if (toChartFixed)
                    foundAspect.isApplying = !((celestial1.dLongitude > 0) == (q < 0));
                else
                    foundAspect.isApplying = !((celestial2.dLongitude - celestial1.dLongitude < 0) == (q < 0));

                foundAspect.orbDegs = q;
                // Only the orb for the chosen motion decides the match. With an applying orb of 8
                // and a separating orb of 6, an applying q of 7 matches with orbProportionOfMax
                // 0.875. A separating q of 7 fails, and the loop tries the next record.
                if (foundAspect.isApplying)
                {
                    foundAspect.anAspectWasFound = Math.Abs(q) < orbDegsApp;
                    foundAspect.orbProportionOfMax = orbDegsApp > 0 ? Math.Abs(q / orbDegsApp) : 0;
                }
                else
                {
                    foundAspect.anAspectWasFound = Math.Abs(q) < orbDegsSep;
                    foundAspect.orbProportionOfMax = orbDegsSep > 0 ? Math.Abs(q / orbDegsSep) : 0;
                }
            }

            // Mode value 4 adds a whole-sign check: the aspect found by orb must also be the one
            // the sign distance gives. For example, a Square found by orb between points whose
            // sign indices differ by 4, which gives Trine, is dropped.
            if (foundAspect.anAspectWasFound && aspectSet.AspectSetDefn.OrbTypes == 4)
            {
                TAspectID aspectID = foundAspect.aspectID;
                int sInd1 = AngleMath.InSign(celestial1.longitude);
                int diff = Math.Abs(AngleMath.InSign(celestial2.longitude) - sInd1);
                if (diff > 6)
                    diff = 12 - diff;
                foundAspect.aspectID = AspBySign[diff];
                TAspectDefn? defn = aspectSet.aspectDefnForID(foundAspect.aspectID);
                if (defn != null)
                    foundAspect.aspectDefn = defn;
                foundAspect.orbDegs = (float)(d - foundAspect.aspectDefn.Angle);
                if (!foundAspect.aspectDefn.IsOn || foundAspect.aspectDefn.hasZeroOrbs ||
                    (int)foundAspect.aspectID > 9 || foundAspect.aspectID != aspectID)
                {
                    foundAspect.anAspectWasFound = false;
                    foundAspect.aspectID = TAspectID.NoAspect;
                }
            }

            // Every path that ends without a match reports NoAspect.
            if (!foundAspect.anAspectWasFound)
                foundAspect.aspectID = TAspectID.NoAspect;
            return foundAspect;
        }

        /// <summary>
        /// Tests two declinations (lat1, lat2) and their rates for a parallel or contraparallel,
        /// using the first two declination records of the set. It returns no aspect at once if
        /// either declination equals -99 or the set has fewer than two such records.
        /// </summary>
        public static TFoundAspect findPllCplFromPoint(
            TChartPointDefinition point1, TChartPointDefinition point2,
            double lat1, double dlat1, double lat2, double dlat2,
            TAspectSet aspectSet, TAspChartType chartType, bool toChartFixed)
        {
            var foundAspect = new TFoundAspect { anAspectWasFound = false, isDexter = false };

            if (lat1 == -99 || lat2 == -99)
                return foundAspect;

            float q1 = 1f, q2 = 1f;
            TAspPlanetType pType = TAspPlanetType.AS_Other;
            // When the lowest orb mode bit is set, orb ratios scale the luminary orbs as in
            // findAspectFromPoint. Otherwise luminary orbs apply whenever either point is a
            // luminary, without checking the other mode bits.
            if ((aspectSet.AspectSetDefn.OrbTypes & 1) == 1)
            {
                pType = TAspPlanetType.AS_Luminary;
                q1 = aspectSet.OrbRatios.Ratio[(int)point1.pointIDForAspectOrbs - 1];
                q2 = aspectSet.OrbRatios.Ratio[(int)point2.pointIDForAspectOrbs - 1];
                if (aspectSet.AspectSetDefn.UseMoeity == -1)
                    q1 += q2;
                else if (aspectSet.AspectSetDefn.UniDirect == -1 && q2 > q1)
                    q1 = q2;
            }
            else if (point1.isLuminary || point2.isLuminary)
                pType = TAspPlanetType.AS_Luminary;

            if (aspectSet.AspectRecsDeclination.Count < 2)
                return foundAspect;

            // Same signs mean parallel (record 0). Opposite signs mean contraparallel (record 1),
            // and point 2's declination and rate are mirrored so both cases measure the same
            // distance. Sgn gives 0 for zero, so a zero declination paired with a nonzero one
            // takes the contraparallel branch, while two zeros count as parallel.
            if (Sgn((float)lat2) == Sgn((float)lat1))
            {
                foundAspect.aspectID = TAspectID.Parallel;
                foundAspect.aspectDefn = aspectSet.AspectRecsDeclination[0];
            }
            else
            {
                foundAspect.aspectID = TAspectID.CParallel;
                foundAspect.aspectDefn = aspectSet.AspectRecsDeclination[1];
                lat2 = -lat2;
                dlat2 = -dlat2;
            }

            float orbDegsApp = q1 * foundAspect.aspectDefn.orbForMotionType(TAspMotion.AS_Applying, pType, chartType);
            float orbDegsSep = q1 * foundAspect.aspectDefn.orbForMotionType(TAspMotion.AS_Separating, pType, chartType);
            // A fixed chart freezes point 2, so only point 1's rate enters the applying test.
            if (toChartFixed)
                dlat2 = 0;

            // For example, lat1 10 and lat2 12 give orbDegs -2. With rates 0.5 and 0, dorb is
            // -0.5; the signs agree, so the aspect is applying as point 1 climbs toward 12.
            foundAspect.orbDegs = (float)(-(lat2 - lat1));
            double dorb = dlat2 - dlat1;
            foundAspect.isApplying = Sgn(foundAspect.orbDegs) == Sgn((float)dorb);
            // These orb limits are inclusive, unlike the strict comparisons in
            // findAspectFromPoint.
            if (foundAspect.isApplying && Math.Abs(foundAspect.orbDegs) <= orbDegsApp)
            {
                foundAspect.anAspectWasFound = true;
                foundAspect.orbProportionOfMax = Math.Abs(foundAspect.orbDegs / orbDegsApp);
            }
            else if (!foundAspect.isApplying && Math.Abs(foundAspect.orbDegs) <= orbDegsSep)
            {
                foundAspect.anAspectWasFound = true;
                foundAspect.orbProportionOfMax = Math.Abs(foundAspect.orbDegs / orbDegsSep);
            }
            // A disabled record is discarded only after the orb test, so orbDegs and isApplying
            // are still filled in.
            if (!foundAspect.aspectDefn.IsOn)
                foundAspect.anAspectWasFound = false;
            if (!foundAspect.anAspectWasFound)
                foundAspect.aspectID = TAspectID.NoAspect;
            return foundAspect;
        }

        /// <summary>
        /// Formats the absolute orb as degrees, then A or S for applying or separating, then
        /// minutes and optionally seconds, each with two digits. With AngleMath giving 3 degrees
        /// and 30 minutes and minutesOnly set, an applying orb prints as 03°A30'. When useAstroFont
        /// is set, glyph 165 replaces the degree sign.
        /// </summary>
        public static string orbAsText(TFoundAspect foundAspect, bool useAstroFont, bool minutesOnly)
        {
            float orbAsFloat = Math.Abs(foundAspect.orbDegs);
            int degrees = AngleMath.DegreeOfAngle(orbAsFloat);
            int mins = AngleMath.MinuteOfDegree(orbAsFloat);
            int secs = AngleMath.SecondOfDegree(orbAsFloat);
            string deg = useAstroFont ? GlyphHelper.StringFromGlyphAsChar(165) : "°";
            string orbDegreesString = $"{degrees:D2}{deg}";
            string orbMinsString = $"{mins:D2}'";
            string orbSecsString = minutesOnly ? "" : $"{secs:D2}''";
            string apOrSepChar = foundAspect.isApplying ? "A" : "S";
            return orbDegreesString + apOrSepChar + orbMinsString + orbSecsString;
        }

        /// <summary>
        /// Returns 1, -1 or 0; NaN gives 0 because both comparisons fail.
        /// </summary>
        private static int Sgn(float val)
        {
            if (val > 0)
                return 1;
            if (val < 0)
                return -1;
            return 0;
        }

        /// <summary>
        /// Builds compact orb text: whole degrees, A or S, then two-digit minutes. Half an
        /// arc-second is added before truncating, so values just under a whole minute round up; for
        /// example, 2.9999999 becomes 3.000138... and prints as 3A00 when applying.
        /// </summary>
        public static string orbAsString(double orb, bool isApplying)
        {
            string s = isApplying ? "A" : "S";
            double d = Math.Abs(orb);
            if (d < 0)
                s = "S";
            double dlim = d + 0.5 / 3600.0;
            int deg = (int)Math.Truncate(dlim);
            int min = (int)Math.Truncate((dlim - deg) * 60.0);
            return $"{deg}{s}{min:D2}";
        }

        /// <summary>
        /// Only Conjunction and Opposition are changed; every other name is returned as given.
        /// </summary>
        public static string aspectNameAsVerb(string aspectNameAsNoun)
        {
            if (aspectNameAsNoun == "Conjunction")
                return "Conjunct";
            if (aspectNameAsNoun == "Opposition")
                return "Opposite";
            return aspectNameAsNoun;
        }

        /// <summary>
        /// Parses an orb typed either as decimal degrees or as up to three degree, minute and
        /// second fields. Separator characters become spaces, and fields are runs of non-space
        /// characters stored from index 1. One field is read as a decimal, so 2.5 gives 2.5. Two or
        /// three fields are read as integers, so 2°30'15" gives 2 + 30/60 + 15/3600 = 2.5041... and
        /// 2.5 30 reads as 2 degrees 30 minutes. A fourth field is ignored, and empty input gives
        /// 0.
        /// </summary>
        public static double orbFromString(string value)
        {
            value = value.Trim().ToUpperInvariant();
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
                sb.Append("°:/\\,;@'\"".IndexOf(c) >= 0 ? ' ' : c);
            value = sb.ToString();
            var fieldStart = new int[4];
            var fieldEnd = new int[4];
            int numFields = 0;
            char prevChr = ' ';
            for (int i = 0; i < value.Length; i++)
            {
                char chr = value[i];
                if (prevChr == ' ' && chr != ' ')
                {
                    numFields++;
                    if (numFields > 3)
                        break;
                    fieldStart[numFields] = i;
                }
                // A field ends just before the next space, or at the last character when the
                // string ends inside a field.
                if (prevChr != ' ' || i == value.Length - 1)
                {
                    if (chr == ' ')
                        fieldEnd[numFields] = i - 1;
                    else if (i == value.Length - 1)
                        fieldEnd[numFields] = i;
                }
                prevChr = chr;
            }
            int degrees = 0, mins = 0, secs = 0;
            if (numFields > 0)
            {
                string s1 = value.Substring(fieldStart[1], fieldEnd[1] - fieldStart[1] + 1);
                if (numFields == 1)
                    return ParseDoubleOrZero(s1);
                degrees = ParseIntOrZero(s1);
            }
            if (numFields > 1)
                mins = ParseIntOrZero(value.Substring(fieldStart[2], fieldEnd[2] - fieldStart[2] + 1));
            if (numFields > 2)
                secs = ParseIntOrZero(value.Substring(fieldStart[3], fieldEnd[3] - fieldStart[3] + 1));
            return degrees + mins / 60.0 + secs / 3600.0;
        }

        /// <summary>
        /// Reads an optional sign and the leading digits and ignores the rest, so 12abc gives 12.
        /// No digits, or a value outside the int range, gives 0.
        /// </summary>
        private static int ParseIntOrZero(string s)
        {
            int i = 0;
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            int start = i;
            if (i < s.Length && (s[i] == '-' || s[i] == '+'))
                i++;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9')
                i++;
            if (!int.TryParse(s.Substring(start, i - start),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out int v))
                return 0;
            return v;
        }

        /// <summary>
        /// Does the same prefix scan as ParseIntOrZero but allows one decimal point, so 1.2.3 reads
        /// as 1.2 and .5 reads as 0.5. Exponents are not taken, and a failed parse gives 0.
        /// </summary>
        private static double ParseDoubleOrZero(string s)
        {
            int i = 0;
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            int start = i;
            if (i < s.Length && (s[i] == '-' || s[i] == '+'))
                i++;
            bool hadDot = false;
            while (i < s.Length && ((s[i] >= '0' && s[i] <= '9') || (s[i] == '.' && !hadDot)))
            {
                if (s[i] == '.') hadDot = true;
                i++;
            }
            if (!double.TryParse(s.Substring(start, i - start),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double v))
                return 0;
            return v;
        }
    }
}
