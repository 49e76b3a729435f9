using System.IO;
using System.Security.Cryptography;

namespace RemarkableSync.Services;

/// <summary>
/// Copies the bundled rmapi.exe to the target path. Idempotent: only
/// overwrites when the existing file doesn't match the bundled one
/// (same length and SHA256).
/// </summary>
public sealed class RmapiInstaller
{
    private readonly string _targetPath;

    public RmapiInstaller(string targetPath)
    {
        _targetPath = targetPath;
    }

    public void Install(Action<string> progress)
    {
        // The Resources subfolder is checked first, then the application root.
        var bundled = Path.Combine(AppContext.BaseDirectory, "Resources", "rmapi.exe");
        if (!File.Exists(bundled))
        {
            // Fall back to a flat layout with the binary at the root.
            var alt = Path.Combine(AppContext.BaseDirectory, "rmapi.exe");
            if (File.Exists(alt)) bundled = alt;
        }

        if (!File.Exists(bundled))
        {
            // With no bundled copy, an existing target is kept as-is.
            if (File.Exists(_targetPath)) return; // already installed at the user location from a previous run.
            throw new FileNotFoundException("Bundled rmapi.exe not found. Reinstall the app.");
        }

        // True when the target already exists, which decides between install and update wording.
        var targetExists = File.Exists(_targetPath);
        if (targetExists && FilesIdentical(bundled, _targetPath))
            return;

        progress(targetExists ? "Updating reMarkable CLI..." : "Installing reMarkable CLI...");
        Directory.CreateDirectory(Path.GetDirectoryName(_targetPath)!);
        File.Copy(bundled, _targetPath, overwrite: true);
        progress("rmapi ready");
    }

    private static bool FilesIdentical(string a, string b)
    {
        var ia = new FileInfo(a);
        var ib = new FileInfo(b);
        // Differing lengths settle it without hashing either file.
        if (ia.Length != ib.Length) return false;

        using var fa = ia.OpenRead();
        using var fb = ib.OpenRead();
        // Both files are hashed in full; equal hashes mean the copy is skipped.
        return SHA256.HashData(fa).SequenceEqual(SHA256.HashData(fb));
    }
}
