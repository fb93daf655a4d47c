/*
 * Renders one line of text into a rectangle, either as glyph runs from one of two bundled symbol
 * fonts or as formatted text in a system font family. loadFont picks the mode and caches a
 * GlyphTypeface or a FontFamily, so it must be called before Draw; until then neither is cached
 * and Draw draws nothing. Draw splits the content into coloured parts, measures them and places
 * the line with ComputeOrigin. It then pushes rotation, horizontal expansion and (glyph mode only)
 * italic skew transforms. Last it draws an optional multi-tap shadow under the text and, in glyph
 * mode, a second offset pass for bold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using RalreVia;
using RalreVia.Common;
using RalreVia.Common.Settings;

namespace RalreVia.Rendering
{
	/// <summary>
	/// Draws text either with the symbol glyph font (raw glyph indices) or with a normal system font.
	/// </summary>
	public class FontView
	{
		public const string kFontGlyphsRalreVia = "RalreVia";
		/// <summary>
		/// Skew angle along X that slants glyph-mode text for italic styles; the normal path asks
		/// the typeface for an italic style instead.
		/// </summary>
		private const double kItalicSkewAngleX = -14.0;
		/// <summary>
		/// Fraction of fontSize by which the second bold pass is shifted right; at fontSize 20 the
		/// copy sits 0.6 units right of the first.
		/// </summary>
		private const double kBoldOffsetFactor = 0.03;

		private static readonly Uri kRalreViaUri = new Uri("pack://application:,,,/RalreVia.Rendering;component/Fonts/RalreVia.ttf", UriKind.Absolute);
		private static readonly Uri kRalreVia2Uri = new Uri("pack://application:,,,/RalreVia.Rendering;component/Fonts/RalreVia2.ttf", UriKind.Absolute);

		/// <summary>
		/// At most one of these two is non-null after loadFont: the typeface in glyph mode (null if
		/// loading failed), the family in normal mode.
		/// </summary>
		private GlyphTypeface? _glyphTypeface;
		private FontFamily? _fontFamily;

		public string text { get; set; } = "";
		/// <summary>If non-empty, drawn instead of <see cref="text"/> (concatenated segments).</summary>
		public string[]? textParts { get; set; }
		/// <summary>Optional per-part colors; a part without a matching entry uses <see cref="textColor"/>.</summary>
		public Color[]? textPartColors { get; set; }
		public Color textColor { get; set; } = Colors.Black;
		public Color shadowColor { get; set; } = Colors.Transparent;
		/// <summary>Shadow offset in view units.</summary>
		public Vector shadowOffset { get; set; } = new Vector(0, 0);
		/// <summary>Blur extent in the same units as <see cref="shadowOffset"/>. Implemented with multiple translated passes; <c>0</c> keeps a hard drop shadow.</summary>
		public double shadowBlur { get; set; }
		public TextAlignment textAlignment { get; set; } = TextAlignment.Left;
		public FVTextAlignmentVertical verticalAlignment { get; set; } = FVTextAlignmentVertical.Top;
		public double rotationDegs { get; set; }
		public bool flipVertical { get; set; }
		public int tag { get; set; }
		/// <summary>Horizontal scale factor applied around the text anchor.</summary>
		public double expansionRatio { get; set; } = 1.0;
		/// <summary>
		/// Font settings change only through loadFont, which also picks the glyph or normal path
		/// from fontName.
		/// </summary>
		public double fontSize { get; private set; } = 12.0;
		public string fontName { get; private set; } = "";
		public FontType fontType { get; private set; }
		public FontStyle fontStyle { get; private set; }

		/// <summary>
		/// Glyph mode when the name maps to the symbol font (a matching <c>.ttf</c> file name) or is <see cref="kFontGlyphsRalreVia"/>;
		/// otherwise normal text (Segoe UI if the face name fails to resolve).
		/// </summary>
		public void loadFont(string fontNameOrTtfFile, double size, FontStyle style, TextAlignment alignmentH, FVTextAlignmentVertical alignmentV)
		{
			// A null name becomes the empty string, so ResolveGlyphFontUri can call string methods
			// on it; an empty name fails both glyph checks and takes the normal path.
			fontName = fontNameOrTtfFile ?? "";
			fontSize = size;
			fontStyle = style;
			textAlignment = alignmentH;
			verticalAlignment = alignmentV;

			var pack = ResolveGlyphFontUri(fontName);
			if (pack != null)
			{
				fontType = FontType.FontType_Glyphs;
				try
				{
					// If the packed font cannot be loaded the typeface stays null and DrawGlyphs
					// silently draws nothing, while fontType still reports glyph mode.
					_glyphTypeface = new GlyphTypeface(pack);
				}
				catch (Exception)
				{
					_glyphTypeface = null;
				}

				_fontFamily = null;
				return;
			}

			fontType = FontType.FontType_Normal;
			_glyphTypeface = null;
			try
			{
				// When a family cannot be constructed from the given name, Segoe UI is used
				// instead so normal text still draws.
				_fontFamily = new FontFamily(fontName);
			}
			catch (Exception)
			{
				_fontFamily = new FontFamily("Segoe UI");
			}
		}

		/// <summary>
		/// Glyph rendering is for the bundled symbol fonts only — never Segoe or other system fonts.
		/// </summary>
		internal static Uri? ResolveGlyphFontUri(string fontName)
		{
			// The bare font name picks the file from the app setting: RalreVia2 only when
			// defAstroSymbolsFontFile is exactly RalreVia2.ttf, otherwise the first font.
			if (string.Equals(fontName, kFontGlyphsRalreVia, StringComparison.Ordinal))
				return AppDefaults.shared.defAstroSymbolsFontFile == "RalreVia2.ttf"
					? kRalreVia2Uri
					: kRalreViaUri;
			// A .ttf name in any case that contains RalreVia in any case is mapped by whether any
			// '2' appears in it: "ralrevia2.TTF" gives RalreVia2, "RalreVia.ttf" gives RalreVia;
			// every other name returns null and loads as a system font.
			if (fontName.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) &&
			    fontName.IndexOf(kFontGlyphsRalreVia, StringComparison.OrdinalIgnoreCase) >= 0)
				return fontName.IndexOf('2') >= 0 ? kRalreVia2Uri : kRalreViaUri;

			return null;
		}

		public void Draw(DrawingContext ctx, Rect rect)
		{
			// An empty list means nothing to show; parts that are empty strings can still be
			// present and are skipped by the draw methods.
			var parts = ResolveParts();
			if (parts.Count == 0)
				return;

			switch (fontType)
			{
				case FontType.FontType_Glyphs:
					DrawGlyphs(ctx, rect, parts);
					break;
				default:
					DrawNormal(ctx, rect, parts);
					break;
			}
		}

		private List<(string Text, Color color)> ResolveParts()
		{
			var list = new List<(string, Color)>();
			// textParts wins over text whenever it has any entries, even if they are all empty;
			// colours pair with parts by index, so three parts with two colours give the third
			// part textColor, and a null part is drawn as an empty string.
			if (textParts is { Length: > 0 })
			{
				for (var i = 0; i < textParts.Length; i++)
				{
					var col = textPartColors is { } pc && i < pc.Length ? pc[i] : textColor;
					list.Add((textParts[i] ?? "", col));
				}
				return list;
			}
			if (!string.IsNullOrEmpty(text))
				list.Add((text, textColor));
			return list;
		}

		private void DrawGlyphs(DrawingContext ctx, Rect rect, List<(string Text, Color color)> parts)
		{
			if (_glyphTypeface == null)
				return;

			var partRuns = new List<(ushort[] Indices, double[] Advances, double Width, Color color)>();
			double totalWidth = 0;
			foreach (var (t, color) in parts)
			{
				// Empty parts produce no run, so they add nothing to the total width or the run
				// list.
				var count = t.Length;
				if (count == 0)
					continue;
				var indices = new ushort[count];
				var advances = new double[count];
				double partW = 0;
				for (var i = 0; i < count; i++)
				{
					// Glyph index = character code + 3 - 32; out-of-range codes fall back to glyph 0
					var code = t[i] + 3 - 32;
					if (code < 0 || (uint)code >= _glyphTypeface.GlyphCount)
						code = 0;
					var gi = (ushort)code;
					indices[i] = gi;
					// AdvanceWidths are in em units, so multiplying by fontSize gives view units;
					// a glyph without an entry is given one full em.
					var adv = _glyphTypeface.AdvanceWidths.TryGetValue(gi, out var a) ? a : 1.0;
					var w = adv * fontSize;
					advances[i] = w;
					partW += w;
				}
				partRuns.Add((indices, advances, partW, color));
				totalWidth += partW;
			}

			if (partRuns.Count == 0)
				return;

			// Vertical alignment uses fontSize as the line height, and the baseline is then placed
			// at 0.8 of the font's scaled baseline below the aligned top.
			var pos = ComputeOrigin(rect, totalWidth, fontSize);
			var glyphScale = 0.8;
			var yBaseline = _glyphTypeface.Baseline * fontSize * glyphScale;
			var origin = new Point(pos.X, pos.Y + yBaseline);

			var cx = rect.X + rect.Width / 2;
			var cy = rect.Y + rect.Height / 2;

			// Expansion is anchored at the aligned edge: left text grows rightward from its start,
			// centred text grows both ways and right text grows leftward from its end.
			var anchorX = textAlignment == TextAlignment.Right
				? pos.X + totalWidth
				: textAlignment == TextAlignment.Center
					? pos.X + totalWidth / 2
					: pos.X;

			// Counts pushed transforms so the finally block pops exactly as many, keeping the
			// caller's DrawingContext stack balanced even if drawing throws. Rotation is pushed
			// first and so applies outermost, turning the already scaled and skewed text about the
			// rect centre.
			var stackDepth = 0;
			if (rotationDegs != 0)
			{
				ctx.PushTransform(new RotateTransform(rotationDegs, cx, cy));
				stackDepth++;
			}

			if (expansionRatio != 1.0)
			{
				ctx.PushTransform(new ScaleTransform(expansionRatio, 1.0, anchorX, origin.Y));
				stackDepth++;
			}

			if (fontStyle == FontStyle.FontStyle_Italic || fontStyle == FontStyle.FontStyle_BoldItalic)
			{
				ctx.PushTransform(new SkewTransform(kItalicSkewAngleX, 0, cx, cy));
				stackDepth++;
			}

			try
			{
				// The shadow is drawn before the text so the text covers it; each blur tap redraws
				// all parts in one brush at a weighted alpha, advancing x by each part's width.
				if (HasShadow())
				{
					var sh = ShadowOffsetForRotation();
					foreach (var (dx, dy, wMul) in ShadowBlurTaps(shadowBlur))
					{
						// Tap alpha is the shadow alpha times the tap weight, truncated to a byte;
						// taps that come out as zero are skipped.
						var a = (byte)Math.Clamp(shadowColor.A * wMul, 0, 255);
						if (a == 0)
							continue;
						var brush = new SolidColorBrush(Color.FromArgb(a, shadowColor.R, shadowColor.G, shadowColor.B));
						var sx = origin.X + sh.X + dx;
						var sy = origin.Y + sh.Y + dy;
						foreach (var (idx, adv, pw, _) in partRuns)
						{
							DrawGlyphRunAt(ctx, new Point(sx, sy), idx, adv, brush);
							sx += pw;
						}
					}
				}

				DrawGlyphParts(ctx, origin, partRuns);

				// Bold is produced by drawing the parts a second time slightly to the right; the
				// shadow gets no second pass.
				if (fontStyle == FontStyle.FontStyle_Bold || fontStyle == FontStyle.FontStyle_BoldItalic)
				{
					var o2 = new Point(origin.X + fontSize * kBoldOffsetFactor, origin.Y);
					DrawGlyphParts(ctx, o2, partRuns);
				}
			}
			finally
			{
				for (var pi = 0; pi < stackDepth; pi++)
					ctx.Pop();
			}
		}

		private void DrawGlyphParts(
			DrawingContext ctx,
			Point baselineOrigin,
			List<(ushort[] Indices, double[] Advances, double Width, Color color)> partRuns)
		{
			var x = baselineOrigin.X;
			foreach (var (idx, adv, pw, color) in partRuns)
			{
				DrawGlyphRunAt(ctx, new Point(x, baselineOrigin.Y), idx, adv, new SolidColorBrush(color));
				x += pw;
			}
		}

		private void DrawGlyphRunAt(DrawingContext ctx, Point baselineOrigin, ushort[] indices, double[] advances, Brush brush)
		{
			if (_glyphTypeface == null)
				return;
			// Bidi level 0, not sideways, one pixel per DIP, and no offsets, characters, device
			// font, cluster map, caret stops or language, so only the indices and advances
			// position the glyphs.
			var run = new GlyphRun(
				_glyphTypeface,
				0,
				false,
				fontSize,
				1f,
				indices,
				baselineOrigin,
				advances,
				null,
				null,
				null,
				null,
				null,
				null);
			ctx.DrawGlyphRun(brush, run);
		}

		private void DrawNormal(DrawingContext ctx, Rect rect, List<(string Text, Color color)> parts)
		{
			if (_fontFamily == null)
				return;

			// Unlike glyph mode, italic and bold come from the typeface here, so there is no skew
			// and no double pass.
			var style = fontStyle == FontStyle.FontStyle_Italic || fontStyle == FontStyle.FontStyle_BoldItalic
				? FontStyles.Italic
				: FontStyles.Normal;
			var weight = fontStyle == FontStyle.FontStyle_Bold || fontStyle == FontStyle.FontStyle_BoldItalic
				? FontWeights.Bold
				: FontWeights.Normal;
			var typeface = new Typeface(_fontFamily, style, weight, FontStretches.Normal);

			var pieces = new List<(FormattedText Ft, Color color)>();
			double totalWidth = 0;
			double maxHeight = 0;
			foreach (var (t, color) in parts)
			{
				if (string.IsNullOrEmpty(t))
					continue;
				// Each part is measured on its own with the invariant culture;
				// WidthIncludingTrailingWhitespace keeps spaces at a part's end so the next part
				// starts after them, and the tallest part sets the line height.
				var ft = new FormattedText(
					t,
					CultureInfo.InvariantCulture,
					FlowDirection.LeftToRight,
					typeface,
					fontSize,
					new SolidColorBrush(color),
					1.0);
				pieces.Add((ft, color));
				totalWidth += ft.WidthIncludingTrailingWhitespace;
				if (ft.Height > maxHeight)
					maxHeight = ft.Height;
			}

			if (pieces.Count == 0)
				return;

			var origin = ComputeOrigin(rect, totalWidth, maxHeight);
			var cx = rect.X + rect.Width / 2;
			var cy = rect.Y + rect.Height / 2;
			var anchorX = textAlignment == TextAlignment.Right
				? origin.X + totalWidth
				: textAlignment == TextAlignment.Center
					? origin.X + totalWidth / 2
					: origin.X;

			var stackDepth = 0;
			if (rotationDegs != 0)
			{
				ctx.PushTransform(new RotateTransform(rotationDegs, cx, cy));
				stackDepth++;
			}

			if (expansionRatio != 1.0)
			{
				// Expansion is centred on the vertical middle of the line here, not on a baseline
				// as in glyph mode.
				ctx.PushTransform(new ScaleTransform(expansionRatio, 1.0, anchorX, origin.Y + maxHeight / 2));
				stackDepth++;
			}

			try
			{
				if (HasShadow())
				{
					var sh = ShadowOffsetForRotation();
					foreach (var (dx, dy, wMul) in ShadowBlurTaps(shadowBlur))
					{
						var a = (byte)Math.Clamp(shadowColor.A * wMul, 0, 255);
						if (a == 0)
							continue;
						var brush = new SolidColorBrush(Color.FromArgb(a, shadowColor.R, shadowColor.G, shadowColor.B));
						var x = origin.X;
						foreach (var (ft, _) in pieces)
						{
							// A new FormattedText is built per tap and piece because its
							// foreground brush is fixed when it is created; advancing x by the
							// original widths keeps the shadow pieces aligned with the visible
							// ones.
							var shadowFt = new FormattedText(
								ft.Text,
								CultureInfo.InvariantCulture,
								FlowDirection.LeftToRight,
								typeface,
								fontSize,
								brush,
								1.0);
							ctx.DrawText(shadowFt, new Point(x + sh.X + dx, origin.Y + sh.Y + dy));
							x += ft.WidthIncludingTrailingWhitespace;
						}
					}
				}

				var drawX = origin.X;
				foreach (var (ft, _) in pieces)
				{
					ctx.DrawText(ft, new Point(drawX, origin.Y));
					drawX += ft.WidthIncludingTrailingWhitespace;
				}
			}
			finally
			{
				for (var pi = 0; pi < stackDepth; pi++)
					ctx.Pop();
			}
		}

		/// <summary>
		/// Top-left corner for a block of the given size: with rect X 10, width 100 and text width
		/// 40, x is 10 (Left), 40 (Center) or 70 (Right); vertical values other than Centre and
		/// Bottom fall back to the top.
		/// </summary>
		private Point ComputeOrigin(Rect rect, double width, double height)
		{
			double x = textAlignment == TextAlignment.Right
				? rect.Right - width
				: textAlignment == TextAlignment.Center
					? rect.X + (rect.Width - width) / 2
					: rect.X;

			double y = verticalAlignment switch
			{
				FVTextAlignmentVertical.Centre => rect.Y + (rect.Height - height) / 2,
				FVTextAlignmentVertical.Bottom => rect.Bottom - height,
				_ => rect.Y
			};

			return new Point(x, y);
		}

		/// <summary>Is a shadow requested (visible <see cref="shadowColor"/> plus an offset or blur).</summary>
		private bool HasShadow()
		{
			// A transparent shadow colour disables the shadow even when offset or blur are set.
			if (shadowColor.A <= 0)
				return false;
			return shadowOffset.X != 0 || shadowOffset.Y != 0 || shadowBlur > 0;
		}

		/// <summary>
		/// The offset is counter-rotated because it is drawn inside the rotation: with rotationDegs
		/// 90 and shadowOffset (2,0) it becomes (0,-2), which the pushed rotation turns back into
		/// (2,0) on screen.
		/// </summary>
		private Vector ShadowOffsetForRotation()
		{
			if (rotationDegs == 0)
				return shadowOffset;
			var m = Matrix.Identity;
			m.Rotate(-rotationDegs);
			return m.Transform(shadowOffset);
		}

		/// <summary>
		/// Offsets and alpha factors for a <paramref name="blur"/>-wide soft shadow: 3×3 grid with Gaussian weights
		/// (center weight <c>0.5</c>). Without blur a single full-alpha tap is returned.
		/// </summary>
		public static IReadOnlyList<(double Dx, double Dy, double AlphaMul)> ShadowBlurTaps(double blur)
		{
			// Any blur of zero or less gives one tap. Example for blur 4: step 2, offsets -2, 0
			// and 2 on each axis, weights 0.5 at the centre, about 0.303 on the edges and 0.184 at
			// the corners; with shadow alpha 200 those taps get alpha 100, 60 and 36. The nine
			// weights sum to about 2.45, so overlapping taps build up more than one tap's opacity.
			if (blur <= 0)
				return [(0.0, 0.0, 1.0)];

			var step = blur * 0.5;
			var list = new List<(double, double, double)>(9);
			for (var dy = -1; dy <= 1; dy++)
			{
				for (var dx = -1; dx <= 1; dx++)
				{
					var e = Math.Exp(-(dx * dx + dy * dy) / 2.0);
					list.Add((dx * step, dy * step, e * 0.5));
				}
			}

			return list;
		}
	}
}
