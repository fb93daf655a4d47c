/*
 * Converts hue, saturation and lightness to a WPF Color with the standard HSL-to-RGB sector
 * formula, and packs the result into an integer with blue in the high byte.
 */
using System;
using System.Windows.Media;

namespace RalreVia.Rendering
{
	/// <summary>
	/// Colors from hue / saturation / lightness (all 0…1), and packed (B,G,R) integer form.
	/// </summary>
	public static class HslColor
	{
		/// <summary>Same as the four-argument overload with alpha = 1.</summary>
		public static Color FromHsl(double hue, double saturation, double lightness)
			=> FromHsl(hue, saturation, lightness, 1.0);

		public static Color FromHsl(double hue, double saturation, double lightness, double alpha)
		{
			// Hue wraps into [0,1): 1.25 becomes 0.25 and -0.25 becomes 0.75; the other inputs are
			// clamped instead.
			hue -= Math.Floor(hue);
			if (saturation < 0) saturation = 0; else if (saturation > 1) saturation = 1;
			if (lightness < 0) lightness = 0; else if (lightness > 1) lightness = 1;
			if (alpha < 0) alpha = 0; else if (alpha > 1) alpha = 1;

			// c is the chroma, x the middle component and m the offset added to all three; hue
			// 0.5, saturation 1, lightness 0.5 gives c 1, huePrime 3, x 1, m 0, so the 3-to-4
			// branch yields (0, 255, 255).
			var c = (1.0 - Math.Abs(2.0 * lightness - 1.0)) * saturation;
			var huePrime = hue * 6.0;
			var x = c * (1.0 - Math.Abs(huePrime % 2.0 - 1.0));
			var m = lightness - c / 2.0;

			double r, g, b;
			if (huePrime < 1) { r = c; g = x; b = 0; }
			else if (huePrime < 2) { r = x; g = c; b = 0; }
			else if (huePrime < 3) { r = 0; g = c; b = x; }
			else if (huePrime < 4) { r = 0; g = x; b = c; }
			else if (huePrime < 5) { r = x; g = 0; b = c; }
			else { r = c; g = 0; b = x; }

			var rb = (byte)Math.Round(Math.Clamp((r + m) * 255.0, 0, 255));
			var gb = (byte)Math.Round(Math.Clamp((g + m) * 255.0, 0, 255));
			var bb = (byte)Math.Round(Math.Clamp((b + m) * 255.0, 0, 255));
			return Color.FromArgb((byte)Math.Round(Math.Clamp(alpha * 255.0, 0, 255)), rb, gb, bb);
		}

		/// <summary>Packed color: <c>b &lt;&lt; 16 | g &lt;&lt; 8 | r</c>.</summary>
		public static int FromHslPacked(double hue, double saturation, double lightness)
		{
			var c = FromHsl(hue, saturation, lightness);
			// Red lands in the low byte, so pure red packs to 255 and pure blue to 16711680.
			return (int)c.B << 16 | (int)c.G << 8 | c.R;
		}
	}
}
