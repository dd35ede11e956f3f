// Stand-in for the COM "Windows Script Host Object Model" (IWshRuntimeLibrary), which dotnet build
// cannot import. It has only the members the program calls, and CreateShortcut reads the .lnk file
// itself, in the Shell Link binary format ([MS-SHLLINK]), instead of asking COM.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; }
        string Arguments { get; }
        string WorkingDirectory { get; }
        string IconLocation { get; }
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink) => new WshShortcut(File.ReadAllBytes(pathLink));
    }

    internal class WshShortcut : IWshShortcut
    {
        public string TargetPath { get; } = string.Empty;
        public string Arguments { get; }
        public string WorkingDirectory { get; }
        public string IconLocation { get; }

        /// <summary>
        /// The target is LinkInfo's LocalBasePath + CommonPathSuffix (the Unicode ones when its header
        /// has them); a link without them (an ID list only, a network share) gets an empty target.
        /// </summary>
        internal WshShortcut(byte[] b)
        {
            var flags = BitConverter.ToInt32(b, 20);
            var pos = 76;
            if ((flags & 0x1) != 0)
                pos += 2 + BitConverter.ToUInt16(b, pos);
            if ((flags & 0x2) != 0)
            {
                if ((BitConverter.ToInt32(b, pos + 8) & 0x1) != 0)
                    TargetPath = BitConverter.ToInt32(b, pos + 4) >= 0x24
                        ? Unicode(b, pos + BitConverter.ToInt32(b, pos + 28)) + Unicode(b, pos + BitConverter.ToInt32(b, pos + 32))
                        : Ansi(b, pos + BitConverter.ToInt32(b, pos + 16)) + Ansi(b, pos + BitConverter.ToInt32(b, pos + 24));
                pos += BitConverter.ToInt32(b, pos);
            }

            var unicode = (flags & 0x80) != 0;
            string Next(int flag)
            {
                if ((flags & flag) == 0) return string.Empty;
                var length = BitConverter.ToUInt16(b, pos) * (unicode ? 2 : 1);
                var text = (unicode ? Encoding.Unicode : Encoding.GetEncoding(0)).GetString(b, pos + 2, length);
                pos += 2 + length;
                return text;
            }
            Next(0x4); // NAME_STRING
            Next(0x8); // RELATIVE_PATH
            WorkingDirectory = Next(0x10);
            Arguments = Next(0x20);
            IconLocation = Next(0x40) + "," + BitConverter.ToInt32(b, 56);
        }

        private static string Ansi(byte[] b, int i) => Encoding.GetEncoding(0).GetString(b, i, Array.IndexOf(b, (byte)0, i) - i);

        private static string Unicode(byte[] b, int i)
        {
            var end = i;
            while (b[end] != 0 || b[end + 1] != 0) end += 2;
            return Encoding.Unicode.GetString(b, i, end - i);
        }
    }
}
