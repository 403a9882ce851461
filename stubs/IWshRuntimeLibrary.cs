// Stand-in for the Windows Script Host Object Model, a COM type library that only Windows provides
// and that the .NET SDK's MSBuild cannot import. It declares only the members App calls so that the
// project compiles off Windows; nothing implements it, and shortcuts are made only on Windows, where
// the build uses the COM reference instead (see src/USB_Encrypt_App.csproj).
namespace IWshRuntimeLibrary
{
    public interface WshShell
    {
        object CreateShortcut(string pathLink);
    }

    public interface IWshShortcut
    {
        string Arguments { get; set; }
        string Description { get; set; }
        string IconLocation { get; set; }
        string TargetPath { get; set; }
        int WindowStyle { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }
}
