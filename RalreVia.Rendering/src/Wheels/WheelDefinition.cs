/*
 * Loads, saves, recolors and picks chart-wheel designs stored as fixed-length binary records in
 * version 1 (962 bytes) or version 2 (2964 bytes) layout. Designs come from a disk file, a stream
 * or a bundled WPF resource, and all of these go through SetFromData, which parses the bytes into
 * wheel and then overwrites its colors from the application defaults. ToData writes the version 2
 * layout in the same field order that ReadV2FromV2Data reads, so the two must change together.
 * Every instance registers itself through a weak reference, so postNeedsColorsReapplied can
 * recolor all live designs and then tell listeners.
 */
namespace RalreVia.Rendering.Wheels
{
    public class WheelDefinition
    {
        /// <summary>
        /// The parsed design record; the Read methods fill it, and ToData and the color methods
        /// read and change it.
        /// </summary>
        public TWheelRecord2 wheel { get; set; } = new TWheelRecord2();
        /// <summary>
        /// Path or identifier the design was loaded from; FromBuiltin stores the bare resource name
        /// here.
        /// </summary>
        public string filename { get; set; } = "";
        /// <summary>
        /// Stored flag only; IsDial also treats a non-360 modulus or certain glyph types as a dial.
        /// </summary>
        public bool isDial { get; set; }

        /// <summary>
        /// Registration happens for every instance, including those made by Clone and the factory
        /// methods, so each one takes part in postNeedsColorsReapplied.
        /// </summary>
        public WheelDefinition()
        {
            lock (_liveDefsLock)
            {
                _liveDefs.Add(new System.WeakReference<WheelDefinition>(this));
            }
        }

        /// <summary>
        /// Raised with a null sender, only after every live instance has been recolored, so
        /// handlers see the new colors.
        /// </summary>
        public static event System.EventHandler? NeedsColorsReapplied;

        /// <summary>
        /// Walks the list from the end so that RemoveAt on a dead entry does not shift the entries
        /// still to be visited.
        /// </summary>
        public static void postNeedsColorsReapplied()
        {
            // Live instances are copied out so the lock is held only for the list walk; recoloring
            // and the event handlers run without it.
            var snapshot = new System.Collections.Generic.List<WheelDefinition>();
            lock (_liveDefsLock)
            {
                for (int i = _liveDefs.Count - 1; i >= 0; i--)
                {
                    if (_liveDefs[i].TryGetTarget(out var def))
                        snapshot.Add(def);
                    else
                        _liveDefs.RemoveAt(i);
                }
            }
            foreach (var def in snapshot)
                def.applyDefaultColors();
            // The event fires once per call, even when no instance is alive.
            NeedsColorsReapplied?.Invoke(null, System.EventArgs.Empty);
        }

        public bool IsDial
        {
            get
            {
                // For example, Degrees of 90 gives |90 − 360| = 270 > 0.001, so the design is a
                // dial; 360.0004 falls inside the tolerance and the glyph check runs.
                bool result = isDial || System.Math.Abs(wheel.Degrees - 360f) > 0.001;
                if (!result)
                {
                    // Only the first ring of the first chart is consulted.
                    short gType = wheel.ZodiacDial[0, 0].GlyphType;
                    result = gType == 4 || gType == 7;
                }
                return result;
            }
        }

        /// <summary>The design runs clockwise when its first zodiac or dial ring is in use and not AntiClock.</summary>
        public bool IsClockwise => wheel.ZodiacDial[0, 0] is { CircleNum: [> 0, > 0], AntiClock: not VBTrue };

        /// <summary>
        /// When the file does not exist, no exception is raised: the returned instance keeps its
        /// default-constructed record, and its colors are not applied.
        /// </summary>
        public static WheelDefinition FromFile(string filenameWithPath)
        {
            // isDial comes from the file name here; PickForChartCount later overwrites it with the
            // caller's choice.
            var def = new WheelDefinition
            {
                filename = filenameWithPath,
                isDial = IsDialFilename(filenameWithPath),
            };
            if (System.IO.File.Exists(filenameWithPath))
                def.SetFromData(System.IO.File.ReadAllBytes(filenameWithPath));
            return def;
        }

        /// <summary>
        /// The caller keeps ownership of stream; it is read to its end but not disposed here.
        /// </summary>
        public static WheelDefinition FromStream(System.IO.Stream stream, string identifier = "")
        {
            var def = new WheelDefinition
            {
                filename = identifier,
                isDial = IsDialFilename(identifier),
            };
            // The whole stream is buffered because SetFromData needs the complete byte array to
            // check its exact length.
            using var ms = new System.IO.MemoryStream();
            stream.CopyTo(ms);
            def.SetFromData(ms.ToArray());
            return def;
        }

        public static WheelDefinition FromBuiltin(string fileName)
        {
            var uri = new System.Uri(
                $"pack://application:,,,/RalreVia.Rendering;component/Wheels/{fileName}",
                System.UriKind.Absolute);
            // A missing resource can show up either as an IOException or as a null result, and
            // both are turned into FileNotFoundException, which PickForChartCount catches.
            System.Windows.Resources.StreamResourceInfo? info;
            try
            {
                info = System.Windows.Application.GetResourceStream(uri);
            }
            catch (System.IO.IOException)
            {
                throw new System.IO.FileNotFoundException(
                    "Bundled wheel resource not found: " + fileName);
            }
            if (info is null)
                throw new System.IO.FileNotFoundException(
                    "Bundled wheel resource not found: " + fileName);
            // The resource stream is disposed once FromStream has copied it into memory.
            using (var stream = info.Stream)
                return FromStream(stream, fileName);
        }

        private static WheelDefinition? _default;
        /// <summary>
        /// Built on first access from the bundled single-chart wheel, then reused: every caller
        /// gets the same instance, so changes made to it are seen by all later callers.
        /// </summary>
        public static WheelDefinition Default => _default ??= FromBuiltin("RalreVia.wh1");

        /// <summary>
        /// Resolution order is the user's configured style, then the numbered built-in name, then
        /// the single-chart built-in, then Default; each name is tried in the user designs folder
        /// before the bundled resources.
        /// </summary>
        public static WheelDefinition PickForChartCount(int chartCount, bool isDial = false)
        {
            // Clamped to 1..4: for example, 0 becomes 1 and 7 becomes 4, which keeps the settings
            // lookup and the numbered fallback names within range.
            if (chartCount < 1) chartCount = 1;
            if (chartCount > 4) chartCount = 4;

            var d = RalreVia.Common.Settings.AppDefaults.shared;
            // For example, isDial false with chartCount 3 reads defWheelStyleTri.
            string userDefault = isDial
                ? (chartCount == 1 ? d.defDialStyleUni
                 : chartCount == 2 ? d.defDialStyleBi
                 : chartCount == 3 ? d.defDialStyleTri
                 : d.defDialStyleQuad)
                : (chartCount == 1 ? d.defWheelStyleUni
                 : chartCount == 2 ? d.defWheelStyleBi
                 : chartCount == 3 ? d.defWheelStyleTri
                 : d.defWheelStyleQuad);

            // For example, isDial true with chartCount 2 gives "RalreVia.di2".
            string hardcodedFallback = isDial
                ? $"RalreVia.di{chartCount}"
                : $"RalreVia.wh{chartCount}";

            foreach (var tryName in new[] { userDefault, hardcodedFallback })
            {
                // An empty or null setting is skipped, so the hardcoded name is tried next.
                if (string.IsNullOrEmpty(tryName))
                    continue;
                var userPath = System.IO.Path.Combine(
                    RalreVia.Common.Settings.SettingsPaths.WheelDesignsFolder, tryName);
                // A file in the user folder takes priority over a bundled design with the same
                // name.
                if (System.IO.File.Exists(userPath))
                {
                    var def = FromFile(userPath);
                    // Set from the argument because the chosen file name may not contain ".di".
                    def.isDial = isDial;
                    return def;
                }
                try
                {
                    var def = FromBuiltin(tryName);
                    def.isDial = isDial;
                    return def;
                }
                catch (System.IO.FileNotFoundException)
                {
                    // Only a missing bundled resource moves on to the next name; any other
                    // exception propagates to the caller.
                    continue;
                }
            }

            // Final fallback: base single chart
            try
            {
                // Reached when neither name exists on disk nor in the bundle.
                var def = FromBuiltin(isDial ? "RalreVia.di1" : "RalreVia.wh1");
                def.isDial = isDial;
                return def;
            }
            catch (System.IO.FileNotFoundException)
            {
                // Default is shared and is returned here without isDial being set.
                return Default;
            }
        }

        private static bool IsDialFilename(string filename)
        {
            // Matches ".di" anywhere in the file name, case-insensitively: "RalreVia.DI3" matches,
            // "RalreVia.wh1" does not, and "x.dials.wh1" also matches.
            return System.IO.Path.GetFileName(filename).Contains(".di", System.StringComparison.OrdinalIgnoreCase);
        }

        public bool HasHousesForWheelChart(int wheelChart)
        {
            // Dials never show houses.
            if (IsDial) return false;
            // The cusp arrays have five chart columns, so indexes outside 0..4 report no houses
            // instead of throwing.
            if (wheelChart < 0 || wheelChart >= 5) return false;
            // Houses count as present when either cusp-line slot of that chart has both circle
            // numbers above zero.
            for (int circle = 0; circle < 2; circle++)
            {
                var line = wheel.CuspLines[circle, wheelChart];
                if (line.CircleNum[0] > 0 && line.CircleNum[1] > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the modulus and rescales the tick and division spacing of every used zodiac/dial
        /// ring to suit it.
        /// </summary>
        public void UpdateDialForModulus(double dialModulus)
        {
            // A zero or negative modulus falls back to a full circle: −5 becomes 360.
            if (dialModulus <= 0) dialModulus = 360.0;
            // Any value other than 360 also makes IsDial return true.
            wheel.Degrees = (float)dialModulus;

            for (int wc = 0; wc < wheel.NumCharts; wc++)
            {
                // Stops at five columns even if NumCharts is larger, because the ring arrays have
                // five chart columns.
                if (wc < 0 || wc >= 5) break;
                for (int circle = 0; circle < 2; circle++)
                {
                    var zd = wheel.ZodiacDial[circle, wc];
                    // Slot 1 is not checked when slot 0 is unused.
                    if (zd.CircleNum[0] == 0 || zd.CircleNum[1] == 0) break;

                    // Each band ends 0.1 above its round value so that 45, 90 and 180 fall into
                    // the finer band even with float rounding; for example, 90 uses the second
                    // band and 120 the third.
                    if (dialModulus <= 45.1)
                    {
                        zd.DivInterval = 5;
                        zd.TickIntLarge = 5;
                        zd.TickIntSmall = 1;
                        zd.TickRatioSmall = 0.25f;
                        zd.TickIntTiny = 2;
                        zd.TickRatioTiny = 0.1f;
                    }
                    else if (dialModulus <= 90.1)
                    {
                        // TickRatioLarge and TickRatioSmall are not assigned in this band, so they
                        // keep their previous values; the first band likewise leaves
                        // TickRatioLarge unchanged.
                        zd.DivInterval = 5;
                        zd.TickIntLarge = 5;
                        zd.TickIntSmall = 1;
                        zd.TickIntTiny = 0;
                        zd.TickRatioTiny = 0f;
                    }
                    else if (dialModulus <= 180.1)
                    {
                        zd.DivInterval = 10;
                        zd.TickIntLarge = 5;
                        zd.TickRatioLarge = 0.4f;
                        zd.TickIntSmall = 1;
                        zd.TickRatioSmall = 0.2f;
                        zd.TickIntTiny = 0;
                        zd.TickRatioTiny = 0f;
                    }
                    else
                    {
                        zd.DivInterval = 30;
                        zd.TickIntLarge = 10;
                        zd.TickRatioLarge = 0.4f;
                        zd.TickIntSmall = 5;
                        zd.TickRatioSmall = 0.2f;
                        zd.TickIntTiny = 0;
                        zd.TickRatioTiny = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Weak references let instances be collected while still listed; dead entries are removed
        /// only in postNeedsColorsReapplied.
        /// </summary>
        private static readonly System.Collections.Generic.List<System.WeakReference<WheelDefinition>> _liveDefs = new();
        private static readonly object _liveDefsLock = new();

        /// <summary>
        /// Flag fields in the data store −1 for true; CircFill, CircVisible and AntiClock are
        /// compared against this value.
        /// </summary>
        private const short VBTrue = -1;

        /// <summary>
        /// Accepts only an exact-size record of a known version; anything else leaves wheel
        /// untouched and skips recoloring.
        /// </summary>
        public void SetFromData(byte[] data)
        {
            // Too short to hold the version field, so the record is ignored.
            if (data.Length < 2)
                return;
            // The first two bytes, read little-endian, select the layout.
            short version = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(data);
            switch (version)
            {
                case 1:
                    // A version 1 record must be exactly 962 bytes long; any other length is
                    // ignored.
                    if (data.Length != 962) return;
                    ReadV2FromV1Data(data);
                    break;
                case 2:
                    // A version 2 record must be exactly 2964 bytes long, which is the size ToData
                    // pads to.
                    if (data.Length != 2964) return;
                    ReadV2FromV2Data(data);
                    break;
                default:
                    return;
            }
            // The colors stored in the data are replaced by the current default scheme on every
            // successful load, including the reload inside Clone.
            applyDefaultColors();
        }

        /// <summary>
        /// Uses the user's saved hue and intensity; postNeedsColorsReapplied calls this on every
        /// live instance.
        /// </summary>
        public void applyDefaultColors()
        {
            var settings = RalreVia.Common.Settings.AppDefaults.shared;
            applyWheelColorsWithHue(
                settings.defWheelTintSchemeHue240,
                settings.defWheelTintSchemeIntensity);
        }

        /// <summary>
        /// Derives two tints of one hue, a deeper one for the house and zodiac rings and a lighter
        /// one for all other filled circles, then sets the line colors.
        /// </summary>
        public void applyWheelColorsWithHue(double hue240, double intensity)
        {
            // Hue is given on a 0..240 scale and converted to 0..1: 120 becomes 0.5.
            double hue = hue240 / 240.0;
            double maxLum = 1.0;
            // With intensity 1 this is (240 − 40) / 240 ≈ 0.833; with intensity 0 it is 1.0.
            double luminance = ((240.0 - 40.0 * intensity) / 240.0);
            int houseCuspColor = HslColor.FromHslPacked(hue, maxLum, luminance);
            int houseNumRingColor = houseCuspColor;
            // The planets ring uses a quarter of that darkening: intensity 1 gives (240 − 10) /
            // 240 ≈ 0.958.
            luminance = ((240.0 - 10.0 * intensity) / 240.0);
            int planetsRingColor = HslColor.FromHslPacked(hue, maxLum, luminance);

            // Order matters: every filled circle first gets the planets tint, and the
            // ring-specific calls after it overwrite the circles those rings use.
            applyColorToAllCircleFills(planetsRingColor);
            applyColorToCuspAnnotRingFills(houseCuspColor);
            applyColorToZodiacDialRingFills(houseCuspColor);
            applyColorToHouseNumRingFills(houseNumRingColor);

            int hourAngleColor = 0x22748D;
            // When the angular-color setting is on, non-angular cusp lines and dial ticks get the
            // same color as the angular lines.
            int planetColor = RalreVia.Common.Settings.AppDefaults.shared.defWheelCuspLinesUseAngularColor
                ? hourAngleColor : 0x37BCE5;
            applyColorToCirclesAndHouseLines(hourAngleColor, planetColor);
        }

        /// <summary>
        /// Only circles whose CircFill flag equals −1 get the color; unfilled circles keep their
        /// stored fill color.
        /// </summary>
        private void applyColorToAllCircleFills(int color)
        {
            for (int circle = 0; circle < wheel.NumCircles; circle++)
            {
                if (wheel.CircFill[circle] == (short)VBTrue)
                    wheel.CircFillColor[circle] = color;
            }
        }

        /// <summary>
        /// Each ring's fill colour goes on the circle named by CircleNum[1]; the zodiac and
        /// house-number helpers below follow the same steps.
        /// </summary>
        private void applyColorToCuspAnnotRingFills(int color)
        {
            for (int wc = 0; wc < wheel.NumCharts; wc++)
            {
                for (int circle = 0; circle < 2; circle++)
                {
                    var zd = wheel.CuspAnnot[circle, wc];
                    // Slot 1 is not checked when slot 0 is unused.
                    if (zd.CircleNum[0] == 0 || zd.CircleNum[1] == 0) break;
                    // CircleNum is 1-based, so a ring with CircleNum[1] = 4 fills circle index 3.
                    int index = zd.CircleNum[1] - 1;
                    // A circle number outside the stored circles is skipped instead of indexing
                    // past the array.
                    if (index < 0 || index >= wheel.CircFill.Length) continue;
                    if (wheel.CircFill[index] == (short)VBTrue)
                        wheel.CircFillColor[index] = color;
                }
            }
        }

        /// <summary>
        /// House-number rings use the same 1-based circle lookup as the cusp annotation rings.
        /// </summary>
        private void applyColorToHouseNumRingFills(int color)
        {
            for (int wc = 0; wc < wheel.NumCharts; wc++)
            {
                for (int circle = 0; circle < 2; circle++)
                {
                    var zd = wheel.HouseNums[circle, wc];
                    if (zd.CircleNum[0] == 0 || zd.CircleNum[1] == 0) break;
                    int index = zd.CircleNum[1] - 1;
                    if (index < 0 || index >= wheel.CircFill.Length) continue;
                    if (wheel.CircFill[index] == (short)VBTrue)
                        wheel.CircFillColor[index] = color;
                }
            }
        }

        /// <summary>
        /// Zodiac/dial rings use the same 1-based circle lookup as the cusp annotation rings.
        /// </summary>
        private void applyColorToZodiacDialRingFills(int color)
        {
            for (int wc = 0; wc < wheel.NumCharts; wc++)
            {
                for (int circle = 0; circle < 2; circle++)
                {
                    var zd = wheel.ZodiacDial[circle, wc];
                    if (zd.CircleNum[0] == 0 || zd.CircleNum[1] == 0) break;
                    int index = zd.CircleNum[1] - 1;
                    if (index < 0 || index >= wheel.CircFill.Length) continue;
                    if (wheel.CircFill[index] == (short)VBTrue)
                        wheel.CircFillColor[index] = color;
                }
            }
        }

        /// <summary>
        /// color goes to visible circle outlines and angular cusp lines; colorOther goes to the
        /// other cusp lines and to the zodiac/dial ticks.
        /// </summary>
        private void applyColorToCirclesAndHouseLines(int color, int colorOther)
        {
            for (int circle = 0; circle < wheel.NumCircles; circle++)
            {
                // Circles whose CircVisible flag is not −1 keep their stored line color.
                if (wheel.CircVisible[circle] == (short)VBTrue)
                    wheel.CircLineColor[circle] = color;
            }
            for (int wc = 0; wc < wheel.NumCharts; wc++)
            {
                for (int circle = 0; circle < 2; circle++)
                {
                    var line = wheel.CuspLines[circle, wc];
                    // Stops at the first unused cusp-line slot of the chart.
                    if (line.CircleNum[0] == 0 || line.CircleNum[1] == 0) break;
                    line.ColorAngular = color;
                    line.ColorOther = colorOther;
                }
                for (int circle = 0; circle < 2; circle++)
                {
                    var zd = wheel.ZodiacDial[circle, wc];
                    // Stops at the first unused zodiac/dial slot of the chart.
                    if (zd.CircleNum[0] == 0 || zd.CircleNum[1] == 0) break;
                    zd.TickColor = colorOther;
                }
            }
        }

        /// <summary>
        /// Reads the version 2 layout front to back from offset 0, including the version field; the
        /// order and counts must match ToData exactly.
        /// </summary>
        private void ReadV2FromV2Data(byte[] data)
        {
            int pos = 0;
            wheel.Version = BR.Int16(data, ref pos);
            wheel.Description = BR.AsciiFixed(data, ref pos, 80);
            wheel.NumCircles = BR.Int16(data, ref pos);
            wheel.NumCharts = BR.Int16(data, ref pos);
            wheel.RadiusPixels = BR.Int16(data, ref pos);
            wheel.ChartHouses = BR.Int16(data, ref pos);
            wheel.OuterFill = BR.Int16(data, ref pos);
            wheel.OuterFillColor = BR.Int32(data, ref pos);
            wheel.PrintThinLines = BR.Int16(data, ref pos);
            wheel.CentreGraphic = BR.AsciiFixed(data, ref pos, 12);
            wheel.GraphicSize = BR.Single(data, ref pos);
            // Version 2 stores 20 entries in every per-circle array.
            int numCircles = 20;
            wheel.CircRad = BR.SingleArray(data, ref pos, numCircles);
            wheel.CircVisible = BR.Int16Array(data, ref pos, numCircles);
            wheel.CircLineStyle = BR.Int16Array(data, ref pos, numCircles);
            wheel.CircLineWidth = BR.Int16Array(data, ref pos, numCircles);
            wheel.CircLineColor = BR.Int32Array(data, ref pos, numCircles);
            wheel.CircFill = BR.Int16Array(data, ref pos, numCircles);
            wheel.CircFillColor = BR.Int32Array(data, ref pos, numCircles);
            // Each ring group is stored with both slots of chart 0 first? No: the outer loop is
            // the slot, so slot 0 of charts 0..4 comes before slot 1 of charts 0..4.
            for (int circle = 0; circle < 2; circle++)
                for (int wc = 0; wc < 5; wc++)
                    wheel.CuspLines[circle, wc] = ReadCuspLines(data, ref pos);
            for (int circle = 0; circle < 2; circle++)
                for (int wc = 0; wc < 5; wc++)
                    wheel.CuspAnnot[circle, wc] = ReadCuspAnnot(data, ref pos);
            for (int circle = 0; circle < 2; circle++)
                for (int wc = 0; wc < 5; wc++)
                    wheel.HouseNums[circle, wc] = ReadHouseNums(data, ref pos);
            for (int circle = 0; circle < 2; circle++)
                for (int wc = 0; wc < 5; wc++)
                    wheel.ZodiacDial[circle, wc] = ReadZodiacDial2(data, ref pos);
            // Extras rings come before the aspectarian, and the planets rings follow it.
            for (int wc = 0; wc < 5; wc++)
                wheel.ExtrasRing[wc] = ReadPlanets(data, ref pos);
            wheel.Aspectarian = ReadAspectarian(data, ref pos);
            for (int wc = 0; wc < 5; wc++)
                wheel.PlanetsRing[wc] = ReadPlanets(data, ref pos);
            // The dial modulus and anchor fields close the record.
            wheel.Degrees = BR.Single(data, ref pos);
            wheel.Anchor = BR.Int16(data, ref pos);
            wheel.AnchorDegrees = BR.Single(data, ref pos);
            wheel.RHSDegMinSwap = BR.Int16(data, ref pos);
        }

        /// <summary>
        /// Converts a version 1 record into the version 2 model; the fields version 1 lacks keep
        /// their current values or get fixed defaults.
        /// </summary>
        private void ReadV2FromV1Data(byte[] data)
        {
            int pos = 0;
            wheel.Version = BR.Int16(data, ref pos);
            wheel.Description = BR.AsciiFixed(data, ref pos, 80);
            wheel.NumCircles = BR.Int16(data, ref pos);
            wheel.NumCharts = BR.Int16(data, ref pos);
            wheel.RadiusPixels = BR.Int16(data, ref pos);
            wheel.ChartHouses = BR.Int16(data, ref pos);
            wheel.OuterFill = BR.Int16(data, ref pos);
            wheel.OuterFillColor = BR.Int32(data, ref pos);
            wheel.PrintThinLines = BR.Int16(data, ref pos);
            wheel.CentreGraphic = BR.AsciiFixed(data, ref pos, 12);
            wheel.GraphicSize = BR.Single(data, ref pos);
            // Version 1 stores 10 entries per circle array.
            const int numCirclesV1 = 10;
            var circRad = BR.SingleArray(data, ref pos, numCirclesV1);
            var circVisible = BR.Int16Array(data, ref pos, numCirclesV1);
            var circLineStyle = BR.Int16Array(data, ref pos, numCirclesV1);
            var circLineWidth = BR.Int16Array(data, ref pos, numCirclesV1);
            var circLineColor = BR.Int32Array(data, ref pos, numCirclesV1);
            var circFill = BR.Int16Array(data, ref pos, numCirclesV1);
            var circFillColor = BR.Int32Array(data, ref pos, numCirclesV1);
            // Only the first 10 entries of each array held by wheel are overwritten; entries
            // 10..19 keep whatever they held before.
            for (int i = 0; i < 10; i++)
            {
                wheel.CircRad[i] = circRad[i];
                wheel.CircVisible[i] = circVisible[i];
                wheel.CircLineStyle[i] = circLineStyle[i];
                wheel.CircLineWidth[i] = circLineWidth[i];
                wheel.CircLineColor[i] = circLineColor[i];
                wheel.CircFill[i] = circFill[i];
                wheel.CircFillColor[i] = circFillColor[i];
            }
            // Version 1 has a single slot per ring group, which is placed at slot 0 of chart 0.
            wheel.CuspLines[0, 0] = ReadCuspLines(data, ref pos);
            wheel.CuspAnnot[0, 0] = ReadCuspAnnot(data, ref pos);
            wheel.HouseNums[0, 0] = ReadHouseNums(data, ref pos);
            // Uses the shorter version 1 dial layout, which has no tiny-tick or zodiac-type
            // fields.
            wheel.ZodiacDial[0, 0] = ReadZodiacDial1(data, ref pos);
            wheel.Aspectarian = ReadAspectarian(data, ref pos);
            for (int wc = 0; wc < 5; wc++)
                wheel.PlanetsRing[wc] = ReadPlanets(data, ref pos);
            for (int wc = 0; wc < 5; wc++)
            {
                for (int circle = 0; circle < 2; circle++)
                {
                    if (circle != 0 && wc != 0)
                    {
                        wheel.CuspLines[circle, wc].CircleNum[circle] = 0;
                        wheel.CuspAnnot[circle, wc].CircleNum[circle] = 0;
                        wheel.HouseNums[circle, wc].CircleNum[circle] = 0;
                        wheel.ZodiacDial[circle, wc].CircleNum[circle] = 0;
                    }
                }
                // Version 1 stores no extras rings, so every extras slot is marked unused.
                wheel.ExtrasRing[wc].CircleNum[0] = 0;
                wheel.ExtrasRing[wc].CircleNum[1] = 0;
            }
            // Version 1 has no modulus or anchor fields; 360 keeps the design out of the dial test
            // that IsDial bases on Degrees.
            wheel.Degrees = 360f;
            wheel.Anchor = 0;
            wheel.AnchorDegrees = 0f;
        }

        /// <summary>
        /// The field order must match WriteCuspLines.
        /// </summary>
        private static TCuspLines ReadCuspLines(byte[] data, ref int pos) => new TCuspLines
        {
            CircleNum = BR.Int16Array(data, ref pos, 2),
            StyleAngular = BR.Int16(data, ref pos),
            StyleOther = BR.Int16(data, ref pos),
            WidthAngular = BR.Int16(data, ref pos),
            WidthOther = BR.Int16(data, ref pos),
            ColorAngular = BR.Int32(data, ref pos),
            ColorOther = BR.Int32(data, ref pos),
            ArrowOn10th = BR.Int16(data, ref pos),
            ArrowOn1st = BR.Int16(data, ref pos),
            ArrowWidth = BR.Single(data, ref pos),
            ArrowLength = BR.Single(data, ref pos),
        };

        /// <summary>
        /// The field order must match WriteCuspAnnot.
        /// </summary>
        private static TCuspAnnot ReadCuspAnnot(byte[] data, ref int pos) => new TCuspAnnot
        {
            CircleNum = BR.Int16Array(data, ref pos, 2),
            CuspStyle = BR.Int16(data, ref pos),
            ShowIntercepted = BR.Int16(data, ref pos),
            TickRatio = BR.SingleArray(data, ref pos, 2),
            GlyphsOn = BR.Int16(data, ref pos),
            GlyphsSize = BR.Single(data, ref pos),
            GlyphsBold = BR.Int16(data, ref pos),
            GlyphsItalic = BR.Int16(data, ref pos),
            DegsOn = BR.Int16(data, ref pos),
            DegsSize = BR.Single(data, ref pos),
            DegsBold = BR.Int16(data, ref pos),
            MinsOn = BR.Int16(data, ref pos),
            MinsSize = BR.Single(data, ref pos),
            MinsBold = BR.Int16(data, ref pos),
        };

        /// <summary>
        /// The field order must match WriteHouseNums.
        /// </summary>
        private static THouseNums ReadHouseNums(byte[] data, ref int pos) => new THouseNums
        {
            CircleNum = BR.Int16Array(data, ref pos, 2),
            PosRatio = BR.Single(data, ref pos),
            NumsSize = BR.Single(data, ref pos),
            NumsBold = BR.Int16(data, ref pos),
        };

        /// <summary>
        /// The field order must match WriteZodiacDial2; ReadZodiacDial1 shares its first twenty
        /// fields.
        /// </summary>
        private static TZodiacDial2 ReadZodiacDial2(byte[] data, ref int pos) => new TZodiacDial2
        {
            CircleNum = BR.Int16Array(data, ref pos, 2),
            GlyphType = BR.Int16(data, ref pos),
            SignFill = BR.Int16(data, ref pos),
            GlyphPos = BR.Single(data, ref pos),
            GlyphsSize = BR.Single(data, ref pos),
            GlyphsBold = BR.Int16(data, ref pos),
            GlyphsItalic = BR.Int16(data, ref pos),
            GlyphExpansion = BR.Single(data, ref pos),
            Dummy1 = BR.Single(data, ref pos),
            ForceSignDividers = BR.Int16(data, ref pos),
            Dummy3 = BR.Single(data, ref pos),
            AntiClock = BR.Int16(data, ref pos),
            DivInterval = BR.Int16(data, ref pos),
            DivTickRatio = BR.Single(data, ref pos),
            TickCircleInner = BR.Int16(data, ref pos),
            TickColor = BR.Int32(data, ref pos),
            TickRatioLarge = BR.Single(data, ref pos),
            TickRatioSmall = BR.Single(data, ref pos),
            TickIntLarge = BR.Int16(data, ref pos),
            TickIntSmall = BR.Int16(data, ref pos),
            TickIntTiny = BR.Int16(data, ref pos),
            TickRatioTiny = BR.Single(data, ref pos),
            ZodiacType = BR.Int16(data, ref pos),
        };

        /// <summary>
        /// Same field order as ReadZodiacDial2 up to TickIntSmall, with fixed values for the three
        /// fields that follow.
        /// </summary>
        private static TZodiacDial2 ReadZodiacDial1(byte[] data, ref int pos) => new TZodiacDial2
        {
            CircleNum = BR.Int16Array(data, ref pos, 2),
            GlyphType = BR.Int16(data, ref pos),
            SignFill = BR.Int16(data, ref pos),
            GlyphPos = BR.Single(data, ref pos),
            GlyphsSize = BR.Single(data, ref pos),
            GlyphsBold = BR.Int16(data, ref pos),
            GlyphsItalic = BR.Int16(data, ref pos),
            GlyphExpansion = BR.Single(data, ref pos),
            Dummy1 = BR.Single(data, ref pos),
            ForceSignDividers = BR.Int16(data, ref pos),
            Dummy3 = BR.Single(data, ref pos),
            AntiClock = BR.Int16(data, ref pos),
            DivInterval = BR.Int16(data, ref pos),
            DivTickRatio = BR.Single(data, ref pos),
            TickCircleInner = BR.Int16(data, ref pos),
            TickColor = BR.Int32(data, ref pos),
            TickRatioLarge = BR.Single(data, ref pos),
            TickRatioSmall = BR.Single(data, ref pos),
            TickIntLarge = BR.Int16(data, ref pos),
            TickIntSmall = BR.Int16(data, ref pos),
            // Version 1 has no tiny-tick fields
            TickIntTiny = 2,
            TickRatioTiny = 0f,
            ZodiacType = 0,
        };

        /// <summary>
        /// Spare is kept as read so that WritePlanets can write it back unchanged.
        /// </summary>
        private static TPlanets ReadPlanets(byte[] data, ref int pos) => new TPlanets
        {
            CircleNum = BR.Int16Array(data, ref pos, 2),
            PosRatio = BR.SingleArray(data, ref pos, 5),
            GlyphsSize = BR.Single(data, ref pos),
            GlyphsBold = BR.Int16(data, ref pos),
            GlyphsItalic = BR.Int16(data, ref pos),
            DegsSize = BR.Single(data, ref pos),
            DegsBold = BR.Int16(data, ref pos),
            MinsSize = BR.Single(data, ref pos),
            TickRatio = BR.SingleArray(data, ref pos, 2),
            TickWidth = BR.Int16(data, ref pos),
            SignsSize = BR.Single(data, ref pos),
            SegmentedTicks = BR.Int16Array(data, ref pos, 2),
            GlyphsAsAbbr = BR.Int16(data, ref pos),
            SignsAsAbbr = BR.Int16(data, ref pos),
            Spare = BR.Bytes(data, ref pos, 12),
        };

        /// <summary>
        /// The field order must match WriteAspectarian.
        /// </summary>
        private static TAspectarian ReadAspectarian(byte[] data, ref int pos) => new TAspectarian
        {
            CircleNum = BR.Int16Array(data, ref pos, 2),
            ChartNum = BR.Int16Array(data, ref pos, 2),
            TickRatio = BR.SingleArray(data, ref pos, 2),
            TickWidth = BR.Int16Array(data, ref pos, 2),
        };

        /// <summary>
        /// Serializes wheel in the version 2 layout that ReadV2FromV2Data reads, so
        /// SetFromData(ToData()) reloads the same design.
        /// </summary>
        public byte[] ToData()
        {
            var o = new System.Collections.Generic.List<byte>(2964);

            // The version field is always written as 2, whatever wheel.Version holds, because the
            // layout below is version 2.
            BW.Int16(o, 2);
            BW.AsciiFixed(o, wheel.Description, 80);
            BW.Int16(o, wheel.NumCircles);
            BW.Int16(o, wheel.NumCharts);
            BW.Int16(o, wheel.RadiusPixels);
            BW.Int16(o, wheel.ChartHouses);
            BW.Int16(o, wheel.OuterFill);
            BW.Int32(o, wheel.OuterFillColor);
            BW.Int16(o, wheel.PrintThinLines);
            BW.AsciiFixed(o, wheel.CentreGraphic, 12);
            BW.Single(o, wheel.GraphicSize);
            int numCircles = 20;
            BW.SingleArray(o, wheel.CircRad, numCircles);
            BW.Int16Array(o, wheel.CircVisible, numCircles);
            BW.Int16Array(o, wheel.CircLineStyle, numCircles);
            BW.Int16Array(o, wheel.CircLineWidth, numCircles);
            BW.Int32Array(o, wheel.CircLineColor, numCircles);
            BW.Int16Array(o, wheel.CircFill, numCircles);
            BW.Int32Array(o, wheel.CircFillColor, numCircles);
            for (int circle = 0; circle < 2; circle++)
                for (int wc = 0; wc < 5; wc++)
                    WriteCuspLines(o, wheel.CuspLines[circle, wc]);
            for (int circle = 0; circle < 2; circle++)
                for (int wc = 0; wc < 5; wc++)
                    WriteCuspAnnot(o, wheel.CuspAnnot[circle, wc]);
            for (int circle = 0; circle < 2; circle++)
                for (int wc = 0; wc < 5; wc++)
                    WriteHouseNums(o, wheel.HouseNums[circle, wc]);
            for (int circle = 0; circle < 2; circle++)
                for (int wc = 0; wc < 5; wc++)
                    WriteZodiacDial2(o, wheel.ZodiacDial[circle, wc]);
            for (int wc = 0; wc < 5; wc++)
                WritePlanets(o, wheel.ExtrasRing[wc]);
            WriteAspectarian(o, wheel.Aspectarian);
            for (int wc = 0; wc < 5; wc++)
                WritePlanets(o, wheel.PlanetsRing[wc]);
            BW.Single(o, wheel.Degrees);
            BW.Int16(o, wheel.Anchor);
            BW.Single(o, wheel.AnchorDegrees);
            BW.Int16(o, wheel.RHSDegMinSwap);

            // Pads with zeros up to 2964 bytes, the exact length SetFromData requires for version
            // 2.
            while (o.Count < 2964)
                o.Add(0);

            return o.ToArray();
        }

        /// <summary>
        /// Any exception during the write is swallowed and reported only as false.
        /// </summary>
        public bool WriteToFile(string filenameWithPath)
        {
            try
            {
                System.IO.File.WriteAllBytes(filenameWithPath, ToData());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies through a serialize-and-reload round trip; because SetFromData reapplies the
        /// default colors, the copy has the current default colors, not the source's colors.
        /// </summary>
        public WheelDefinition Clone()
        {
            var copy = new WheelDefinition();
            copy.SetFromData(ToData());
            // filename and isDial are not part of the binary record, so they are copied
            // separately.
            copy.filename = filename;
            copy.isDial = isDial;
            return copy;
        }

        /// <summary>
        /// Each Write helper mirrors the field order of its matching Read helper.
        /// </summary>
        private static void WriteCuspLines(System.Collections.Generic.List<byte> o, TCuspLines s)
        {
            BW.Int16Array(o, s.CircleNum, 2);
            BW.Int16(o, s.StyleAngular);
            BW.Int16(o, s.StyleOther);
            BW.Int16(o, s.WidthAngular);
            BW.Int16(o, s.WidthOther);
            BW.Int32(o, s.ColorAngular);
            BW.Int32(o, s.ColorOther);
            BW.Int16(o, s.ArrowOn10th);
            BW.Int16(o, s.ArrowOn1st);
            BW.Single(o, s.ArrowWidth);
            BW.Single(o, s.ArrowLength);
        }

        private static void WriteCuspAnnot(System.Collections.Generic.List<byte> o, TCuspAnnot s)
        {
            BW.Int16Array(o, s.CircleNum, 2);
            BW.Int16(o, s.CuspStyle);
            BW.Int16(o, s.ShowIntercepted);
            BW.SingleArray(o, s.TickRatio, 2);
            BW.Int16(o, s.GlyphsOn);
            BW.Single(o, s.GlyphsSize);
            BW.Int16(o, s.GlyphsBold);
            BW.Int16(o, s.GlyphsItalic);
            BW.Int16(o, s.DegsOn);
            BW.Single(o, s.DegsSize);
            BW.Int16(o, s.DegsBold);
            BW.Int16(o, s.MinsOn);
            BW.Single(o, s.MinsSize);
            BW.Int16(o, s.MinsBold);
        }

        private static void WriteHouseNums(System.Collections.Generic.List<byte> o, THouseNums s)
        {
            BW.Int16Array(o, s.CircleNum, 2);
            BW.Single(o, s.PosRatio);
            BW.Single(o, s.NumsSize);
            BW.Int16(o, s.NumsBold);
        }

        private static void WriteZodiacDial2(System.Collections.Generic.List<byte> o, TZodiacDial2 s)
        {
            BW.Int16Array(o, s.CircleNum, 2);
            BW.Int16(o, s.GlyphType);
            BW.Int16(o, s.SignFill);
            BW.Single(o, s.GlyphPos);
            BW.Single(o, s.GlyphsSize);
            BW.Int16(o, s.GlyphsBold);
            BW.Int16(o, s.GlyphsItalic);
            BW.Single(o, s.GlyphExpansion);
            BW.Single(o, s.Dummy1);
            BW.Int16(o, s.ForceSignDividers);
            BW.Single(o, s.Dummy3);
            BW.Int16(o, s.AntiClock);
            BW.Int16(o, s.DivInterval);
            BW.Single(o, s.DivTickRatio);
            BW.Int16(o, s.TickCircleInner);
            BW.Int32(o, s.TickColor);
            BW.Single(o, s.TickRatioLarge);
            BW.Single(o, s.TickRatioSmall);
            BW.Int16(o, s.TickIntLarge);
            BW.Int16(o, s.TickIntSmall);
            BW.Int16(o, s.TickIntTiny);
            BW.Single(o, s.TickRatioTiny);
            BW.Int16(o, s.ZodiacType);
        }

        private static void WritePlanets(System.Collections.Generic.List<byte> o, TPlanets s)
        {
            BW.Int16Array(o, s.CircleNum, 2);
            BW.SingleArray(o, s.PosRatio, 5);
            BW.Single(o, s.GlyphsSize);
            BW.Int16(o, s.GlyphsBold);
            BW.Int16(o, s.GlyphsItalic);
            BW.Single(o, s.DegsSize);
            BW.Int16(o, s.DegsBold);
            BW.Single(o, s.MinsSize);
            BW.SingleArray(o, s.TickRatio, 2);
            BW.Int16(o, s.TickWidth);
            BW.Single(o, s.SignsSize);
            BW.Int16Array(o, s.SegmentedTicks, 2);
            BW.Int16(o, s.GlyphsAsAbbr);
            BW.Int16(o, s.SignsAsAbbr);
            BW.Bytes(o, s.Spare, 12);
        }

        private static void WriteAspectarian(System.Collections.Generic.List<byte> o, TAspectarian s)
        {
            BW.Int16Array(o, s.CircleNum, 2);
            BW.Int16Array(o, s.ChartNum, 2);
            BW.SingleArray(o, s.TickRatio, 2);
            BW.Int16Array(o, s.TickWidth, 2);
        }

        /// <summary>
        /// Lists bundled design names by reading the assembly's compiled WPF resource index for
        /// entries under "wheels/".
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> AvailableBundled
        {
            get
            {
                // Computed once and cached; a missing resource index caches an empty list.
                if (_availableBundled != null)
                    return _availableBundled;

                // The .resources index stores keys lowercased, so restore the canonical case before display.
                var list = new System.Collections.Generic.List<string>();
                var asm = typeof(WheelDefinition).Assembly;
                // WPF-compiled resources sit in the manifest resource "<assembly
                // name>.g.resources".
                string baseName = asm.GetName().Name + ".g.resources";
                using (var stream = asm.GetManifestResourceStream(baseName))
                {
                    if (stream is null)
                    {
                        _availableBundled = list;
                        return list;
                    }
                    using (var reader = new System.Resources.ResourceReader(stream))
                    {
                        foreach (System.Collections.DictionaryEntry entry in reader)
                        {
                            if (entry.Key is not string n)
                                continue;
                            const string prefix = "wheels/";
                            // Keys outside the wheels folder are ignored.
                            if (!n.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                                continue;
                            // For example, "wheels/ralrevia.wh1" becomes "ralrevia.wh1" before its
                            // case is restored.
                            var trimmed = n.Substring(prefix.Length);
                            list.Add(RestoreCanonicalCase(trimmed));
                        }
                    }
                }
                // Sorted case-insensitively so the list order does not depend on which names were
                // restored.
                list.Sort(System.StringComparer.OrdinalIgnoreCase);
                _availableBundled = list;
                return list;
            }
        }

        // Hardcoded mapping of known bundled wheel names.
        // Fallback: return lowercased name unchanged.
        private static string RestoreCanonicalCase(string lowered)
        {
            // For example, "ralrevia.di2" is returned as "RalreVia.di2".
            string[] known = {
                "RalreVia.wh1", "RalreVia.wh2", "RalreVia.wh3", "RalreVia.wh4",
                "RalreVia.di1", "RalreVia.di2", "RalreVia.di3", "RalreVia.di4",
                "RalreViaB.wh3", "RalreViaB.wh4", "RalreViaB.di2", "RalreViaB.di3", "RalreViaB.di4",
                "BiEuro.wh2", "BiInnerAsp.wh2", "BiInterAsp.wh2",
                "DecRuler.wh1", "DecTermsEgyp.wh1", "DecTermsPtol.wh1", "DualHouse.wh2",
                "Euro1.wh1", "Euro2.wh1", "French.wh1",
                "NoHouses.wh1",
                "Quad1.wh4", "Quad2.wh4",
                "SgnRuler.wh1", "TermsEgyp.wh1", "TermsPtol.wh1",
                "TMann.wh1", "TMann.wh2", "TMann.wh3", "TMann.wh4",
                "Transits.wh2",
                "Tri1.wh3", "Tri2.wh3",
                "Uni1.wh1", "Uni2.wh1",
                "localspace.wh1.bin",
            };
            foreach (var k in known)
                if (k.Equals(lowered, System.StringComparison.OrdinalIgnoreCase))
                    return k;
            return lowered;
        }

        /// <summary>
        /// Null until AvailableBundled first runs.
        /// </summary>
        private static System.Collections.Generic.List<string>? _availableBundled;
    }
}
