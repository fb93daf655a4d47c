/*
 * Holds one eclipse's date, a Julian day value, an integer t0 and fixed-size coefficient arrays,
 * filled from a binary record and evaluated as polynomials in t by TEclipseAndElements.
 */
namespace RalreVia.Common.Planets
{
    public sealed class BesselianElements
    {
        public int year { get; set; }
        public int month { get; set; }
        public int day { get; set; }
        public double jdET { get; set; }
        public int t0 { get; set; }

        public double[] x { get; } = new double[4];
        public double[] y { get; } = new double[4];
        public double[] d { get; } = new double[3];
        public double[] m { get; } = new double[3];
        public double[] l1 { get; } = new double[3];
        public double[] l2 { get; } = new double[3];
        public double[] tanf { get; } = new double[2];
    }
}
