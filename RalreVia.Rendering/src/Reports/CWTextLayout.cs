/*
 * Turns lightly marked-up report text into wrapped lines for WPF rendering. Wrap first runs Parse,
 * which strips the tags into plain text, a list of bold/italic/underline runs and one centred
 * flag, and turns break tags and '|' into '\n'. Each '\n'-separated paragraph is then wrapped
 * greedily. FindFitEnd grows a line word by word, testing each candidate with Fits, which measures
 * an unwrapped FormattedText built with the runs clipped to that slice. CreateLine then measures
 * the chosen slice again to get its height and picks its alignment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace RalreVia.Rendering.Reports;

internal static class CWTextLayout
{
   /// <summary>
   /// HasToken matches tags without regard to case, and each On/Off pair also has a short alias
   /// ("&lt;b&gt;", "&lt;/b&gt;" and so on) that Parse checks.
   /// </summary>
   private const string BoldOn = "<BOLDON>";
   private const string BoldOff = "<BOLDOFF>";
   private const string ItalicOn = "<ITALICON>";
   private const string ItalicOff = "<ITALICOFF>";
   private const string UnderlineOn = "<UNDERLINEON>";
   private const string UnderlineOff = "<UNDERLINEOFF>";
   /// <summary>
   /// Either spelling sets the centred flag for the whole text, wherever it appears; there is no
   /// closing tag.
   /// </summary>
   private const string Centre = "<CENTRE>";
   private const string Center = "<CENTER>";
   /// <summary>
   /// Both forms become a '\n' paragraph break, as does a literal '|'.
   /// </summary>
   private const string Break1 = "<BR/>";
   private const string Break2 = "<BR />";
   /// <summary>
   /// Used as MaxTextWidth while measuring so FormattedText never wraps on its own; the wrap points
   /// are chosen here instead.
   /// </summary>
   private const double UnwrappedMeasureWidth = 1000000.0;

   /// <summary>
   /// Null text is treated as empty and yields an empty list.
   /// </summary>
   public static List<CWTextLine> Wrap(string sourceText, CWTextStyle style, double width)
   {
      var parsed = Parse(sourceText ?? "");
      var lines = new List<CWTextLine>();

      var paragraphStart = 0;
      // The <= lets text ending in '\n' visit a final empty paragraph, which adds no line.
      while (paragraphStart <= parsed.Text.Length)
      {
         var breakAt = parsed.Text.IndexOf('\n', paragraphStart);
         if (breakAt < 0)
            breakAt = parsed.Text.Length;

         AddWrappedParagraph(lines, parsed, style, width, paragraphStart, breakAt);
         if (breakAt >= parsed.Text.Length)
            break;
         paragraphStart = breakAt + 1;
      }

      return lines;
   }

   private static void AddWrappedParagraph(
      List<CWTextLine> lines,
      ParsedText parsed,
      CWTextStyle style,
      double width,
      int start,
      int end)
   {
      // Leading whitespace is dropped, and an empty or all-whitespace paragraph produces no line,
      // so consecutive breaks do not create blank lines.
      while (start < end && char.IsWhiteSpace(parsed.Text[start]))
         start++;

      if (start >= end)
         return;

      while (start < end)
      {
         var fitEnd = FindFitEnd(parsed, start, end, style, width);
         // Makes each pass consume at least one character so the loop always ends.
         if (fitEnd <= start)
            fitEnd = Math.Min(end, start + 1);

         // The line's text leaves out trailing whitespace, and nextStart skips it so the next line
         // does not begin with spaces.
         var trimmedEnd = TrimTrailingWhitespace(parsed.Text, fitEnd, start);
         var nextStart = fitEnd;
         while (nextStart < end && char.IsWhiteSpace(parsed.Text[nextStart]))
            nextStart++;

         // True only for the final line of each paragraph.
         var isParagraphEnd = nextStart >= end;
         lines.Add(CreateLine(parsed, style, start, trimmedEnd, width, isParagraphEnd));
         start = nextStart;
      }
   }

   private static int FindFitEnd(
      ParsedText parsed,
      int start,
      int end,
      CWTextStyle style,
      double width)
   {
      var text = parsed.Text;
      var lastFit = start;
      var position = start;

      // Each pass takes the next word (tokenStart stops just after its last non-space character)
      // plus the whitespace after it (up to tokenEnd), then tests whether the line from start
      // through that point still fits.
      while (position < end)
      {
         var tokenStart = position;
         while (tokenStart < end && !char.IsWhiteSpace(text[tokenStart]))
            tokenStart++;

         var tokenEnd = tokenStart;
         while (tokenEnd < end && char.IsWhiteSpace(text[tokenEnd]))
            tokenEnd++;

         if (Fits(parsed, start, tokenEnd, style, width))
         {
            lastFit = tokenEnd;
            position = tokenEnd;
            continue;
         }

         // A word that overflows after at least one fitting word moves to the next line.
         if (lastFit > start)
            return lastFit;

         // The first word alone is too wide, so it is split: characters are added one at a time
         // while they fit, never past the word's end, and at least one is always taken. If only
         // "abc" of "abcdef" fits, forcedEnd ends at start+3.
         var forcedEnd = start + 1;
         while (forcedEnd < tokenStart && Fits(parsed, start, forcedEnd + 1, style, width))
            forcedEnd++;
         return forcedEnd;
      }

      // Everything up to end fit; lastFit <= start only when start == end.
      return lastFit <= start ? end : lastFit;
   }

   private static int TrimTrailingWhitespace(string text, int end, int min)
   {
      // Never moves below min, so an all-whitespace slice shrinks to empty.
      while (end > min && char.IsWhiteSpace(text[end - 1]))
         end--;
      return end;
   }

   private static bool Fits(
      ParsedText parsed,
      int start,
      int end,
      CWTextStyle style,
      double width)
   {
      // Trailing spaces do not count against the width.
      var trimmedEnd = TrimTrailingWhitespace(parsed.Text, end, start);
      var text = parsed.Text[start..trimmedEnd];
      var runs = RunsForRange(parsed.Runs, start, trimmedEnd);
      var formatted = CreateFormattedText(text, style, runs, 1.0, UnwrappedMeasureWidth);
      // Allows half a unit of slack for rounding in the measured width.
      return formatted.WidthIncludingTrailingWhitespace <= width + 0.5;
   }

   private static CWTextLine CreateLine(
      ParsedText parsed,
      CWTextStyle style,
      int start,
      int end,
      double width,
      bool isParagraphEnd)
   {
      var text = parsed.Text[start..end];
      var runs = RunsForRange(parsed.Runs, start, end);
      var measured = CreateFormattedText(text, style, runs, 1.0, UnwrappedMeasureWidth);
      // A centre tag anywhere in the source overrides the style; otherwise Justified takes
      // precedence over style.Alignment.
      var alignment = parsed.Centered
         ? TextAlignment.Center
         : style.Justified
            ? TextAlignment.Justify
            : style.Alignment;

      // Height never falls below style.MinimumLineHeight.
      return new CWTextLine
      {
         Text = text,
         Style = style,
         Runs = runs,
         Alignment = alignment,
         Height = Math.Max(style.MinimumLineHeight, measured.Height),
         IsParagraphEnd = isParagraphEnd,
      };
   }

   /// <summary>
   /// Clips each run to [start, end) and shifts it to be relative to start. A run with Start 5 and
   /// Length 10 (chars 5 to 14), with range 8 to 20, gives runStart 8 and runEnd 15, so a new run
   /// at 0 with length 7.
   /// </summary>
   private static IReadOnlyList<CWInlineRun> RunsForRange(
      IReadOnlyList<CWInlineRun> runs,
      int start,
      int end)
   {
      var result = new List<CWInlineRun>();
      foreach (var run in runs)
      {
         var runStart = Math.Max(run.Start, start);
         var runEnd = Math.Min(run.Start + run.Length, end);
         // Runs wholly outside the range are dropped.
         if (runEnd > runStart)
         {
            result.Add(new CWInlineRun(
               runStart - start,
               runEnd - runStart,
               run.Bold,
               run.Italic,
               run.Underline));
         }
      }
      return result;
   }

   public static FormattedText CreateFormattedText(
      string text,
      CWTextStyle style,
      IReadOnlyList<CWInlineRun> runs,
      double pixelsPerDip,
      double maxWidth)
   {
      // The base typeface is always regular; bold, italic and underline come only from the runs
      // applied below, over their own character ranges.
      var formatted = new FormattedText(
         text,
         CultureInfo.CurrentCulture,
         FlowDirection.LeftToRight,
         style.Typeface(false, false),
         style.FontSize,
         style.Foreground,
         pixelsPerDip)
      {
         MaxTextWidth = Math.Max(1.0, maxWidth),
         TextAlignment = style.Alignment,
      };

      foreach (var run in runs)
      {
         if (run.Bold)
            formatted.SetFontWeight(FontWeights.Bold, run.Start, run.Length);
         if (run.Italic)
            formatted.SetFontStyle(FontStyles.Italic, run.Start, run.Length);
         if (run.Underline)
            formatted.SetTextDecorations(TextDecorations.Underline, run.Start, run.Length);
      }

      return formatted;
   }

   /// <summary>
   /// Single pass over the source: at each index the tag checks run in order, and any character
   /// that does not start a tag is copied, with '|' turned into '\n'.
   /// </summary>
   private static ParsedText Parse(string text)
   {
      var builder = new StringBuilder();
      var runs = new List<CWInlineRun>();
      var runStart = 0;
      var bold = false;
      var italic = false;
      var underline = false;
      var centered = false;

      // Closes the span since the last style change. The span is kept only if it is non-empty and
      // at least one style is on, and the next span starts at the current output length either
      // way.
      void FlushRun()
      {
         var length = builder.Length - runStart;
         if (length > 0 && (bold || italic || underline))
            runs.Add(new CWInlineRun(runStart, length, bold, italic, underline));
         runStart = builder.Length;
      }

      for (var i = 0; i < text.Length; i++)
      {
         if (HasToken(text, i, Centre) || HasToken(text, i, Center))
         {
            centered = true;
            // Adds the tag length minus one because the loop's i++ supplies the last step.
            i += HasToken(text, i, Centre) ? Centre.Length - 1 : Center.Length - 1;
            continue;
         }

         if (HasToken(text, i, BoldOn) || HasToken(text, i, "<b>"))
         {
            FlushRun();
            bold = true;
            i += (HasToken(text, i, BoldOn) ? BoldOn.Length : 3) - 1;
            continue;
         }
         if (HasToken(text, i, BoldOff) || HasToken(text, i, "</b>"))
         {
            FlushRun();
            bold = false;
            i += (HasToken(text, i, BoldOff) ? BoldOff.Length : 4) - 1;
            continue;
         }
         if (HasToken(text, i, ItalicOn) || HasToken(text, i, "<i>"))
         {
            FlushRun();
            italic = true;
            i += (HasToken(text, i, ItalicOn) ? ItalicOn.Length : 3) - 1;
            continue;
         }
         if (HasToken(text, i, ItalicOff) || HasToken(text, i, "</i>"))
         {
            FlushRun();
            italic = false;
            i += (HasToken(text, i, ItalicOff) ? ItalicOff.Length : 4) - 1;
            continue;
         }
         if (HasToken(text, i, UnderlineOn) || HasToken(text, i, "<u>"))
         {
            FlushRun();
            underline = true;
            i += (HasToken(text, i, UnderlineOn) ? UnderlineOn.Length : 3) - 1;
            continue;
         }
         if (HasToken(text, i, UnderlineOff) || HasToken(text, i, "</u>"))
         {
            FlushRun();
            underline = false;
            i += (HasToken(text, i, UnderlineOff) ? UnderlineOff.Length : 4) - 1;
            continue;
         }
         if (HasToken(text, i, Break1) || HasToken(text, i, Break2))
         {
            builder.Append('\n');
            i += (HasToken(text, i, Break1) ? Break1.Length : Break2.Length) - 1;
            continue;
         }

         var ch = text[i];
         builder.Append(ch == '|' ? '\n' : ch);
      }

      // Flushes the final span so styles left open at the end of the text still apply to it.
      FlushRun();
      return new ParsedText(builder.ToString(), runs, centered);
   }

   private static bool HasToken(string text, int index, string token)
   {
      // The length check rejects matches that would run past the end; the comparison ignores case
      // under the invariant culture.
      return index + token.Length <= text.Length &&
             string.Compare(text, index, token, 0, token.Length, true, CultureInfo.InvariantCulture) == 0;
   }

   /// <summary>
   /// Text has the tags removed, Runs index into Text, and Centered applies to every line.
   /// </summary>
   private sealed record ParsedText(string Text, IReadOnlyList<CWInlineRun> Runs, bool Centered);
}
