// Stand-in for the COM "Windows Script Host Object Model" (IWshRuntimeLibrary), which dotnet build
// cannot import. TODO: reads the .lnk file itself.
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
        public object CreateShortcut(string pathLink) => null;
    }
}
