/*
 * Converts an 82-byte chart header to and from bytes: a 16-bit file-type version code, then an
 * 80-character padded ASCII description.
 */
namespace RalreVia.Common.ChartFiles;

public class SF5ChartHeader
{
	public static SF5ChartHeader fromData(byte[] data, int offset = 0) {
		SF5ChartHeader result = new()
		{
			Version = (SFChartFileType)BinaryIO.ReadInt16(data, offset),
			Description = BinaryIO.ReadAsciiPadded(data, offset + 2, 80)
		};

		return result;
  }
	
	public byte[] toData() {
		// The capacity is only a starting size; the returned array's length comes from what the
		// two writes append.
		List<byte> data = new(dataLength);
		BinaryIO.WriteInt16(data, (short)Version);
		BinaryIO.WriteAsciiPadded(data, Description, 80);
		return data.ToArray();
  }
	
  public SFChartFileType Version { get; set; } = SFChartFileType.SF_v5;
  public string Description { get; set; } = "";

  public const int dataLength = 2 + 80; // 82 bytes
}
