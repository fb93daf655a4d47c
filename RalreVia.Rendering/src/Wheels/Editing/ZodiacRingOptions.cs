/*
 * Holds three zodiac ring settings. A default instance has both flags false and the ring type set
 * to zrChart.
 */
using System.Windows;
using System.Windows.Controls;
using RalreVia.Common;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using PdfSharp.Drawing;

namespace RalreVia.Rendering.Wheels.Editing
{
    public struct ZodiacRingOptions
    {
        public bool UseColorFill;
        public bool RotateGlyphs;
        public TZodiacRingType DefaultTropicalSidereal;
    }
}
