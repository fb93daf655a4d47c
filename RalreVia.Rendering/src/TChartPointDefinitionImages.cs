/*
 * Builds and caches small icon bitmaps for chart point definitions in four variants: square or
 * wide, each normal or reverse-video. The public appearance methods choose a variant from the
 * reverse-video setting. CachedGeneratedImage keeps a per-definition entry in a weak table, clears
 * it when the definition's imageCacheStamp or its computed colour changes, and builds each variant
 * lazily. Images come from font glyphs, Arial text or PNG files read from folders beside the
 * application. The PNG files are cached by path in a shared dictionary, and failed loads are
 * cached too. Every generated bitmap is frozen, so one instance can be handed to all callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RalreVia.Common;
using RalreVia.Common.Colors;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering.Wheels;

namespace RalreVia.Rendering
{
public static class TChartPointDefinitionImages
	{
		/// <summary>
		/// Plain, midpoint and node/apside points take the catalog colour of pointID1, but only
		/// when it is positive and a defined ChartPoint value. Sign boundaries take the sign colour
		/// for pointID1. Any other type, or an ID that fails the check, falls through to black.
		/// </summary>
		public static Color getColorFull(TChartPointDefinition pointDefinition)
		{
			switch (pointDefinition.pointType)
			{
			case TChartPointType.CP_Point:
			case TChartPointType.CP_MidPoint:
			case TChartPointType.CP_NodeApside:
				// The Enum.IsDefined check comes before the cast, so an ID with no ChartPoint
				// member never reaches colorForPoint.
				if (pointDefinition.pointID1 > 0 && Enum.IsDefined(typeof(ChartPoint), pointDefinition.pointID1))
				{
					return WheelColor.FromLongInt(ColorCatalog.shared.currentPointColors.colorForPoint((ChartPoint)pointDefinition.pointID1));
				}
				break;
			case TChartPointType.CP_SignBoundary:
				return WheelColor.FromLongInt(ColorCatalog.shared.currentSignColors.colorForSign(pointDefinition.pointID1));
			}
			// ReversedForegroundColor maps pure black to white, so points that fall back here
			// still show in reverse video.
			return Colors.Black;
		}

		/// <summary>
		/// In reverse video, black becomes white and any other colour is lightened halfway toward
		/// white; alpha is kept.
		/// </summary>
		public static Color colorForCurrentAppearance(TChartPointDefinition pointDefinition)
		{
			Color fullColor = getColorFull(pointDefinition);
			return AppDefaults.shared.defReverseVideo ? ReversedForegroundColor(fullColor) : fullColor;
		}

		/// <summary>
		/// The setting is read on every call. Switching appearance just selects another cached slot
		/// and needs no invalidation.
		/// </summary>
		public static ImageSource imageSquareForCurrentAppearance(TChartPointDefinition pointDefinition)
		{
			return AppDefaults.shared.defReverseVideo ? imageSquareReversed(pointDefinition) : imageSquare(pointDefinition);
		}

		public static ImageSource imageWideForCurrentAppearance(TChartPointDefinition pointDefinition)
		{
			return AppDefaults.shared.defReverseVideo ? imageWideReversed(pointDefinition) : imageWide(pointDefinition);
		}

		/// <summary>
		/// The result is null for point types that have no square builder, for example CP_Point and
		/// CP_SignBoundary.
		/// </summary>
		public static ImageSource imageSquare(TChartPointDefinition pointDefinition)
		{
			return CachedGeneratedImage(pointDefinition, GeneratedImageVariant.Square);
		}

		public static ImageSource imageSquareReversed(TChartPointDefinition pointDefinition)
		{
			return CachedGeneratedImage(pointDefinition, GeneratedImageVariant.SquareReversed);
		}

		public static ImageSource imageWide(TChartPointDefinition pointDefinition)
		{
			return CachedGeneratedImage(pointDefinition, GeneratedImageVariant.Wide);
		}

		public static ImageSource imageWideReversed(TChartPointDefinition pointDefinition)
		{
			return CachedGeneratedImage(pointDefinition, GeneratedImageVariant.WideReversed);
		}

		/// <summary>
		/// Looks up or creates this definition's entry, checks that it is still current, then fills
		/// only the requested slot. Reversed builders call back in here for the normal variant. By
		/// then the stamp and colour already match, so the nested call does not clear the slots.
		/// </summary>
		private static ImageSource CachedGeneratedImage(TChartPointDefinition pointDefinition, GeneratedImageVariant variant)
		{
			GeneratedImageCacheEntry cacheEntry = GeneratedImageCache.GetOrCreateValue(pointDefinition);
			Color fullColor = getColorFull(pointDefinition);
			// Packs ARGB into one key, e.g. A=255, R=16, G=32, B=48 gives 0xFF102030. The int cast
			// makes that key negative, which is harmless because the key is only compared for
			// equality.
			int colorKey = (int)((fullColor.A << 24) | (fullColor.R << 16) | (fullColor.G << 8) | fullColor.B);
			// A catalog colour change alters the key even when the stamp is unchanged, so
			// recoloured points get rebuilt images. A fresh entry has every Built flag false, so
			// its first call builds whatever the stamp value is.
			if (cacheEntry.Stamp != pointDefinition.imageCacheStamp || cacheEntry.ColorKey != colorKey)
			{
				cacheEntry.Stamp = pointDefinition.imageCacheStamp;
				cacheEntry.ColorKey = colorKey;
				System.Array.Clear(cacheEntry.Images, 0, cacheEntry.Images.Length);
				System.Array.Clear(cacheEntry.Built, 0, cacheEntry.Built.Length);
			}

			int index = (int)variant;
			// Built is kept apart from Images so that a null result, from an unsupported type,
			// counts as built and is not rebuilt on every call.
			if (!cacheEntry.Built[index])
			{
				cacheEntry.Images[index] = BuildGeneratedImage(pointDefinition, variant);
				cacheEntry.Built[index] = true;
			}

			return cacheEntry.Images[index];
		}

		private static ImageSource? BuildGeneratedImage(TChartPointDefinition pointDefinition, GeneratedImageVariant variant)
		{
			return variant switch
			{
				GeneratedImageVariant.Square => BuildImageSquare(pointDefinition),
				GeneratedImageVariant.SquareReversed => BuildImageSquareReversed(pointDefinition),
				GeneratedImageVariant.Wide => BuildImageWide(pointDefinition),
				GeneratedImageVariant.WideReversed => BuildImageWideReversed(pointDefinition),
				_ => null,
			};
		}

		/// <summary>
		/// CP_SwissEphBody is handled only here. BuildImageWide has no case for it, so its wide
		/// variants are null.
		/// </summary>
		private static ImageSource? BuildImageSquare(TChartPointDefinition pointDefinition)
		{
			switch (pointDefinition.pointType)
			{
			case TChartPointType.CP_MidPoint:
				return CreateMidpointImage(pointDefinition, wide: false);
			case TChartPointType.CP_NodeApside:
				return createImageNodeApsideReversed(pointDefinition, reversed: false, wide: false);
			case TChartPointType.CP_SwissEphBody:
				return CreateSwissEphBodyImage(pointDefinition);
			case TChartPointType.CP_FixedPoint:
			case TChartPointType.CP_Star:
			case TChartPointType.CP_Part:
				return CreateUserPointImage(pointDefinition, wide: false);
			default:
				return null;
			}
		}

		/// <summary>
		/// Node/apside points are redrawn with white prefixes. Every other type reuses its cached
		/// square image as an alpha mask and fills it with the reversed colour, so multicoloured
		/// PNG graphics become one-colour silhouettes.
		/// </summary>
		private static ImageSource? BuildImageSquareReversed(TChartPointDefinition pointDefinition)
		{
			if (pointDefinition.pointType == TChartPointType.CP_NodeApside)
			{
				return createImageNodeApsideReversed(pointDefinition, reversed: true, wide: false);
			}

			ImageSource? source = imageSquare(pointDefinition);
			if (source == null)
			{
				return null;
			}

			return TintImage(source, ReversedForegroundColor(getColorFull(pointDefinition)));
		}

		private static ImageSource? BuildImageWide(TChartPointDefinition pointDefinition)
		{
			return pointDefinition.pointType switch
			{
				TChartPointType.CP_MidPoint => CreateMidpointImage(pointDefinition, wide: true),
				TChartPointType.CP_NodeApside => createImageNodeApsideReversed(pointDefinition, reversed: false, wide: true),
				TChartPointType.CP_FixedPoint or TChartPointType.CP_Star or TChartPointType.CP_Part => CreateUserPointImage(pointDefinition, wide: true),
				_ => null,
			};
		}

		/// <summary>
		/// Mirrors BuildImageSquareReversed for the 256x128 wide variants.
		/// </summary>
		private static ImageSource? BuildImageWideReversed(TChartPointDefinition pointDefinition)
		{
			if (pointDefinition.pointType == TChartPointType.CP_NodeApside)
			{
				return createImageNodeApsideReversed(pointDefinition, reversed: true, wide: true);
			}

			ImageSource? source = imageWide(pointDefinition);
			if (source == null)
			{
				return null;
			}

			return TintImage(source, ReversedForegroundColor(getColorFull(pointDefinition)));
		}

		/// <summary>
		/// Draws a node or apside marker next to the glyph of the body in pointID1. Wide: the
		/// prefix fills the left half and the body fills the right, both at size 100. Square
		/// (256x256): the prefix goes in (0, 76.8, 102.4, 102.4) at 96, and the body in (76.8,
		/// 76.8, 179.2, 179.2) at 168. The prefix is black, or white when reversed; only the body
		/// glyph carries the point colour.
		/// </summary>
		public static ImageSource createImageNodeApsideReversed(TChartPointDefinition pointDefinition, bool reversed, bool wide)
		{
			int width = 256;
			int height = wide ? 128 : 256;
			RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
			DrawingVisual visual = new DrawingVisual();
			using (DrawingContext context = visual.RenderOpen())
			{
				// Values outside 0..3 are pinned to the nearest end, so -1 is treated as 0 and
				// does not throw.
				TNodeApsideType pointType = (TNodeApsideType)Math.Clamp(pointDefinition.pointID2, 0, 3);
				string prefix = pointType switch
				{
					TNodeApsideType.NodeAsc => GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[20]),
					TNodeApsideType.NodeDsc => GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[21]),
					TNodeApsideType.ApsidePeri => "P",
					TNodeApsideType.ApsideApo => "A",
					_ => "?",
				};
				string symbol = GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[pointDefinition.pointID1]);
				Color otherColor = reversed ? Colors.White : Colors.Black;
				Color symbolColor = reversed ? ReversedForegroundColor(getColorFull(pointDefinition)) : getColorFull(pointDefinition);
				if (wide)
				{
					DrawAstroGlyphIntoImage(context, prefix, new Rect(0, 0, width * 0.5, height), 100, otherColor);
					DrawAstroGlyphIntoImage(context, FirstGlyph(symbol), new Rect(width * 0.5, 0, width * 0.5, height), 100, symbolColor);
				}
				else
				{
					DrawAstroGlyphIntoImage(context, prefix, new Rect(0, height * 0.3, width * 0.4, height * 0.4), 96, otherColor);
					DrawAstroGlyphIntoImage(context, FirstGlyph(symbol), new Rect(width * 0.3, height * 0.3, width * 0.7, height * 0.7), 168, symbolColor);
				}
			}
			// Render runs after the using block has closed the context, which is when the visual's
			// drawing is committed. Freezing makes the bitmap immutable, so the cached instance
			// can be shared.
			bitmap.Render(visual);
			bitmap.Freeze();
			return bitmap;
		}

		/// <summary>
		/// Draws the image as a square of side fontSize*scaleFactor centred on point. For example,
		/// fontSize 20 and scale 1.5 at (100,100) gives the rect (85, 85, 30, 30). The shadow
		/// offset is fontSize*0.1 (2 here) and is not scaled. The shadow is a translucent rectangle
		/// masked by the image's alpha and drawn first, so the image sits on top of it.
		/// </summary>
		public static void drawCentredImage(DrawingContext context, ImageSource image, Point point, double fontSize, bool shadow, double scaleFactor = 1)
		{
			double halfSize = fontSize * 0.5 * scaleFactor;
			Rect rect = new Rect(point.X - halfSize, point.Y - halfSize, halfSize * 2, halfSize * 2);
			if (shadow)
			{
				double shadowOffset = fontSize * 0.1;
				Color shadowBaseColor = AppDefaults.shared.defReverseVideo ? Colors.Black : Color.FromRgb(170, 170, 170);
				SolidColorBrush shadowBrush = new SolidColorBrush(Color.FromArgb(120, shadowBaseColor.R, shadowBaseColor.G, shadowBaseColor.B));
				shadowBrush.Freeze();
				context.PushOpacityMask(new ImageBrush(image));
				context.DrawRectangle(shadowBrush, null, new Rect(rect.X + shadowOffset, rect.Y + shadowOffset, rect.Width, rect.Height));
				context.Pop();
			}
			context.DrawImage(image, rect);
		}

		/// <summary>
		/// Wide: the two glyphs sit side by side with a top-left to bottom-right slash between them
		/// at 47% to 53% of the width. Square: the first glyph goes at (0, 12.8, 128, 128), the
		/// second at (128, 140.8, 128, 128), and a reversed slash crosses the middle 40% at (76.8,
		/// 76.8, 102.4, 102.4).
		/// </summary>
		private static ImageSource CreateMidpointImage(TChartPointDefinition pointDefinition, bool wide)
		{
			int width = 256;
			int height = wide ? 128 : 256;
			RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
			DrawingVisual visual = new DrawingVisual();
			using (DrawingContext context = visual.RenderOpen())
			{
				(string first, string second) = MidpointGlyphs(pointDefinition);
				Color glyphColor = getColorFull(pointDefinition);
				if (wide)
				{
					double inset = height * 0.05;
					DrawAstroGlyphIntoImage(context, first, new Rect(0, inset, width * 0.5, height), 100, glyphColor);
					DrawAstroGlyphIntoImage(context, second, new Rect(width * 0.5, inset, width * 0.5, height), 100, glyphColor);
					Rect slashRect = new Rect(width * 0.47, height * 0.2, width * 0.06, height * 0.6);
					DrawSlash(context, slashRect, glyphColor);
				}
				else
				{
					double centerX = width * 0.5;
					double centerY = height * 0.5;
					double verticalInset = height * 0.05;
					double glyphScale = 0.5;
					DrawAstroGlyphIntoImage(context, first, new Rect(0, centerY - height * glyphScale + verticalInset, width * glyphScale, height * glyphScale), 120, glyphColor);
					DrawAstroGlyphIntoImage(context, second, new Rect(centerX, centerY + verticalInset, width * glyphScale, height * glyphScale), 120, glyphColor);
					double slashScale = 0.4;
					double slashInset = (1 - slashScale) * 0.5;
					DrawSlashReversed(context, new Rect(width * slashInset, height * slashInset, width * slashScale, height * slashScale), glyphColor);
				}
			}
			bitmap.Render(visual);
			bitmap.Freeze();
			return bitmap;
		}

		/// <summary>
		/// Tries each name variant as a PNG under SEExtraBodies beside the application, and the
		/// first file that loads wins. A blank name, or no loadable file, gives the red placeholder
		/// instead. The placeholder is then cached per definition like any other result.
		/// </summary>
		private static ImageSource CreateSwissEphBodyImage(TChartPointDefinition pointDefinition)
		{
			if (string.IsNullOrWhiteSpace(pointDefinition.nameFull))
			{
				return MissingAsteroidImage();
			}

			foreach (string imageName in ImageNamesForPointName(pointDefinition.nameFull))
			{
				string imagePath = Path.Combine(AppContext.BaseDirectory, "SEExtraBodies", imageName + ".png");
				BitmapImage? sourceImage = LoadSourceImage(imagePath);
				if (sourceImage != null)
				{
					return ImageSquareForSwissEphBody(sourceImage);
				}
			}

			return MissingAsteroidImage();
		}

		/// <summary>
		/// Combines the per-type PNG with a text label in the point colour. If the PNG is missing,
		/// only the label is drawn. Wide: the graphic fills the left half and the label, at size
		/// 76.8, fills the right. Square: the graphic sits above centre and a bold label at size
		/// 107.52 fills the lower half.
		/// </summary>
		private static ImageSource CreateUserPointImage(TChartPointDefinition pointDefinition, bool wide)
		{
			int width = 256;
			int height = wide ? 128 : 256;
			RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
			DrawingVisual visual = new DrawingVisual();
			using (DrawingContext context = visual.RenderOpen())
			{
				BitmapImage? graphic = LoadSourceImage(UserPointImagePath(pointDefinition.pointType));
				Color textColor = getColorFull(pointDefinition);
				if (wide)
				{
					Rect graphicRect = new Rect(0, 0, width * 0.5, height);
					DrawUserPointGraphic(context, graphic, pointDefinition.pointType, graphicRect);
					DrawSystemTextIntoImage(context, UserPointLabel(pointDefinition), new Rect(width * 0.5, 0, width * 0.5, height), width * 0.3, FontStyle.FontStyle_Normal, textColor);
				}
				else
				{
					double graphicScale = 0.55;
					// With a scale of 0.55 on 256 pixels, this gives the rect (57.6, 0, 140.8,
					// 140.8): centred horizontally and shifted down by 5% of the height.
					Rect graphicRect = new Rect(width * 0.5 - width * graphicScale * 0.5, height * 0.5 - height * graphicScale + height * 0.05, width * graphicScale, height * graphicScale);
					DrawUserPointGraphic(context, graphic, pointDefinition.pointType, graphicRect);
					DrawSystemTextIntoImage(context, UserPointLabel(pointDefinition), new Rect(0, height * 0.5, width, height * 0.5), width * 0.42, FontStyle.FontStyle_Bold, textColor);
				}
			}
			bitmap.Render(visual);
			bitmap.Freeze();
			return bitmap;
		}

		/// <summary>
		/// The output keeps the source's pixel size. The whole source is scaled into a rect inset 8
		/// pixels per side, then shrunk to 85% about that rect's centre. For a 64x64 source, the
		/// inset rect is (8, 8, 48, 48) and the drawn rect is (11.6, 11.6, 40.8, 40.8).
		/// </summary>
		private static ImageSource ImageSquareForSwissEphBody(BitmapImage sourceImage)
		{
			int width = Math.Max(1, sourceImage.PixelWidth);
			int height = Math.Max(1, sourceImage.PixelHeight);
			RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
			DrawingVisual visual = new DrawingVisual();
			using (DrawingContext context = visual.RenderOpen())
			{
				// The inset is capped at half the size, so the width and height can reach zero but
				// never go negative. For example, a 10-pixel source gives an inset of 5 and a
				// width of 0.
				double crop = Math.Min(8, width * 0.5);
				double verticalCrop = Math.Min(8, height * 0.5);
				Rect cropRect = new Rect(crop, verticalCrop, Math.Max(0, width - crop * 2), Math.Max(0, height - verticalCrop * 2));

				double insetScale = 0.85;
				Rect scaledRect = new Rect(
					cropRect.Left + (cropRect.Width - cropRect.Width * insetScale) * 0.5,
					cropRect.Top + (cropRect.Height - cropRect.Height * insetScale) * 0.5,
					cropRect.Width * insetScale,
					cropRect.Height * insetScale
				);
				context.DrawImage(sourceImage, scaledRect);
			}
			bitmap.Render(visual);
			bitmap.Freeze();
			return bitmap;
		}

		/// <summary>
		/// A 128x128 red rounded square with a yellow border, shown for a body with no usable
		/// image.
		/// </summary>
		private static ImageSource MissingAsteroidImage()
		{
			RenderTargetBitmap bitmap = new RenderTargetBitmap(128, 128, 96, 96, PixelFormats.Pbgra32);
			DrawingVisual visual = new DrawingVisual();
			using (DrawingContext context = visual.RenderOpen())
			{
				context.DrawRoundedRectangle(Brushes.Red, new Pen(Brushes.Yellow, 4), new Rect(2, 2, 124, 124), 45, 45);
			}
			bitmap.Render(visual);
			bitmap.Freeze();
			return bitmap;
		}

		private static void DrawUserPointGraphic(DrawingContext context, ImageSource? graphic, TChartPointType pointType, Rect rect)
		{
			if (graphic == null)
			{
				return;
			}
			// Parts and fixed points are shrunk by 10% of the width on every side; both axes use
			// the width. For example, 140.8 square becomes 112.64 square.
			if (pointType == TChartPointType.CP_Part || pointType == TChartPointType.CP_FixedPoint)
			{
				rect.Inflate(-rect.Width * 0.1, -rect.Width * 0.1);
			}
			context.DrawImage(graphic, rect);
		}

		/// <summary>
		/// Any other type yields an empty name, so the path is just the UserPoints folder.
		/// File.Exists is false for a directory, so LoadSourceImage caches and returns null for it.
		/// </summary>
		private static string UserPointImagePath(TChartPointType pointType)
		{
			string imageName = pointType switch
			{
				TChartPointType.CP_Star => "UserPointStar.png",
				TChartPointType.CP_Part => "UserPointPart.png",
				TChartPointType.CP_FixedPoint => "UserPointFixed.png",
				_ => "",
			};
			return Path.Combine(AppContext.BaseDirectory, "UserPoints", imageName);
		}

		/// <summary>
		/// Fixed points show their longitude in degrees. Otherwise the abbreviation is used if set.
		/// Failing that, stars use the first three characters of nameFullNoThe (or nameFull), and
		/// parts use the arabic part name without prefix (or nameFull).
		/// </summary>
		private static string UserPointLabel(TChartPointDefinition pointDefinition)
		{
			if (pointDefinition.pointType == TChartPointType.CP_FixedPoint)
			{
				return AngleFormatter.angleAsText(pointDefinition.fixedPos, AngleType.Angle_LongitudeDegsOnly, false, true, false);
			}

			if (!string.IsNullOrWhiteSpace(pointDefinition.abbrFull))
			{
				return pointDefinition.abbrFull;
			}

			switch (pointDefinition.pointType)
			{
			case TChartPointType.CP_Star:
				return FirstCharacters(string.IsNullOrWhiteSpace(pointDefinition.nameFullNoThe) ? pointDefinition.nameFull : pointDefinition.nameFullNoThe, 3);
			case TChartPointType.CP_Part:
				return FirstCharacters(pointDefinition.arabicPart?.nameWithoutPrefix ?? pointDefinition.nameFull, 3);
			default:
				return "";
			}
		}

		/// <summary>
		/// Trims before cutting, e.g. "  Sirius " becomes "Sir". Blank input gives "", so Substring
		/// is never reached with a null string.
		/// </summary>
		private static string FirstCharacters(string text, int maxLength)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return "";
			}
			text = text.Trim();
			return text.Substring(0, Math.Min(maxLength, text.Length));
		}

		/// <summary>
		/// Results are keyed by the exact path with ordinal comparison. Entries are never removed
		/// here, so a file added after a failed lookup is not seen by later calls.
		/// </summary>
		private static BitmapImage? LoadSourceImage(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return null;
			}
			if (SourceImageCache.TryGetValue(path, out BitmapImage? cachedImage))
			{
				return cachedImage;
			}
			if (!File.Exists(path))
			{
				SourceImageCache[path] = null;
				return null;
			}
			try
			{
				BitmapImage image = new BitmapImage();
				image.BeginInit();
				// OnLoad decodes the whole file inside EndInit. This lets Freeze succeed and means
				// the file is not held open afterwards.
				image.CacheOption = BitmapCacheOption.OnLoad;
				image.UriSource = new Uri(path, UriKind.Absolute);
				image.EndInit();
				image.Freeze();
				SourceImageCache[path] = image;
				return image;
			}
			catch
			{
				// Cache the failure too, otherwise every redraw would re-attempt the
				// disk read + decode for a missing or corrupt source image.
				SourceImageCache[path] = null;
				return null;
			}
		}

		/// <summary>
		/// Only BitmapSource inputs are tinted; anything else is returned unchanged. The output
		/// keeps the source's pixel size and DPI. The fill rect uses Width/Height in
		/// device-independent units, which match the pixel size at 96 DPI.
		/// </summary>
		private static ImageSource TintImage(ImageSource source, Color color)
		{
			if (source is not BitmapSource bitmap)
			{
				return source;
			}
			int width = Math.Max(1, bitmap.PixelWidth);
			int height = Math.Max(1, bitmap.PixelHeight);
			RenderTargetBitmap output = new RenderTargetBitmap(width, height, bitmap.DpiX, bitmap.DpiY, PixelFormats.Pbgra32);
			DrawingVisual visual = new DrawingVisual();
			using (DrawingContext context = visual.RenderOpen())
			{
				Rect rect = new Rect(0, 0, source.Width, source.Height);
				SolidColorBrush tintBrush = new SolidColorBrush(color);
				tintBrush.Freeze();
				context.PushOpacityMask(new ImageBrush(bitmap));
				context.DrawRectangle(tintBrush, null, rect);
				context.Pop();
			}
			output.Render(visual);
			output.Freeze();
			return output;
		}

		/// <summary>
		/// Uses the RalreVia font, bold and centred on both axes. Empty glyphs are skipped, which
		/// covers FirstGlyph returning "".
		/// </summary>
		private static void DrawAstroGlyphIntoImage(DrawingContext context, string glyph, Rect rect, double fontSize, Color color)
		{
			if (string.IsNullOrEmpty(glyph))
			{
				return;
			}
			FontView fontView = new FontView();
			fontView.loadFont("RalreVia", fontSize, FontStyle.FontStyle_Bold, TextAlignment.Center, FVTextAlignmentVertical.Centre);
			fontView.text = glyph;
			fontView.textColor = color;
			fontView.Draw(context, rect);
		}

		/// <summary>
		/// Measures the text with a matching WPF typeface. If it is wider than 99% of the rect, the
		/// font is shrunk in proportion and reloaded. For example, a 128-wide rect with text
		/// measuring 200 divides 76.8 by 1.5725, giving about 48.8. That assumes width scales
		/// linearly with size, which puts the text near 127.
		/// </summary>
		private static void DrawSystemTextIntoImage(DrawingContext context, string text, Rect rect, double fontSize, FontStyle style, Color color)
		{
			if (string.IsNullOrEmpty(text))
			{
				return;
			}
			FontView fontView = new FontView();
			fontView.loadFont("Arial", fontSize, style, TextAlignment.Center, FVTextAlignmentVertical.Centre);
			fontView.text = text;
			fontView.textColor = color;

			FontFamily fontFamily = new FontFamily("Arial");
			// FontView takes the style enum directly. The measuring typeface maps it by hand:
			// Italic and BoldItalic become italic, and Bold and BoldItalic become bold.
			System.Windows.FontStyle wpfStyle = style == FontStyle.FontStyle_Italic || style == FontStyle.FontStyle_BoldItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
			Typeface typeface = new Typeface(fontFamily, wpfStyle, style == FontStyle.FontStyle_Bold || style == FontStyle.FontStyle_BoldItalic ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, FontStretches.Normal);
			FormattedText formatted = CreateFormattedText(text, typeface, fontSize, color);
			if (formatted.Width > rect.Width * 0.99)
			{
				fontSize /= formatted.Width / rect.Width + 0.01;
				fontView.loadFont("Arial", fontSize, style, TextAlignment.Center, FVTextAlignmentVertical.Centre);
				fontView.text = text;
				fontView.textColor = color;
			}
			fontView.Draw(context, rect);
		}

		private static FormattedText CreateFormattedText(string text, Typeface typeface, double fontSize, Color color)
		{
			return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, fontSize, new SolidColorBrush(color), 1.0);
		}

		/// <summary>
		/// Draws a 10-pixel line from top-left to bottom-right, used between the wide midpoint
		/// glyphs.
		/// </summary>
		private static void DrawSlash(DrawingContext context, Rect rect, Color color)
		{
			Pen pen = new Pen(new SolidColorBrush(color), 10);
			pen.Freeze();
			context.DrawLine(pen, new Point(rect.Left, rect.Top), new Point(rect.Right, rect.Bottom));
		}

		/// <summary>
		/// Draws a 10-pixel line from bottom-left to top-right, used across the square midpoint
		/// image.
		/// </summary>
		private static void DrawSlashReversed(DrawingContext context, Rect rect, Color color)
		{
			Pen pen = new Pen(new SolidColorBrush(color), 10);
			pen.Freeze();
			context.DrawLine(pen, new Point(rect.Left, rect.Bottom), new Point(rect.Right, rect.Top));
		}

		/// <summary>
		/// Pure black maps to white, since lightening it halfway would give mid-grey. Other colours
		/// are lightened halfway, e.g. (200, 0, 0) becomes (228, 128, 128) after rounding, with
		/// alpha unchanged.
		/// </summary>
		private static Color ReversedForegroundColor(Color color)
		{
			if (color.R == 0 && color.G == 0 && color.B == 0)
			{
				return Colors.White;
			}
			return LightenedColor(color, 0.5);
		}

		/// <summary>
		/// Moves each channel the given fraction of the way toward 255, with the ratio clamped to
		/// 0..1.
		/// </summary>
		private static Color LightenedColor(Color color, double lightenRatio)
		{
			lightenRatio = Math.Clamp(lightenRatio, 0, 1);
			byte red = (byte)Math.Round(color.R + (255 - color.R) * lightenRatio);
			byte green = (byte)Math.Round(color.G + (255 - color.G) * lightenRatio);
			byte blue = (byte)Math.Round(color.B + (255 - color.B) * lightenRatio);
			return Color.FromArgb(color.A, red, green, blue);
		}

		/// <summary>
		/// Yields the raw name first. It then yields a sanitized form (asterisks removed, slashes
		/// turned into hyphens, trimmed) and finally that form without spaces, each only if it
		/// differs from the one before. For example, "Chiron* B/C" gives "Chiron* B/C", "Chiron
		/// B-C" and "ChironB-C". Because the yield is lazy, the caller stops at the first file
		/// found.
		/// </summary>
		private static IEnumerable<string> ImageNamesForPointName(string pointName)
		{
			yield return pointName;
			string sanitized = pointName
				.Replace("*", "", StringComparison.Ordinal)
				.Replace("/", "-", StringComparison.Ordinal)
				.Replace("\\", "-", StringComparison.Ordinal)
				.Trim();
			if (!string.Equals(sanitized, pointName, StringComparison.Ordinal) && sanitized.Length > 0)
			{
				yield return sanitized;
			}
			string spacesRemoved = sanitized.Replace(" ", "", StringComparison.Ordinal);
			if (!string.Equals(spacesRemoved, sanitized, StringComparison.Ordinal) && spacesRemoved.Length > 0)
			{
				yield return spacesRemoved;
			}
		}

		/// <summary>
		/// pointID1 and pointID2 index the glyph table directly. Each result is cut to its first
		/// character for drawing.
		/// </summary>
		private static (string first, string second) MidpointGlyphs(TChartPointDefinition pointDefinition)
		{
			String first = GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[pointDefinition.pointID1]);
			String second = GlyphHelper.StringFromGlyphAsChar(PointTables.BasicPointGlyph[pointDefinition.pointID2]);
			return (FirstGlyph(first), FirstGlyph(second));
		}

		/// <summary>
		/// Keeps only the first UTF-16 character; null or empty input gives "".
		/// </summary>
		private static string FirstGlyph(string glyph)
		{
			return string.IsNullOrEmpty(glyph) ? "" : glyph.Substring(0, 1);
		}

		/// <summary>
		/// Stamp starts at -1. The two arrays have one slot per GeneratedImageVariant, so their
		/// size must stay in step with that enum.
		/// </summary>
		private sealed class GeneratedImageCacheEntry
		{
			public int Stamp = -1;
			public int ColorKey;
			public readonly ImageSource?[] Images = new ImageSource?[4];
			public readonly bool[] Built = new bool[4];
		}

		/// <summary>
		/// The integer values are used as array indices in the cache entry, so the member order and
		/// count matter.
		/// </summary>
		private enum GeneratedImageVariant
		{
			Square,
			SquareReversed,
			Wide,
			WideReversed,
		}

		/// <summary>
		/// A null value records a path that was missing or failed to decode, so it is not retried.
		/// </summary>
		private static readonly Dictionary<string, BitmapImage?> SourceImageCache = new Dictionary<string, BitmapImage?>(StringComparer.Ordinal);
		/// <summary>
		/// Entries are keyed by reference identity and live only while the definition object is
		/// reachable. Two definitions with equal fields therefore get separate caches.
		/// </summary>
		private static readonly ConditionalWeakTable<TChartPointDefinition, GeneratedImageCacheEntry> GeneratedImageCache = new ConditionalWeakTable<TChartPointDefinition, GeneratedImageCacheEntry>();
	}
}
