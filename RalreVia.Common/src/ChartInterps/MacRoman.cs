using System.Text;

namespace RalreVia.Common.ChartInterps;

/// <summary>Decodes Mac OS Roman text (code page 10000).</summary>
internal static class MacRoman
{
    private static readonly Encoding Encoding = CreateEncoding();

    private static Encoding CreateEncoding()
    {
        // On .NET Core code page 10000 is not built in, so the provider must be registered before
        // GetEncoding, which would otherwise throw. This runs once, from the static field
        // initialiser.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(10000);
    }

    public static string GetString(byte[] data) => Encoding.GetString(data);
}
