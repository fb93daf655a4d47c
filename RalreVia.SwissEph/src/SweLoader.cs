/*
 * Redirects the native library name swedll64.dll to libswe.so.2 on non-Windows systems, so the Swe
 * bindings can resolve their native calls there.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RalreVia.SwissEph
{
    /// <summary>Maps Swe's "swedll64.dll" to Debian's libswe.so.2 when not on Windows.</summary>
    internal static class SweLoader
    {
        /// <summary>
        /// Returning IntPtr.Zero leaves the name to the runtime's default probing, which covers
        /// Windows, other names and a failed load.
        /// </summary>
        [ModuleInitializer]
        internal static void Register() =>
            NativeLibrary.SetDllImportResolver(typeof(Swe).Assembly, (name, assembly, path) =>
                name == "swedll64.dll" && !OperatingSystem.IsWindows() && NativeLibrary.TryLoad("libswe.so.2", out var handle)
                    ? handle : IntPtr.Zero);
    }
}
