using System.Collections.Generic;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.ChartInterps;
using RalreVia.Common.Planets;

namespace RalreVia.Common.ChartFiles
{
    /// <summary>
    /// The header item that begins a Solar Fire v6 chart (.cht) file.
    /// </summary>
    /// <value>
    /// <para>Currently holds 86 bytes of data.</para>
    /// </value>
    public class SF6ChartHeader
    {
        /// <summary> Number of bytes used to encode a Solar Fire v6 chart header (.cht file). </summary>
        public const int             dataLength = 86;

        /// <summary> The file format version. Default is <see cref="SFChartFileType.SF_v6"/>. </summary>
        public SFChartFileType       VerInt         { get; set; } = SFChartFileType.SF_v6;

        /// <summary> A user-defined ASCII file description. </summary>
        public string                Description    { get; set; } = "";

        /// <summary> The number of charts stored in the (.cht) file. </summary>
        public int                   NumCharts      { get; set; }

        /// <summary>
        /// Provide a value for each property stored within this structure.
        /// </summary>
        public static SF6ChartHeader fromData(byte[] data, int offset = 0)
        {
            // Null or short input yields a default header with zero charts instead of throwing, so
            // a truncated file reads as empty.
            if (data == null || data.Length - offset < dataLength)
            {
                return new SF6ChartHeader
                    {
                    VerInt       = SFChartFileType.SF_v6,
                    Description  = "",
                    NumCharts    = 0,
                    };
            }
            // Layout is an Int16 version at 0, an 80-byte padded ASCII description at 2 and an
            // Int32 chart count at 82; 2 + 80 + 4 = 86 = dataLength.
            return new SF6ChartHeader
                {
                VerInt       = (SFChartFileType) (BinaryIO.ReadInt16(data, offset + 0)),
                Description  = BinaryIO.ReadAsciiPadded(data, offset + 2, 80),
                NumCharts    = BinaryIO.ReadInt32(data, offset + 82),
                };
        }

        /// <summary>
        /// Return a byte array to represent property values, to be written to a Solar Fire chart (.cht) file.
        /// </summary>
        public byte[] toData()
        {
            // Writes must keep the same order and widths as fromData reads.
            List<byte> bytes = new (dataLength);
            BinaryIO.WriteInt16(bytes, (short) VerInt);
            BinaryIO.WriteAsciiPadded(bytes, Description, 80);
            BinaryIO.WriteInt32(bytes, NumCharts);
            return bytes.ToArray();
        }
    }
}
