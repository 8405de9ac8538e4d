/*
 * Holds the user32 message numbers, list-view column flags and struct layouts needed to send
 * list-view and header messages and to paint a window directly. The structs are sequential, so
 * their fields map one to one onto the native layouts that the imported functions read and write.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32Types
{
    /// <summary>
    /// Appels user32 et structures des listes (en-têtes, colonnes, peinture).
    /// </summary>
    public static class Win32
    {
        public const int WM_ERASEBKGND = 0x0014;
        public const int WM_PAINT = 0x000F;
        public const int WM_KEYDOWN = 0x0100;
        public const int WM_KEYUP = 0x0101;
        public const int LVM_FIRST = 0x1000;
        /// <summary>
        /// Derived from LVM_FIRST as in the native headers, so LVM_GETHEADER is 0x1000 + 31.
        /// </summary>
        public const int LVM_GETHEADER = LVM_FIRST + 31;
        public const int HDM_FIRST = 0x1200;
        public const int HDM_SETIMAGELIST = HDM_FIRST + 8;
        /// <summary>
        /// Flag bits OR'd into LVCOLUMN.mask to say which of its fields the call should read or
        /// fill.
        /// </summary>
        public const int LVCF_FMT = 0x0001;
        public const int LVCF_WIDTH = 0x0002;
        public const int LVCF_TEXT = 0x0004;
        public const int LVCF_SUBITEM = 0x0008;
        public const int LVCF_IMAGE = 0x0010;
        public const int LVCF_ORDER = 0x0020;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LVCOLUMN
        {
            public int mask;
            public int fmt;
            public int cx;
            /// <summary>
            /// This is a raw pointer, so the caller allocates and frees the UTF-16 text buffer, and
            /// cchTextMax gives its size in characters.
            /// </summary>
            public IntPtr pszText;
            public int cchTextMax;
            public int iSubItem;
            public int iImage;
            public int iOrder;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left, top, right, bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PAINTSTRUCT
        {
            public IntPtr hdc;
            public int fErase;
            public RECT rcPaint;
            public int fRestore;
            public int fIncUpdate;
            /// <summary>
            /// The fixed 32-byte block keeps the marshaled struct at its native size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] rgbReserved;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The by-ref overload lets the list view read and fill the LVCOLUMN in place.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, ref LVCOLUMN lParam);

        /// <summary>
        /// Each BeginPaint needs a matching EndPaint with the same PAINTSTRUCT.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr BeginPaint(IntPtr hWnd, ref PAINTSTRUCT lpPaint);

        [DllImport("user32.dll")]
        public static extern bool EndPaint(IntPtr hWnd, ref PAINTSTRUCT lpPaint);
    }
}
