/*
 * Parses one 114-byte little-endian eclipse record into a BesselianElements instance and uses
 * those coefficients to compute points on an eclipse path. eclipsePathLatFromLon solves for the
 * latitude reached at a given longitude by iterating on time and latitude together, and returns
 * -99 when it fails. pathsEdgeBetween calls it repeatedly, bisecting a longitude span to find
 * where solutions stop. The parsing never sets the eclipse property.
 */
using System;
using System.Buffers.Binary;

namespace RalreVia.Common.Planets
{
    public sealed class TEclipseAndElements
    {
        private const int RecordLength = 114;

        public TEclipse eclipse { get; set; }

        /// <summary>
        /// Default elements have day 0, and a record of the wrong length leaves them unset, so day
        /// &gt; 0 marks a successful parse.
        /// </summary>
        public bool elementsAreValid
            => elements.day > 0;

        public BesselianElements elements { get; } = new();

        public TEclipseAndElements()
        {
        }

        public TEclipseAndElements(ReadOnlySpan<byte> data)
            => SetFromMeeusFileRecordData(data);

        /// <summary>
        /// Input of the wrong length returns early and leaves earlier values in place. The field
        /// widths add up to exactly 114 bytes: three int16 (6 bytes), 10 skipped (offset 16), a
        /// double (offset 24), 4 skipped (offset 28), int16 t0 (offset 30), then 21 four-byte
        /// floats (84 bytes) for x, y, d, m, l1, l2 and tanf.
        /// </summary>
        public void SetFromMeeusFileRecordData(ReadOnlySpan<byte> data)
        {
            if (data.Length != RecordLength)
                return;

            int offset = 0;
            elements.year = ReadInt16(data, ref offset);
            elements.month = ReadInt16(data, ref offset);
            elements.day = ReadInt16(data, ref offset);
            offset += 10;
            elements.jdET = ReadDouble(data, ref offset);
            offset += 4;
            elements.t0 = ReadInt16(data, ref offset);
            for (int i = 0; i <= 3; i++) elements.x[i] = ReadSingle(data, ref offset);
            for (int i = 0; i <= 3; i++) elements.y[i] = ReadSingle(data, ref offset);
            for (int i = 0; i <= 2; i++) elements.d[i] = ReadSingle(data, ref offset);
            for (int i = 0; i <= 1; i++) elements.m[i] = ReadSingle(data, ref offset);
            for (int i = 0; i <= 2; i++) elements.l1[i] = ReadSingle(data, ref offset);
            for (int i = 0; i <= 2; i++) elements.l2[i] = ReadSingle(data, ref offset);
            for (int i = 0; i <= 1; i++) elements.tanf[i] = ReadSingle(data, ref offset);
        }

        /// <summary>
        /// Starts from t = 0 and latitude 0 and applies a Newton-style correction on each pass: xp2
        /// shifts t and du shifts latitude. Success needs both steps to be small, |lat| &lt; 90,
        /// and a non-negative sinD·sin(lat) + cosD·cos(lat)·cosH1 at the final point. Every other
        /// exit returns -99, including a zero denominator and 21 passes without convergence.
        /// </summary>
        public double eclipsePathLatFromLon(double lon, double dT, EclipseCurveSide curveSide, double lineMagnitude)
        {
            double lat = 0.0;
            double t = 0.0;
            double bdElevation = 0.0;
            int afterBypass = 0;
            bool found = false;
            while (!found)
            {
                double t2 = t * t;
                double t3 = t2 * t;
                double x = elements.x[0] + elements.x[1] * t + elements.x[2] * t2 + elements.x[3] * t3;
                double y = elements.y[0] + elements.y[1] * t + elements.y[2] * t2 + elements.y[3] * t3;
                double d = Rad(elements.d[0] + elements.d[1] * t + elements.d[2] * t2);
                double m = elements.m[0] + elements.m[1] * t;

                double sinD = Math.Sin(d);
                double cosD = Math.Cos(d);

                double dx = elements.x[1] + 2.0 * elements.x[2] * t + 3.0 * elements.x[3] * t2;
                double dy = elements.y[1] + 2.0 * elements.y[2] * t + 3.0 * elements.y[3] * t2;
                double l1 = 0.0;
                double l2 = 0.0;
                // On the center curve l1, l2 and bdElevation stay 0, so the iteration drives yp2
                // itself to zero.
                if (curveSide != EclipseCurveSide.EclipseCurve_Center)
                {
                    l1 = elements.l1[0] + elements.l1[1] * t + elements.l1[2] * t2;
                    l2 = elements.l2[0] + elements.l2[1] * t + elements.l2[2] * t2;
                }

                double u1 = Math.Atan(0.99664719 * Math.Tan(Rad(lat)));
                double u2 = 0.99664719 * Math.Sin(u1);
                double u3 = Math.Cos(u1);

                double h1 = Rad(m + lon - 0.00417807 * dT);
                double sinH1 = Math.Sin(h1);
                double cosH1 = Math.Cos(h1);

                double l3 = u3 * sinH1;
                double l2b = u2 * cosD - u3 * cosH1 * sinD;
                double l1b = u2 * sinD + u3 * cosH1 * cosD;

                double dl2 = Rad(elements.m[1]) * u3 * cosH1;
                double dl1 = Rad(elements.m[1] * l3 * sinD - l1b * elements.d[1]);

                double xp = x - l3;
                double yp = y - l2b;
                double dxp = dx - dl2;
                double dyp = dy - dl1;

                double n = dxp * dxp + dyp * dyp;
                double nRoot = Math.Sqrt(n);
                // A zero rate of change would make the divisions below undefined, so the search
                // stops and returns -99.
                if (n <= 0.0 || nRoot <= 0.0)
                    break;

                double xp2 = -(xp * dxp + yp * dyp) / n;
                double yp2 = (yp * dxp - xp * dyp) / nRoot;

                double qz = dyp * sinH1 * u2 + dxp * (cosH1 * cosD * u2 + sinD * u3);
                // 57.29578 is about 180/π, so du below comes out in degrees, the unit lat is kept
                // in.
                qz /= 57.29578 * nRoot;
                if (Math.Abs(qz) <= 1e-12)
                    break;

                if (curveSide != EclipseCurveSide.EclipseCurve_Center)
                {
                    double z = l1 - l1b * elements.tanf[0];
                    double w = l2 - l1b * elements.tanf[1];
                    // (int)curveSide scales and signs the offset, so the two sides shift the
                    // target in opposite directions. lineMagnitude blends |z| at 0 with |w| at 1;
                    // at 0.5 it gives |z - w|/2.
                    bdElevation = (int)curveSide * Math.Abs(z - lineMagnitude * (z + w));
                }

                double du = (yp2 + bdElevation) / qz;
                t += xp2;
                lat += du;

                found = Math.Abs(xp2) < 0.001 && Math.Abs(du) < 0.0001;
                if (found)
                {
                    found = Math.Abs(lat) < 90.0;
                    if (!found)
                        break;
                    found = (sinD * Math.Sin(Rad(lat)) + cosD * Math.Cos(Rad(lat)) * cosH1) >= 0.0;
                    break;
                }

                afterBypass++;
                // Gives up after 21 passes that do not converge.
                if (afterBypass > 20)
                    break;
            }

            if (!found)
                return -99.0;
            return lat;
        }

        /// <summary>
        /// Bisects the longitude span, replacing one endpoint with the midpoint on each pass until
        /// the span is narrower than accuracyLon, then returns whichever endpoint IsValid reports.
        /// A midpoint latitude below -91 (the -99 failure value qualifies) replaces an endpoint
        /// that is not valid; any other latitude replaces the other endpoint. The span shrinks only
        /// while at least one endpoint is not valid. Example: start 10 (not valid), end 20,
        /// accuracy 1: the span goes 5, 2.5, 1.25, 0.625 and then stops.
        /// </summary>
        public EclipsePathPoint pathsEdgeBetween(
            EclipsePathPoint pointStart,
            EclipsePathPoint pointEnd,
            double dTSecs,
            EclipseCurveSide curveSide,
            double lineMagnitude,
            double accuracyLon)
        {
            while (true)
            {
                double lon = (pointStart.longitude + pointEnd.longitude) * 0.5;
                double lat = eclipsePathLatFromLon(lon, dTSecs, curveSide, lineMagnitude);

                if ((pointEnd.longitude - pointStart.longitude) < accuracyLon)
                    break;

                if (!pointStart.IsValid)
                {
                    if (lat < -91.0)
                        pointStart = new EclipsePathPoint(lon, lat);
                    else
                        pointEnd = new EclipsePathPoint(lon, lat);
                }
                else if (!pointEnd.IsValid)
                {
                    if (lat < -91.0)
                        pointEnd = new EclipsePathPoint(lon, lat);
                    else
                        pointStart = new EclipsePathPoint(lon, lat);
                }
            }

            return pointStart.IsValid ? pointStart : pointEnd;
        }

        /// <summary>
        /// Each reader slices a fixed width at offset, decodes it as little-endian and advances
        /// offset, so calls must follow the record's field order.
        /// </summary>
        private static int ReadInt16(ReadOnlySpan<byte> data, ref int offset)
        {
            short value = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(offset, 2));
            offset += 2;
            return value;
        }

        /// <summary>
        /// The float is widened to double but keeps float precision.
        /// </summary>
        private static double ReadSingle(ReadOnlySpan<byte> data, ref int offset)
        {
            float value = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            return value;
        }

        private static double ReadDouble(ReadOnlySpan<byte> data, ref int offset)
        {
            double value = BinaryPrimitives.ReadDoubleLittleEndian(data.Slice(offset, 8));
            offset += 8;
            return value;
        }

        private static double Rad(double degrees) => degrees * Math.PI / 180.0;
    }
}
