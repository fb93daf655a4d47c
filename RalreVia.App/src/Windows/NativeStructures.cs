/*
 * Defines sequential-layout structs for reading and writing fixed memory layouts through a
 * pointer. Each type copies native memory into a managed value with FromPointer, and edits to that
 * value reach native memory only after WriteToPointer copies it back.
 */
using System.Runtime.InteropServices;

namespace RalreVia.App.Windows
{
    /// <summary>
    /// Sequential layout keeps declared field order, so these four ints must stay in this order to
    /// match the memory read and written.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public static NativeRect FromPointer(nint pointer)
        {
            return Marshal.PtrToStructure<NativeRect>(pointer);
        }

        public readonly void WriteToPointer(nint pointer)
        {
            // Passing false skips freeing the old contents at the pointer; the fields here are
            // plain ints, so nothing needs freeing.
            Marshal.StructureToPtr(this, pointer, false);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MinMaxInfo
    {
        /// <summary>
        /// Reserved sits first so later fields land at their offsets; removing it would shift every
        /// field.
        /// </summary>
        public NativePoint Reserved;
        public NativePoint MaxSize;
        public NativePoint MaxPosition;
        public NativePoint MinTrackSize;
        public NativePoint MaxTrackSize;

        public static MinMaxInfo FromPointer(nint pointer)
        {
            return Marshal.PtrToStructure<MinMaxInfo>(pointer);
        }

        public readonly void WriteToPointer(nint pointer)
        {
            Marshal.StructureToPtr(this, pointer, false);
        }
    }

    /// <summary>
    /// WindowPos is a structure used when working with window procedures.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WindowPos
    {
        public nint Hwnd;
        public nint HwndInsertAfter;
        public int X;
        public int Y;
        public int Cx;
        public int Cy;
        public int Flags;

        public static WindowPos FromPointer(nint pointer)
        {
            return Marshal.PtrToStructure<WindowPos>(pointer);
        }

        public readonly void WriteToPointer(nint pointer)
        {
            Marshal.StructureToPtr(this, pointer, false);
        }
    }
}
