using System.IO;

namespace RemarkableSync.Services;

public static class RemarksRenderer
{
    /// <summary>
    /// True when remarks-render.exe is bundled, looked up as RmapiInstaller looks up rmapi.exe: the
    /// Resources folder, then the app's folder.
    /// </summary>
    public static bool IsAvailable()
        => File.Exists(Path.Combine(AppContext.BaseDirectory, "Resources", "remarks-render.exe"))
           || File.Exists(Path.Combine(AppContext.BaseDirectory, "remarks-render.exe"));
}
