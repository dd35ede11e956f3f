using System;
using System.IO;
using System.Text;
using IWshRuntimeLibrary;
using Xunit;

namespace wellevia.Tests
{
    public class ShellLinkTests
    {
        [Fact]
        public void ReadsTargetArgumentsWorkingDirectoryAndIcon()
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            var header = new byte[76];
            BitConverter.GetBytes(0x4C).CopyTo(header, 0);
            BitConverter.GetBytes(0x2 | 0x10 | 0x20 | 0x40 | 0x80).CopyTo(header, 20); // LinkInfo, strings, IsUnicode
            BitConverter.GetBytes(3).CopyTo(header, 56);
            w.Write(header);

            // LinkInfo with a 0x24 header: the Unicode paths are read, not the ANSI ones.
            byte[] ansi = Encoding.ASCII.GetBytes("X\0"), basePath = Encoding.Unicode.GetBytes("C:\\Apps\\\0"), suffix = Encoding.Unicode.GetBytes("tool.exe\0");
            w.Write(0x24 + ansi.Length + basePath.Length + suffix.Length);
            foreach (var n in new[] { 0x24, 1, 0, 0x24, 0, 0x24, 0x24 + ansi.Length, 0x24 + ansi.Length + basePath.Length })
            {
                w.Write(n);
            }
            w.Write(ansi);
            w.Write(basePath);
            w.Write(suffix);

            foreach (var s in new[] { "C:\\Work", "-n café", "C:\\Apps\\tool.ico" })
            {
                w.Write((ushort)s.Length);
                w.Write(Encoding.Unicode.GetBytes(s));
            }

            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lnk");
            File.WriteAllBytes(file, stream.ToArray());
            try
            {
                var link = (IWshShortcut)new WshShell().CreateShortcut(file);
                Assert.Equal("C:\\Apps\\tool.exe", link.TargetPath);
                Assert.Equal("-n café", link.Arguments);
                Assert.Equal("C:\\Work", link.WorkingDirectory);
                Assert.Equal("C:\\Apps\\tool.ico,3", link.IconLocation);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
