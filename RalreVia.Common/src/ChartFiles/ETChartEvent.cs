/*
 * Reads and writes one chart event as an event-details block, then a 4-byte little-endian length,
 * then that many Latin1 comment bytes. fromData stores the number of bytes it read in dataLength,
 * so a caller walking a list of events knows where the next one starts; toData writes the same
 * layout back.
 */
using System.Text;

namespace RalreVia.Common.ChartFiles;

public class ETChartEvent
{
    /// <summary>
    /// Total bytes for event data
    /// </summary>
    public int dataLength { get; set; }

    public ETEventDetails EventDetails { get; set; } = new ETEventDetails();
    public string Comments { get; set; } = "";

    public ETChartEvent() { }

    public bool isEqual(ETChartEvent? other)
    {
        if (other == null) return false;
        if (!EventDetails.isEqual(other.EventDetails)) return false;
        return string.Equals(Comments, other.Comments, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj) => obj is ETChartEvent o && isEqual(o);
    public override int GetHashCode() => HashCode.Combine(EventDetails, Comments);

    public static ETChartEvent fromData(byte[] data, int offset = 0)
    {
        var result = new ETChartEvent();

        result.EventDetails = ETEventDetails.fromData(data, offset);
        // The details block is taken to span exactly 115 bytes, and the comment length prefix
        // follows it.
        int pos = offset + 115;
        var commentsLength = BinaryIO.ReadInt32(data, pos);
        pos += 4;

        if (commentsLength > 0)
        {
            result.Comments = Encoding.Latin1.GetString(data, pos, commentsLength);
            pos += commentsLength;
        }
        else
        {
            result.Comments = "";
        }

        // The size is 115 detail bytes plus 4 length bytes plus the comments, so a length of 10
        // gives 129. A zero or negative length counts as no comment bytes and gives 119.
        result.dataLength = 119 + Math.Max(0, commentsLength);
        return result;
    }

    public byte[] toData()
    {
        var data = new List<byte>();

        data.AddRange(EventDetails.toData());

        var commentBytes = Encoding.Latin1.GetBytes(Comments ?? "");
        BinaryIO.WriteInt32(data, commentBytes.Length);
        if (commentBytes.Length > 0)
        {
            data.AddRange(commentBytes);
        }

        return data.ToArray();
    }
}
