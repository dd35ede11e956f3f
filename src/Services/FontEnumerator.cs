/*
 * Lists the font family names installed for the screen. It asks GDI to enumerate families on the
 * screen device context and collects the face name passed to each callback. Names on the skip list
 * of symbol and icon fonts, and names starting with "@", are dropped. The rest are deduplicated
 * and sorted without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace wellevia.Services
{
    public static class FontEnumerator
    {
        /// <summary>
        /// Callback shape that EnumFontFamilies calls once per font family. Returning false stops
        /// the enumeration.
        /// </summary>
        private delegate bool EnumFontFamiliesProc(ref LOGFONT lplf, IntPtr el, IntPtr data, IntPtr lParam);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int EnumFontFamilies(IntPtr hdc, string pszFaceName, EnumFontFamiliesProc lpEnumFontFamiliesProc, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        public static List<string> GetInstalledFonts()
        {
            List<string> fonts = new List<string>();
            IntPtr hdc = GetDC(IntPtr.Zero); // Screen DC

            try
            {
                // A null face name asks for one entry per installed family. The lambda runs only
                // inside this call, so the list is complete when the call returns.
                EnumFontFamilies(hdc, null, (ref LOGFONT lf, IntPtr el, IntPtr data, IntPtr lParam) =>
                {
                    // Names beginning with "@" are the vertical-writing variants GDI reports next
                    // to a family. The skip-list check ignores case.
                    if (!_skipFonts.Contains(lf.lfFaceName, StringComparer.OrdinalIgnoreCase) && !lf.lfFaceName.StartsWith("@"))
                    {
                        fonts.Add(lf.lfFaceName);
                    }

                    return true; // Continue enumeration
                }, IntPtr.Zero);
            }
            finally
            {
                // Runs in finally, so the screen DC is released even if the callback throws.
                ReleaseDC(IntPtr.Zero, hdc);
            }

            // Remove duplicates and sort alphabetically
            return fonts.Distinct().OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Sequential Unicode layout matching the native LOGFONTW, so lfFaceName is marshalled from
        /// a fixed 32-character buffer. Each byte field is marshalled as one byte, which keeps the
        /// offsets of the later fields right.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LOGFONT
        {
            public int lfHeight;
            public int lfWidth;
            public int lfEscapement;
            public int lfOrientation;
            public int lfWeight;
            [MarshalAs(UnmanagedType.U1)]
            public byte lfItalic;
            [MarshalAs(UnmanagedType.U1)]
            public byte lfUnderline;
            [MarshalAs(UnmanagedType.U1)]
            public byte lfStrikeOut;
            [MarshalAs(UnmanagedType.U1)]
            public byte lfCharSet;
            [MarshalAs(UnmanagedType.U1)]
            public byte lfOutPrecision;
            [MarshalAs(UnmanagedType.U1)]
            public byte lfClipPrecision;
            [MarshalAs(UnmanagedType.U1)]
            public byte lfQuality;
            [MarshalAs(UnmanagedType.U1)]
            public byte lfPitchAndFamily;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string lfFaceName;
        }

        /// <summary>
        /// Symbol and icon font families hidden from the list, matched by name without regard to
        /// case.
        /// </summary>
        private static List<string> _skipFonts = new List<string>
        {
            "Bookshelf Symbol 7",
            "Marlett",
            "MS Reference Specialty",
            "MS Outlook",
            "MT Extra",
            "Segoe Fluent Icons",    
            "Segoe MDL2 Assets",
            "Webdings",
            "Wingdings",
            "Wingdings 2",
            "Wingdings 3"
        };
    }


}
