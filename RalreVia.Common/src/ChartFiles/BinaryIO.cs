using System.Buffers.Binary;
using System.Text;

namespace RalreVia.Common.ChartFiles;

/// <summary>
/// Binary data encoding/decoding utilities for RalreVia chart files.
/// Provides methods to read and write various data types used in RalreVia data structures.
/// </summary>
internal static class BinaryIO
{
    /// <summary>
    /// Reads an ASCII string from a fixed-length field, stopping at the first 0 byte.
    /// </summary>
    /// <param name="data">The source byte array containing the data</param>
    /// <param name="offset">The starting position in the byte array</param>
    /// <param name="length">The length of the field in bytes</param>
    /// <returns>A trimmed ASCII string representation of the data</returns>
    public static string ReadAsciiPadded(byte[] data, int offset, int length)
    {
        // Find null terminator or use full length
        int end = 0;
        // Stops at the first 0 byte or after length bytes; the whole field must lie inside data,
        // or indexing throws.
        for (int i = 0; i < length && data[offset + i] != 0; i++, end++) { }

        // A field starting with 0, or a length of zero or less, yields an empty string.
        if (end == 0)
        {
            return "";
        }

        // Latin-1 maps one byte to one char, so any byte value decodes; Trim removes the space
        // padding WriteAsciiPadded adds, and also any leading or trailing spaces of the value
        // itself.
        return Encoding.Latin1.GetString(data, offset, end).Trim();
    }

    /// <summary>
    /// Reads a 16-bit integer from the specified position in little-endian format.
    /// </summary>
    /// <param name="data">The source byte array containing the data</param>
    /// <param name="offset">The starting position in the byte array</param>
    /// <returns>The 16-bit integer value</returns>
    public static short ReadInt16(byte[] data, int offset)
    {
        // Byte order is fixed regardless of the machine: bytes 34 12 read as 0x1234. The span
        // throws if fewer than 2 bytes remain after offset.
        return BinaryPrimitives.ReadInt16LittleEndian(new ReadOnlySpan<byte>(data, offset, 2));
    }

    /// <summary>
    /// Reads a 32-bit integer from the specified position in little-endian format.
    /// </summary>
    /// <param name="data">The source byte array containing the data</param>
    /// <param name="offset">The starting position in the byte array</param>
    /// <returns>The 32-bit integer value</returns>
    public static int ReadInt32(byte[] data, int offset)
    {
        // Needs 4 bytes from offset; bytes 01 00 00 00 read as 1.
        return BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(data, offset, 4));
    }

    /// <summary>
    /// Reads a 32-bit floating point value from the specified position in little-endian format.
    /// </summary>
    /// <param name="data">The source byte array containing the data</param>
    /// <param name="offset">The starting position in the byte array</param>
    /// <returns>The float value</returns>
    public static float ReadSingle(byte[] data, int offset)
    {
        return BinaryPrimitives.ReadSingleLittleEndian(new ReadOnlySpan<byte>(data, offset, 4));
    }

    /// <summary>
    /// Reads a 64-bit floating point value from the specified position in little-endian format.
    /// </summary>
    /// <param name="data">The source byte array containing the data</param>
    /// <param name="offset">The starting position in the byte array</param>
    /// <returns>The double value</returns>
    public static double ReadDouble(byte[] data, int offset)
    {
        return BinaryPrimitives.ReadDoubleLittleEndian(new ReadOnlySpan<byte>(data, offset, 8));
    }

    /// <summary>
    /// Reads an 8-bit byte from the specified position.
    /// </summary>
    /// <param name="data">The source byte array containing the data</param>
    /// <param name="offset">The starting position in the byte array</param>
    /// <returns>The byte value</returns>
    public static byte ReadByte(byte[] data, int offset)
    {
        // Throws IndexOutOfRangeException when offset is outside data.
        return data[offset];
    }

    // ============================================
    // WRITE OPERATIONS
    // ============================================

    /// <summary>
    /// Writes an ASCII string to a fixed-length field padded with spaces.
    /// </summary>
    /// <param name="data">The destination byte list to add data to</param>
    /// <param name="value">The string value to write</param>
    /// <param name="length">The length of the field in bytes</param>
    public static void WriteAsciiPadded(List<byte> data, string value, int length)
    {
        // Pad with spaces to the specified length; ReadAsciiPadded trims them on read.
        var bytes = Encoding.Latin1.GetBytes(value ?? "");
        // Longer values are cut to the field size, so the tail is lost without notice.
        var len = Math.Min(bytes.Length, length);
        for (int i = 0; i < len; i++)
        {
            data.Add(bytes[i]);
        }
        // Exactly length bytes are appended when length is not negative, keeping later fields at
        // fixed offsets: "AB" with length 5 writes 41 42 20 20 20.
        for (int i = len; i < length; i++)
        {
            data.Add((byte)' ');
        }
    }

    /// <summary>
    /// Writes a 16-bit integer to the byte list in little-endian format.
    /// </summary>
    /// <param name="data">The destination byte list to add data to</param>
    /// <param name="value">The 16-bit integer value to write</param>
    public static void WriteInt16(List<byte> data, short value)
    {
        // stackalloc keeps the scratch buffer off the heap; output is little-endian on every
        // platform, matching ReadInt16.
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteInt16LittleEndian(bytes, value);
        data.Add(bytes[0]);
        data.Add(bytes[1]);
    }

    /// <summary>
    /// Writes a 32-bit integer to the byte list in little-endian format.
    /// </summary>
    /// <param name="data">The destination byte list to add data to</param>
    /// <param name="value">The 32-bit integer value to write</param>
    public static void WriteInt32(List<byte> data, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        // Bytes go to the end of the list in order, so each field's position depends on every
        // earlier write.
        for (int i = 0; i < 4; i++)
        {
            data.Add(bytes[i]);
        }
    }

    /// <summary>
    /// Writes a 32-bit floating point value to the byte list in little-endian format.
    /// </summary>
    /// <param name="data">The destination byte list to add data to</param>
    /// <param name="value">The float value to write</param>
    public static void WriteSingle(List<byte> data, float value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteSingleLittleEndian(bytes, value);
        for (int i = 0; i < 4; i++)
        {
            data.Add(bytes[i]);
        }
    }

    /// <summary>
    /// Writes a 64-bit floating point value to the byte list in little-endian format.
    /// </summary>
    /// <param name="data">The destination byte list to add data to</param>
    /// <param name="value">The double value to write</param>
    public static void WriteDouble(List<byte> data, double value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteDoubleLittleEndian(bytes, value);
        for (int i = 0; i < 8; i++)
        {
            data.Add(bytes[i]);
        }
    }

    /// <summary>
    /// Writes an 8-bit byte to the byte list.
    /// </summary>
    /// <param name="data">The destination byte list to add data to</param>
    /// <param name="value">The byte value to write</param>
    public static void WriteByte(List<byte> data, byte value)
    {
        data.Add(value);
    }
}
