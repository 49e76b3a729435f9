using RemarkableSync.Services;

namespace RemarkableSync.Tests;

/// <summary>
/// A fresh support folder with the bundled CLI (stubs/rmapi) installed in it, joined to an
/// RmapiClient as AppViewModel joins them; its cloud is the "cloud" folder beside the config.
/// </summary>
public sealed class Support : IDisposable
{
    public Support()
    {
        new RmapiInstaller(RmapiPath).Install(_ => { });
        Rmapi = new RmapiClient(RmapiPath, ConfigPath, Dir);
    }

    public string Dir { get; } = Directory.CreateTempSubdirectory("rmsync-").FullName;
    public string RmapiPath => Path.Combine(Dir, "rmapi.exe");
    public string ConfigPath => Path.Combine(Dir, "rmapi.conf");
    public string Cloud => Path.Combine(Dir, "cloud");
    public RmapiClient Rmapi { get; }

    public static string Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}
