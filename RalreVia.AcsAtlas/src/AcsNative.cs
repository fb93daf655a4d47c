/*
 * Declares the entry points of the native acsatlas64 library so managed code can call them
 * directly. Every import uses the cdecl convention. String inputs are copied to null-terminated
 * ANSI text. StringBuilder parameters are passed as writable character buffers whose size is their
 * capacity. int arrays marked In/Out are copied to the native side and copied back afterwards. The
 * results come back as int or short codes, or through out parameters.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace RalreVia.AcsAtlas;

/// <summary>
/// P/Invoke to the acsatlas64 native library.
/// </summary>
public static class AcsNative
{
    /// <summary>
    /// The runtime resolves this base name using the platform's usual library naming and search
    /// rules, for example acsatlas64.dll on Windows.
    /// </summary>
    private const string DLL = "acsatlas64";
    /// <summary>
    /// Shared by every import so that all declarations match the native exports' calling
    /// convention; a mismatch can corrupt the call stack on platforms where the convention matters.
    /// </summary>
    private const CallingConvention Cdecl = CallingConvention.Cdecl;

    /// <summary>
    /// LPStr with CharSet.Ansi sends a temporary null-terminated ANSI copy of the path; the native
    /// side does not receive the managed string itself.
    /// </summary>
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern void acsa_set_atlas_path([MarshalAs(UnmanagedType.LPStr)] string path);
    [DllImport(DLL, CallingConvention = Cdecl)]
    public static extern void ReadVersion2();
    [DllImport(DLL, CallingConvention = Cdecl)]
    public static extern void InitializeAtlasVariables();
    [DllImport(DLL, CallingConvention = Cdecl)]
    public static extern void CloseAtlasFiles();

    /// <summary>
    /// Both strings are nullable, and a null argument is marshaled as a null pointer rather than as
    /// an empty string.
    /// </summary>
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern void AddCountryAlternate(int countryIndex, [MarshalAs(UnmanagedType.LPStr)] string? alternateName, [MarshalAs(UnmanagedType.LPStr)] string? alternateAbbr);
    [DllImport(DLL, CallingConvention = Cdecl)]
    public static extern int GetCountryCount();
    /// <summary>
    /// The country name and abbreviation are written into the StringBuilder buffers, so each must
    /// be created with enough capacity beforehand; AcsBuf.New supplies 61 characters by default.
    /// </summary>
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern int GetCountryAtIndexA(StringBuilder countryname, StringBuilder abbreviation, int countrynumber);
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern int SetCountryByNameA([MarshalAs(UnmanagedType.LPStr)] string countryname);
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern int SetCountryByNameA_AlternatesExcluded([MarshalAs(UnmanagedType.LPStr)] string countryname);
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern int SetCountryByNameA_AlternatesOnly([MarshalAs(UnmanagedType.LPStr)] string countryname);
    [DllImport(DLL, CallingConvention = Cdecl)]
    public static extern int SetCountryByIndex(int countrynumber);
    [DllImport(DLL, CallingConvention = Cdecl)]
    public static extern int GetAlternateCount();
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern int GetAlternateAtIndexA(StringBuilder altName, StringBuilder altAbbrev, int nalt);

    [DllImport(DLL, CallingConvention = Cdecl)]
    public static extern int GetCityCount();
    /// <summary>
    /// The markPrimary string is input only; the city name comes back in the cityname buffer and
    /// the int return value is the call's result code.
    /// </summary>
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern int GetCityAtIndexA(StringBuilder cityname, int citynumber, [MarshalAs(UnmanagedType.LPStr)] string markPrimary);
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern int GetCityForLookup(StringBuilder cityname, int citynumber);
    /// <summary>
    /// The datafields array is caller-owned and marked In/Out, so values the native code writes
    /// into it are copied back to the managed array after the call.
    /// </summary>
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern int FindCityA([MarshalAs(UnmanagedType.LPStr)] string placename, StringBuilder city, StringBuilder county, StringBuilder country, [In, Out] int[] datafields);
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern int GetIndexesOfDuplicateCitiesA([MarshalAs(UnmanagedType.LPStr)] string cityname, [In, Out] int[] indexes);
    [DllImport(DLL, CallingConvention = Cdecl)]
    public static extern void ReadDataFields(int citynumber, [In, Out] int[] datafields);

    /// <summary>
    /// This is the only count here returned as a 16-bit short; the other counts are int.
    /// </summary>
    [DllImport(DLL, CallingConvention = Cdecl)]
    public static extern short GetCountyCount();
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern int GetCountyNameFromNumberA(StringBuilder county, int cn);
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern void CountyFromFile(int nsoc, int ncounty, StringBuilder county);

    /// <summary>
    /// The out short parameters are set by the native code, and zoneName is an output buffer, so
    /// its capacity must be large enough for the zone name.
    /// </summary>
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern short ACStimechangelookupA(short month, short day, short year, short hour, short minute, short tzin, short ttin, out short tzout, out short ttout, out short flagout, StringBuilder zoneName);
    /// <summary>
    /// Unlike the other lookup, this call takes a float longitude and returns the zone as a float
    /// through tzone.
    /// </summary>
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern short GetACSZone(short yyyy, short mm, short dd, short hh, short mins, short tzin, short ttin, float longi, out float tzone, StringBuilder zoneName);
    [DllImport(DLL, CallingConvention = Cdecl)]
    public static extern int BuildChangesTable(int tzin, int ttin, int endyear, int bGMT, int bExpandUS);
    /// <summary>
    /// The zone and type for entry tcindex come back through the out ints.
    /// </summary>
    [DllImport(DLL, CallingConvention = Cdecl)]
    public static extern int GetChangeAtIndex(int tcindex, out int zone, out int type);
    [DllImport(DLL, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern void GetZoneTypeAbbreviationA(StringBuilder ztabbr, int zone, int type);
}
