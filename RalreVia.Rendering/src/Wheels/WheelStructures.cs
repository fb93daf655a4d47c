/*
 * Encodes and decodes a fixed little-endian binary layout. BW appends shorts, ints, floats,
 * fixed-count arrays and zero-padded Latin-1 strings to a growing byte list. BR reads the same
 * shapes from a byte array and advances a caller-owned position. Reads must follow the exact field
 * order and counts used for writing, because the bytes carry no field markers. The T* classes hold
 * the values, with TWheelRecord2 owning fixed grids of them, and WheelColor converts stored
 * integer colors to and from WPF colors.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using System.Windows.Media;

namespace RalreVia.Rendering.Wheels;

/// Writer helpers for wheel-file persistence. Mirrors BR's helpers
/// at the byte level so written content can be decoded by BR.
internal static class BW
{
    /// <summary>
    /// Each writer emits little-endian bytes whatever the host byte order, which is the order BR's
    /// readers expect.
    /// </summary>
    public static void Int16(System.Collections.Generic.List<byte> o, short v)
    {
        // The stack scratch buffer avoids a heap allocation for every value written.
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteInt16LittleEndian(b, v);
        o.Add(b[0]); o.Add(b[1]);
    }
    public static void Int32(System.Collections.Generic.List<byte> o, int v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(b, v);
        for (int i = 0; i < 4; i++) o.Add(b[i]);
    }
    public static void Single(System.Collections.Generic.List<byte> o, float v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteSingleLittleEndian(b, v);
        for (int i = 0; i < 4; i++) o.Add(b[i]);
    }
    public static void Int16Array(System.Collections.Generic.List<byte> o, short[] a, int count)
    {
        // This writes exactly count items. Missing elements become zero and elements past count
        // are dropped, so a slot is always filled: for example, {7} with count 2 writes 7 then 0.
        for (int i = 0; i < count; i++) Int16(o, i < a.Length ? a[i] : (short)0);
    }
    public static void Int32Array(System.Collections.Generic.List<byte> o, int[] a, int count)
    {
        for (int i = 0; i < count; i++) Int32(o, i < a.Length ? a[i] : 0);
    }
    public static void SingleArray(System.Collections.Generic.List<byte> o, float[] a, int count)
    {
        for (int i = 0; i < count; i++) Single(o, i < a.Length ? a[i] : 0f);
    }
    public static void Bytes(System.Collections.Generic.List<byte> o, byte[] a, int count)
    {
        for (int i = 0; i < count; i++) o.Add(i < a.Length ? a[i] : (byte)0);
    }
    /// <summary>ASCII fixed-length string, padded with zeroes (matches BR.AsciiFixed).</summary>
    public static void AsciiFixed(System.Collections.Generic.List<byte> o, string s, int length)
    {
        // Null is treated as empty and writes length zero bytes. Text longer than length is cut
        // off, and characters outside Latin-1 become '?' through the encoding's default
        // replacement fallback.
        byte[] raw = Encoding.Latin1.GetBytes(s ?? "");
        for (int i = 0; i < length; i++) o.Add(i < raw.Length ? raw[i] : (byte)0);
    }
}

/// Little-endian binary readers for the fixed wheel-file layout.
internal static class BR
{
    public static short Int16(byte[] data, ref int pos)
    {
        // AsSpan throws if fewer than two bytes remain after pos, and pos only moves after a
        // successful read.
        var v = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(pos, 2));
        pos += 2;
        return v;
    }

    public static int Int32(byte[] data, ref int pos)
    {
        var v = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos, 4));
        pos += 4;
        return v;
    }

    public static float Single(byte[] data, ref int pos)
    {
        var v = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(pos, 4));
        pos += 4;
        return v;
    }

    public static short[] Int16Array(byte[] data, ref int pos, int count)
    {
        // A negative count throws here. A count of zero returns an empty array and leaves pos
        // unchanged.
        var arr = new short[count];
        for (int i = 0; i < count; i++)
            arr[i] = Int16(data, ref pos);
        return arr;
    }

    public static int[] Int32Array(byte[] data, ref int pos, int count)
    {
        var arr = new int[count];
        for (int i = 0; i < count; i++)
            arr[i] = Int32(data, ref pos);
        return arr;
    }

    public static float[] SingleArray(byte[] data, ref int pos, int count)
    {
        var arr = new float[count];
        for (int i = 0; i < count; i++)
            arr[i] = Single(data, ref pos);
        return arr;
    }

    public static byte[] Bytes(byte[] data, ref int pos, int count)
    {
        var arr = new byte[count];
        // Array.Copy throws if pos plus count runs past the end of data, and pos is not advanced
        // in that case.
        Array.Copy(data, pos, arr, 0, count);
        pos += count;
        return arr;
    }

    /// <summary>Read an ASCII fixed-length string (zero-terminated, padded to a fixed length).</summary>
    public static string AsciiFixed(byte[] data, ref int pos, int length)
    {
        // This scans for the first zero byte within the field. If the field extends past the end
        // of data, the indexer throws.
        int end = 0;
        while (end < length && data[pos + end] != 0) end++;
        // Bytes after the first zero are ignored, and Trim strips surrounding whitespace, so a
        // field written from "  AB " reads back as "AB". A field that starts with zero yields "".
        var s = end == 0 ? "" : Encoding.Latin1.GetString(data, pos, end).Trim();
        // pos advances by the full field length wherever the terminator fell, which keeps the next
        // field aligned.
        pos += length;
        return s;
    }
}

public class TCuspLines
{
    public short StyleAngular, StyleOther;
    public short WidthAngular, WidthOther;
    public int ColorAngular, ColorOther;
    public short ArrowOn10th, ArrowOn1st;
    public float ArrowWidth, ArrowLength;
    public short[] CircleNum = new short[2];
}

public class TCuspAnnot
{
    public short CuspStyle;
    public short ShowIntercepted;
    public short GlyphsOn;
    public float GlyphsSize;
    public short GlyphsBold, GlyphsItalic;
    public short DegsOn;
    public float DegsSize;
    public short DegsBold;
    public short MinsOn;
    public float MinsSize;
    public short MinsBold;
    public short[] CircleNum = new short[2];
    public float[] TickRatio = new float[2];
}

public class THouseNums
{
    public float PosRatio;
    public float NumsSize;
    public short NumsBold;
    public short[] CircleNum = new short[2];
}

public class TZodiacDial2
{
    public short GlyphType, SignFill;
    public float GlyphPos;
    public float GlyphsSize;
    public short GlyphsBold, GlyphsItalic;
    public float GlyphExpansion;
    public float Dummy1;
    public short ForceSignDividers;
    public float Dummy3;
    public short AntiClock;
    public short DivInterval;
    public float DivTickRatio;
    public short TickCircleInner;
    public int TickColor;
    public float TickRatioLarge, TickRatioSmall;
    public short TickIntLarge, TickIntSmall, TickIntTiny;
    public float TickRatioTiny;
    public short ZodiacType;
    public short[] CircleNum = new short[2];
}

public class TPlanets
{
    public float GlyphsSize;
    public short GlyphsBold, GlyphsItalic;
    public float DegsSize;
    public short DegsBold;
    public float MinsSize;
    public short TickWidth;
    public float SignsSize;
    public short GlyphsAsAbbr;
    public short SignsAsAbbr;
    public short[] CircleNum = new short[2];
    public float[] PosRatio = new float[5];
    public float[] TickRatio = new float[2];
    public short[] SegmentedTicks = new short[2];
    public byte[] Spare = new byte[12];
}

public class TAspectarian
{
    public short[] CircleNum = new short[2];
    public short[] ChartNum = new short[2];
    public float[] TickRatio = new float[2];
    public short[] TickWidth = new short[2];
}

public class TWheelRecord2
{
    public short Version;
    public short NumCircles, NumCharts, RadiusPixels, ChartHouses;
    public short OuterFill;
    public int   OuterFillColor;
    public short PrintThinLines;
    public float GraphicSize;
    public float Degrees;
    public short Anchor;
    public float AnchorDegrees;
    public short RHSDegMinSwap;
    public string Description = "";
    public string CentreGraphic = "";
    /// <summary>
    /// Each of the seven per-circle arrays has 20 slots. Any writer or reader of this record needs
    /// those counts to match.
    /// </summary>
    public float[] CircRad = new float[20];
    public short[] CircVisible = new short[20];
    public short[] CircLineStyle = new short[20];
    public short[] CircLineWidth = new short[20];
    public int[] CircLineColor = new int[20];
    public short[] CircFill = new short[20];
    public int[] CircFillColor = new int[20];

    public TCuspLines[,]     CuspLines = new TCuspLines[2, 5];
    public TCuspAnnot[,]     CuspAnnot = new TCuspAnnot[2, 5];
    public THouseNums[,]     HouseNums = new THouseNums[2, 5];
    public TZodiacDial2[,]   ZodiacDial = new TZodiacDial2[2, 5];
    public TPlanets[]        ExtrasRing = new TPlanets[5];
    public TAspectarian      Aspectarian = new TAspectarian();
    public TPlanets[]        PlanetsRing = new TPlanets[5];

    /// <summary>
    /// Every grid and ring cell is filled here, so code can set fields on CuspLines[c, r] or
    /// PlanetsRing[r] without null checks for c in 0..1 and r in 0..4.
    /// </summary>
    public TWheelRecord2()
    {
        for (int c = 0; c < 2; c++)
            for (int r = 0; r < 5; r++)
            {
                CuspLines[c, r] = new TCuspLines();
                CuspAnnot[c, r] = new TCuspAnnot();
                HouseNums[c, r] = new THouseNums();
                ZodiacDial[c, r] = new TZodiacDial2();
            }
        for (int r = 0; r < 5; r++)
        {
            ExtrasRing[r] = new TPlanets();
            PlanetsRing[r] = new TPlanets();
        }
    }
}

public static class WheelColor
{
    /// <summary>Convert a longint color (BGR) to a WPF Color.</summary>
    public static Color FromLongInt(int intColor)
    {
        // The low byte is red, the next byte is green and the third is blue, and the top byte is
        // ignored. For example, 0x00FF8000 gives R=0x00, G=0x80, B=0xFF.
        byte r = (byte)(intColor & 0xFF);
        byte g = (byte)((intColor >> 8) & 0xFF);
        byte b = (byte)((intColor >> 16) & 0xFF);
        // FromRgb makes the color fully opaque. ToLongInt ignores alpha and leaves the top byte
        // zero, so 0x00FF8000 round-trips unchanged but any high byte is lost.
        return Color.FromRgb(r, g, b);
    }

    /// <summary>Convert a WPF Color to a longint (BGR).</summary>
    public static int ToLongInt(Color c) =>
        (c.B << 16) | (c.G << 8) | c.R;
}
