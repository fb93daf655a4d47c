using System.Text;

namespace RalreVia.AcsAtlas;

/// <summary>
/// Cognate of the C++ c_fixsize&lt;char,61&gt; buffer: pre-sized StringBuilder for native interop.
/// </summary>
internal static class AcsBuf
{
    /// <summary>
    /// The marshaller sizes the native buffer from the builder's capacity, so this must cover the
    /// longest string the library writes.
    /// </summary>
    public const int kStringBufferSize = 61;

    /// <summary>Creates a StringBuilder with at least <paramref name="capacity"/> chars (default kStringBufferSize).</summary>
    public static StringBuilder New(int capacity = kStringBufferSize) => new StringBuilder(capacity);

    /// <summary>
    /// Returns the buffer's contents with trailing whitespace trimmed.
    /// </summary>
    public static string ToTrimmedString(StringBuilder sb) => sb.ToString().TrimEnd();
}
