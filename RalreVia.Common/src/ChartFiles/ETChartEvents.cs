/*
 * Reads and writes a list of chart events as a 4-byte little-endian count followed by the events
 * packed back to back. fromData relies on each event's own dataLength to find where the next event
 * begins, and adds these up into the list's dataLength.
 */
namespace RalreVia.Common.ChartFiles;

public class ETChartEvents
{
    public List<ETChartEvent> events { get; set; } = new();
    /// <summary>
    /// Stays -1 until fromData sets it to the number of bytes read.
    /// </summary>
    public int dataLength { get; set; } = -1;

    public ETChartEvents() { }

    public bool isEqual(ETChartEvents? other)
    {
        if (other == null) return false;
        if (events.Count != other.events.Count) return false;
        for (int i = 0; i < events.Count; i++)
        {
            if (!events[i].isEqual(other.events[i])) return false;
        }
        return true;
    }

    public override bool Equals(object? obj) => obj is ETChartEvents o && isEqual(o);
    /// <summary>
    /// Uses only the count, so lists that isEqual treats as equal always get the same hash.
    /// </summary>
    public override int GetHashCode() => events.Count;

    private const int kMaxReasonableEvents = 1000;

    public static ETChartEvents fromData(byte[] data, int offset = 0)
    {
        var result = new ETChartEvents();
        result.dataLength = 0;

        var count = BinaryIO.ReadInt32(data, offset);
        // A negative count, or one above 1000, throws before any event is read.
        if (count < 0 || count > kMaxReasonableEvents)
        {
            throw new InvalidOperationException(
                $"Invalid number of chart events: {count} (max {kMaxReasonableEvents})");
        }

        int pos = offset + 4;
        result.dataLength = 4;

        for (int i = 0; i < count; i++)
        {
            var evt = ETChartEvent.fromData(data, pos);
            result.events.Add(evt);
            pos += evt.dataLength;
            // The total is the 4 count bytes plus each event's size, so events of 129 and 119
            // bytes give 252.
            result.dataLength += evt.dataLength;
        }

        return result;
    }

    public byte[] toData()
    {
        var data = new List<byte>();

        BinaryIO.WriteInt32(data, events.Count);
        foreach (var evt in events)
        {
            data.AddRange(evt.toData());
        }

        return data.ToArray();
    }
}
