using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using RemarkableSync.Models;

namespace RemarkableSync.Services;

/// <summary>
/// C# client for the bundled rmapi.exe. Drives the CLI as a subprocess:
/// argument-list form, stdin-piped pairing code, JSON stat for existence,
/// "get"/"geta" for downloads with pickup of the new file by extension.
///
///   - pairing backs up rmapi.conf and restores it when pairing fails,
///   - every call returns stdout+stderr merged,
///   - remote download picks the new file in localDir by extension priority
///     (-annotations.pdf first, then .pdf/.epub, then .rmdoc, else anything),
///   - failures throw RmapiException.
/// </summary>
public sealed class RmapiClient
{
    /// <summary>
    /// Path of the CLI executable; every subprocess runs this file.
    /// </summary>
    private readonly string _binaryPath;
    private readonly string _configPath;
    /// <summary>
    /// Default working directory for the CLI when a call gives no cwd of its own.
    /// </summary>
    private readonly string _workDir;

    public RmapiClient(string binaryPath, string configPath, string workDir)
    {
        _binaryPath = binaryPath;
        _configPath = configPath;
        _workDir = workDir;
    }

    public string BinaryPath => _binaryPath;
    public string ConfigPath => _configPath;

    public bool IsInstalled() => File.Exists(_binaryPath);

    /// <summary>True when a valid rmapi.conf exists (a bare `ls /` succeeds).</summary>
    public async Task<bool> IsPairedAsync(CancellationToken ct = default)
    {
        try
        {
            // Any non-zero exit, timeout or start failure counts as not paired rather than an
            // error.
            var r = await RunAsync(new[] { "ls", "/" }, timeout: TimeSpan.FromSeconds(30), ct: ct);
            return r.Status == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Pair by submitting the one-time code on stdin, then an "exit" so the
    /// CLI shuts down cleanly. Moves any existing rmapi.conf aside first so a
    /// re-pair always starts from a clean registration, and puts it back if
    /// pairing fails.
    /// </summary>
    public async Task PairAsync(string code, CancellationToken ct = default)
    {
        var clean = code.Trim();
        if (string.IsNullOrEmpty(clean))
            throw new RmapiException("Empty pairing code", status: -1);

        // A single backup slot; a leftover .prev from an earlier run is overwritten.
        var backup = _configPath + ".prev";

        if (File.Exists(_configPath))
        {
            File.Copy(_configPath, backup, overwrite: true);
            File.Delete(_configPath);
        }

        try
        {
            // No args: the code goes in on stdin, followed by "exit".
            var input = clean + "\nexit\n";
            await RunAsync(Array.Empty<string>(), stdin: input, timeout: TimeSpan.FromSeconds(60), ct: ct);

            // Exit status of the stdin session is not trusted; only a successful listing
            // afterwards proves the new config works.
            if (!await IsPairedAsync(ct))
            {
                throw new RmapiException(
                    "Pairing failed — invalid code or network issue",
                    status: -1);
            }
            // The backup is dropped only once pairing is confirmed, so a failure at any earlier
            // point can still restore it.
            try { if (File.Exists(backup)) File.Delete(backup); }
            catch { /* ignore */ }
        }
        catch
        {
            // Reached on any failure, including timeout or cancellation. With no earlier config
            // there is nothing to restore and the config stays absent.
            if (File.Exists(backup))
            {
                try { File.Copy(backup, _configPath, overwrite: true); File.Delete(backup); }
                catch { /* ignore */ }
            }
            throw;
        }
    }

    public void Unpair()
    {
        if (File.Exists(_configPath))
            File.Delete(_configPath);
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        await RunAsync(new[] { "refresh" }, timeout: TimeSpan.FromMinutes(5), ct: ct);
    }

    public async Task MkdirAsync(string remotePath, CancellationToken ct = default)
    {
        // The root always exists and is never created.
        if (remotePath == "/") return;
        try
        {
            var existing = await StatAsync(remotePath, ct);
            // Any existing entry counts as present, whether folder or document.
            if (existing is not null) return;
        }
        catch
        {
            // stat can fail when missing — fall through to mkdir, which tells us for real.
        }
        var r = await RunAsync(new[] { "mkdir", remotePath }, timeout: TimeSpan.FromMinutes(3), ct: ct);
        if (r.Status != 0)
        {
            var s = r.Output.ToLowerInvariant();
            // Status from a concurrent create or a missed stat is treated as success by matching
            // the CLI's wording.
            if (s.Contains("already exists") || s.Contains("entry already")) return;
            throw new RmapiException(r.Output, r.Status);
        }
    }

    public async Task MkdirPAsync(string remotePath, CancellationToken ct = default)
    {
        // mkdir -p: walk the segments top-down.
        var segments = remotePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Example: "/a//b/c" gives mkdir "/a", "/a/b", "/a/b/c". An empty path or "/" makes no
        // calls.
        var current = "";
        foreach (var seg in segments)
        {
            current = current + "/" + seg;
            await MkdirAsync(current, ct);
        }
    }

    public async Task<List<(string Kind, string Name)>> LsAsync(string remotePath, CancellationToken ct = default)
    {
        var r = await RunAsync(new[] { "ls", remotePath }, timeout: TimeSpan.FromSeconds(60), ct: ct);
        if (r.Status != 0)
        {
            var s = r.Output.ToLowerInvariant();
            // A missing folder lists as empty instead of throwing.
            if (s.Contains("not found") || s.Contains("doesn't exist") || s.Contains("does not exist"))
                return new List<(string, string)>();
            throw new RmapiException(r.Output, r.Status);
        }
        var items = new List<(string, string)>();
        // Lines without a "[d]" or "[f]" prefix, such as log noise from the merged stderr, are
        // dropped.
        foreach (var line in r.Output.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("[d]"))
                items.Add(("d", trimmed.Substring(3).Trim()));
            else if (trimmed.StartsWith("[f]"))
                items.Add(("f", trimmed.Substring(3).Trim()));
        }
        return items;
    }

    /// <summary>
    /// Folder-tree walk. Runs `rmapi find /` once (recursive). Folders are
    /// lines starting with "[d]"; the root is always included, the trash is
    /// skipped, and the result is sorted so a tree can be built top-down.
    /// </summary>
    public async Task<List<string>> ListFolderTreeAsync(CancellationToken ct = default)
    {
        var r = await RunAsync(new[] { "find", "/" }, timeout: TimeSpan.FromMinutes(3), ct: ct);
        if (r.Status != 0)
            throw new RmapiException(r.Output, r.Status);

        // The root is seeded here so it is present even when find omits it, and the skip below
        // keeps it from being added twice.
        var hits = new List<string> { "/" };
        foreach (var raw in r.Output.Split('\n'))
        {
            var trimmed = raw.Trim();
            if (!trimmed.StartsWith("[d]")) continue;
            // Example: "[d] Books\\\\Novels" becomes "/Books/Novels" after the slash fix-ups.
            var rest = trimmed.Substring(3).Trim().Replace('\\', '/');
            if (!rest.StartsWith('/')) rest = "/" + rest;
            while (rest.Contains("//")) rest = rest.Replace("//", "/");
            if (rest == "/" || rest == "/trash" || rest.StartsWith("/trash/")) continue;
            hits.Add(rest);
        }
        // Ordinal sort puts "/" first and every parent before its children, since a prefix sorts
        // ahead of longer strings.
        hits.Sort(StringComparer.OrdinalIgnoreCase);
        return hits;
    }

    /// <summary>
    /// Recursive listing of every document under `root` via `rmapi find`.
    /// Each "[f]" line becomes an absolute path.
    /// </summary>
    public async Task<List<string>> WalkAsync(string root, CancellationToken ct = default)
    {
        var r = await RunAsync(new[] { "find", root }, timeout: TimeSpan.FromMinutes(3), ct: ct);
        if (r.Status != 0)
        {
            var s = r.Output.ToLowerInvariant();
            if (s.Contains("not found") || s.Contains("doesn't exist") || s.Contains("does not exist"))
                return new List<string>();
            throw new RmapiException(r.Output, r.Status);
        }

        var files = new List<string>();
        foreach (var raw in r.Output.Split('\n'))
        {
            var trimmed = raw.Trim();
            if (!trimmed.StartsWith("[f]")) continue;
            var rest = trimmed.Substring(3).Trim().Replace('\\', '/');
            if (!rest.StartsWith('/')) rest = "/" + rest;
            // Unlike the folder tree, doubled slashes are kept as the CLI printed them.
            files.Add(rest);
        }
        return files;
    }

    /// <summary>
    /// Returns the stat of the given remote path, or null if not found.
    /// </summary>
    public async Task<RemoteStat?> StatAsync(string remotePath, CancellationToken ct = default)
    {
        var r = await RunAsync(new[] { "stat", remotePath }, timeout: TimeSpan.FromSeconds(60), ct: ct);
        if (r.Status != 0)
        {
            var s = r.Output.ToLowerInvariant();
            if (s.Contains("not found") || s.Contains("doesn't exist") || s.Contains("does not exist"))
                return null;
            throw new RmapiException(r.Output, r.Status);
        }

        // Output may carry log text from stderr around the JSON, so only the span from the first
        // '{' to the last '}' is parsed.
        var firstBrace = r.Output.IndexOf('{');
        var lastBrace = r.Output.LastIndexOf('}');
        // No JSON object in a successful reply is reported as not found.
        if (firstBrace < 0 || lastBrace < 0 || lastBrace < firstBrace) return null;
        var json = r.Output.Substring(firstBrace, lastBrace - firstBrace + 1);

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Missing fields fall back to an empty ID and version 0. Key variants are tried in the
            // order listed.
            var id = TryGetString(root, "ID", "Id") ?? "";
            var version = TryGetInt(root, "Version") ?? 0;
            var modifiedClient = TryGetString(root, "ModifiedClient", "modifiedClient");
            var type = TryGetString(root, "Type", "type");
            var name = TryGetString(root, "VissibleName", "VisibleName");
            return new RemoteStat(id, version, modifiedClient, type, name);
        }
        catch
        {
            // Unparsable JSON is also reported as not found, so callers cannot tell it apart from
            // a missing path.
            return null;
        }
    }

    public async Task PutAsync(string localFile, string remoteDir, CancellationToken ct = default)
    {
        var r = await RunAsync(new[] { "put", localFile, remoteDir }, timeout: TimeSpan.FromMinutes(15), ct: ct);
        if (r.Status != 0)
            throw new RmapiException(r.Output, r.Status);
    }

    /// <summary>
    /// Downloads <paramref name="remotePath"/> as either a plain copy ("get")
    /// or a markup-burned PDF ("geta") into localDir, and finds the result by
    /// diffing localDir before and after, since the saved extension depends on
    /// the underlying content.
    /// </summary>
    public async Task<string> GetAsync(string remotePath, string localDir, bool withAnnotations, CancellationToken ct = default)
    {
        Directory.CreateDirectory(localDir);
        // Snapshot of names already present; only names absent here, or rewritten since, count as the download result.
        var before = Directory.GetFiles(localDir).ToDictionary(f => Path.GetFileName(f), File.GetLastWriteTimeUtc);

        var subCommand = withAnnotations ? "geta" : "get";
        // The CLI saves into its working directory, so localDir is passed as cwd.
        var r = await RunAsync(new[] { subCommand, remotePath }, timeout: TimeSpan.FromMinutes(15), cwd: localDir, ct: ct);
        if (r.Status != 0)
            throw new RmapiException(r.Output, r.Status);

        var newFiles = Directory.GetFiles(localDir)
            .Where(f => !before.TryGetValue(Path.GetFileName(f), out var written) || File.GetLastWriteTimeUtc(f) != written)
            .Select(Path.GetFileName)
            .Cast<string>()
            .ToList();
        if (newFiles.Count == 0)
            throw new RmapiException("Download produced no new file", status: -1);

        // Priority order: -annotations.pdf > .pdf / .epub > .rmdoc > everything else.
        int Rank(string name)
        {
            var lower = name.ToLowerInvariant();
            if (lower.EndsWith("-annotations.pdf")) return 0;
            if (lower.EndsWith(".pdf") || lower.EndsWith(".epub")) return 1;
            if (lower.EndsWith(".rmdoc")) return 2;
            return 3;
        }
        // OrderBy is stable, so files of equal rank keep directory listing order. Example:
        // "Notes-annotations.pdf" wins over "Notes.rmdoc".
        var picked = newFiles.OrderBy(Rank).First();
        return Path.Combine(localDir, picked);
    }

    public async Task RmAsync(string remotePath, CancellationToken ct = default)
    {
        var r = await RunAsync(new[] { "rm", remotePath }, timeout: TimeSpan.FromMinutes(3), ct: ct);
        if (r.Status != 0)
            throw new RmapiException(r.Output, r.Status);
    }

    private async Task<RunResult> RunAsync(
        string[] args,
        string? stdin = null,
        TimeSpan? timeout = null,
        string? cwd = null,
        CancellationToken ct = default)
    {
        // One minute when the caller gives no timeout.
        timeout ??= TimeSpan.FromMinutes(1);

        var psi = new ProcessStartInfo
        {
            FileName = _binaryPath,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = cwd ?? _workDir,
        };
        // ArgumentList passes each argument as-is, so paths with spaces need no manual quoting.
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        // Points the CLI at this client's config file instead of its default location.
        psi.Environment["RMAPI_CONFIG"] = _configPath;

        using var proc = new Process { StartInfo = psi };
        proc.Start();

        if (!string.IsNullOrEmpty(stdin))
        {
            await proc.StandardInput.WriteAsync(stdin);
            proc.StandardInput.Close();
        }
        else
        {
            // Stdin is always closed so a CLI that prompts gets end-of-input instead of waiting.
            proc.StandardInput.Close();
        }

        // Both streams are drained in the background before waiting, so a full pipe cannot block
        // the child.
        var outTask = proc.StandardOutput.ReadToEndAsync();
        var errTask = proc.StandardError.ReadToEndAsync();

        // Linked so that either the caller's token or the timeout ends the wait. Both end in the
        // same "Timed out" error with status -2.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout.Value);

        try
        {
            await proc.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // The whole tree is killed so no child of the CLI outlives the call.
            try { proc.Kill(entireProcessTree: true); } catch { /* ignore */ }
            throw new RmapiException("Timed out", status: -2);
        }

        var stdout = await outTask;
        var stderr = await errTask;

        // rmapi writes to stderr too; merge both streams.
        return new RunResult(Output: stdout + stderr, Status: proc.ExitCode);
    }

    private sealed record RunResult(string Output, int Status);

    /// <summary>
    /// Extensions accepted as remote source files.
    /// </summary>
    internal static readonly HashSet<string> _allowedExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "pdf", "epub",
    };

    private static string? TryGetString(JsonElement root, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String)
                return el.GetString();
        }
        return null;
    }

    private static int? TryGetInt(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var el)) return null;
        // A number outside the int range yields null here.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n)) return n;
        // Numeric strings are accepted as well as JSON numbers.
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out var n2)) return n2;
        return null;
    }
}
