using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RemarkableSync.Models;

namespace RemarkableSync.Services;

/// <summary>
/// Two-way sync of one PC folder with one tablet folder: compares both sides with the saved state,
/// plans one action per document and runs them. A deletion never wins over an edit.
/// </summary>
public sealed class SyncEngine
{
    private readonly RmapiClient _rmapi;
    private readonly Action<LogLine> _log;
    private SyncState _state = new();
    private string _statePath = "";

    public SyncEngine(RmapiClient rmapi, Action<LogLine> log)
    {
        _rmapi = rmapi;
        _log = log;
    }

    /// <summary>Called before each action with (done, total, what is being done).</summary>
    public Action<int, int, string>? Progress { get; set; }

    /// <summary>
    /// Reads the pair's state. The file is named from both folders, so a renamed tablet folder
    /// starts afresh instead of reading as deletions. A missing or unreadable file is an empty state.
    /// </summary>
    public void LoadState(SyncConfig config, string supportDir)
    {
        // The "\n" separator keeps ("a", "bc") and ("ab", "c") apart.
        var pairId = SHA256.HashData(Encoding.UTF8.GetBytes(config.LocalFolder + "\n" + config.RemoteRoot));
        // 16 hex characters are the first 8 bytes of the hash, e.g. "state-0f3a…(16 chars).json".
        _statePath = Path.Combine(supportDir, $"state-{Convert.ToHexString(pairId)[..16].ToLowerInvariant()}.json");
        // Any read or parse failure gives an empty state. Documents on both sides then plan as
        // conflicts, and those with equal bytes just get recorded.
        try { _state = JsonSerializer.Deserialize<SyncState>(File.ReadAllText(_statePath)) ?? new(); }
        catch { _state = new(); }
    }

    public async Task<SyncSummary> SyncOnceAsync(SyncConfig config)
    {
        var summary = new SyncSummary();
        // An unplugged drive must never read as every file deleted.
        if (!Directory.Exists(config.LocalFolder))
        {
            Log(LogLevel.Error, $"{config.LocalFolder} is not there (drive unplugged?); nothing synced.");
            summary.Errors = 1;
            return summary;
        }

        var locals = new Dictionary<string, LocalFile>();
        foreach (var path in Directory.EnumerateFiles(config.LocalFolder, "*", new EnumerationOptions { RecurseSubdirectories = true }))
        {
            var ext = Path.GetExtension(path).TrimStart('.');
            if (!RmapiClient._allowedExts.Contains(ext)) continue;
            var local = new LocalFile(path, Path.GetRelativePath(config.LocalFolder, path).Replace('\\', '/'), ext);
            // If two files give the same key, the first one enumerated is kept.
            locals.TryAdd(local.Key, local);
        }

        var stats = new Dictionary<string, RemoteStat?>();
        List<SyncAction> actions;
        try
        {
            await _rmapi.RefreshAsync();
            // The root is created first so that a new tablet folder walks as empty.
            await _rmapi.MkdirPAsync(config.RemoteRoot);
            var remotes = (await _rmapi.WalkAsync(config.RemoteRoot))
                .Select(p => new RemoteFile(p, config.RemoteRoot))
                .DistinctBy(r => r.Key)
                .ToDictionary(r => r.Key);
            // Any failure in listing or planning returns before any action runs and before the
            // state is saved.
            actions = await PlanAsync(config, locals, remotes, stats, summary);
        }
        catch (Exception ex)
        {
            Log(LogLevel.Error, $"Could not read the tablet folder {config.RemoteRoot}: {ex.Message}");
            summary.Errors++;
            return summary;
        }

        for (var i = 0; i < actions.Count; i++)
        {
            var action = actions[i];
            // Index before the action: (0, n) for the first, and (n, n) once all are done.
            Progress?.Invoke(i, actions.Count, Describe(action));
            try
            {
                Log(LogLevel.Change, await RunAsync(action, config, summary));
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"{Describe(action)} failed: {ex.Message}");
                summary.Errors++;
                // A download that failed is not tried again until the tablet copy changes again.
                if (action is SyncAction.DownloadUpdate update && _state.Entries.TryGetValue(update.Remote.Key, out var entry))
                    entry.LastAttemptedModifiedClient = stats[update.Remote.Key]?.ModifiedClient ?? "";
            }
        }
        Progress?.Invoke(actions.Count, actions.Count, "");

        // Saved after every run that got past planning. Failed actions leave their entries as they
        // were, except for the attempt mark.
        File.WriteAllText(_statePath, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }));
        Log(LogLevel.Info, $"Sync done: {summary}");
        return summary;
    }

    private async Task<List<SyncAction>> PlanAsync(SyncConfig config, Dictionary<string, LocalFile> locals,
        Dictionary<string, RemoteFile> remotes, Dictionary<string, RemoteStat?> stats, SyncSummary summary)
    {
        var actions = new List<SyncAction>();
        // Keys from both sides and the state. Ordinal order keeps the plan and the log order
        // stable. It is materialised because the loop removes state entries.
        foreach (var key in locals.Keys.Union(remotes.Keys).Union(_state.Entries.Keys).Order(StringComparer.Ordinal).ToList())
        {
            var local = locals.GetValueOrDefault(key);
            var remote = remotes.GetValueOrDefault(key);
            // Never synced. Here the key came from locals or remotes, so a null local means remote
            // is set. Both present is planned as a conflict, which resolves to a record when the
            // bytes match.
            if (!_state.Entries.TryGetValue(key, out var entry))
            {
                actions.Add(local is null ? new SyncAction.DownloadNew(remote!, LocalDirFor(config, key), remote!.Name)
                    : remote is null ? new SyncAction.Upload(local, RemoteDirFor(config, key))
                    : new SyncAction.Conflict(local, remote));
                continue;
            }
            if (local is null && remote is null)
            {
                // Gone on both sides: only the entry is dropped.
                _state.Entries.Remove(key);
                continue;
            }

            var localChanged = local is not null && LocalChanged(local, entry);
            // Stat only when the tablet copy exists. It is stored in stats for the failure path,
            // which marks the attempted ModifiedClient.
            var stat = remote is null ? null : stats[key] = await _rmapi.StatAsync(remote.Path);
            // A missing stat, a new version, or a different ModifiedClient (null read as "")
            // counts as a tablet change.
            var remoteChanged = remote is not null &&
                (stat is null || stat.Version != entry.RemoteVersion || (stat.ModifiedClient ?? "") != entry.LastModifiedClient);

            if (local is not null && remote is not null)
            {
                // A PC edit is checked before the retry skip, so it still uploads. A download that
                // failed for this exact ModifiedClient is counted as skipped until the tablet copy
                // changes again.
                if (localChanged && remoteChanged)
                    actions.Add(new SyncAction.Conflict(local, remote));
                else if (localChanged)
                    actions.Add(new SyncAction.Upload(local, RemoteDirFor(config, key)));
                else if (remoteChanged && entry.LastAttemptedModifiedClient != "" && stat?.ModifiedClient == entry.LastAttemptedModifiedClient)
                    summary.Skipped++;
                else if (remoteChanged)
                    actions.Add(new SyncAction.DownloadUpdate(remote, local.AbsolutePath));
            }
            else if (local is not null)
            {
                // Gone from the tablet. The PC copy is deleted only when propagating and
                // unchanged; otherwise it is uploaded again.
                actions.Add(config.PropagateDeletions && !localChanged
                    ? new SyncAction.DeleteLocal(local.AbsolutePath, key)
                    : new SyncAction.Upload(local, RemoteDirFor(config, key)));
            }
            else
            {
                // Gone from the PC: the same rule in the other direction, so an edited tablet copy
                // comes back down.
                actions.Add(config.PropagateDeletions && !remoteChanged
                    ? new SyncAction.DeleteRemote(remote!.Path, key)
                    : new SyncAction.DownloadNew(remote!, LocalDirFor(config, key), remote!.Name));
            }
        }
        return actions;
    }

    /// <summary>
    /// Changed when size or write time differ and so do the bytes; the same bytes with a new time
    /// only refresh the entry.
    /// </summary>
    private static bool LocalChanged(LocalFile local, StateEntry entry)
    {
        var info = new FileInfo(local.AbsolutePath);
        // Fast path: no hashing when size and write time both match.
        if (info.Length == entry.LocalSize && info.LastWriteTimeUtc.Ticks == entry.LocalMtimeUtcTicks) return false;
        if (Sha256(local.AbsolutePath) != entry.LocalSHA) return true;
        // Same bytes with a new time: the entry is refreshed so the next run takes the fast path.
        entry.LocalSize = info.Length;
        entry.LocalMtimeUtcTicks = info.LastWriteTimeUtc.Ticks;
        return false;
    }

    /// <summary>Runs one action and returns the line that says what was done.</summary>
    private async Task<string> RunAsync(SyncAction action, SyncConfig config, SyncSummary summary)
    {
        switch (action)
        {
            case SyncAction.Upload upload:
                await UploadAsync(upload.Local, upload.RemoteDir, config);
                summary.Uploaded++;
                return $"Uploaded {upload.Local.RelPath} to {upload.RemoteDir}";

            case SyncAction.DownloadNew download:
            {
                var (saved, stat) = await DownloadAsync(download.Remote, config, ext => Path.Combine(download.DestDir, download.DestName + ext));
                Record(download.Remote.Key, saved, download.Remote.Path, stat, config);
                summary.Downloaded++;
                return $"Downloaded {download.Remote.Path} as {saved}";
            }

            case SyncAction.DownloadUpdate update:
            {
                var (saved, stat) = await DownloadAsync(update.Remote, config, _ => update.CurrentPath);
                Record(update.Remote.Key, saved, update.Remote.Path, stat, config);
                summary.Downloaded++;
                return $"Updated {saved} from the tablet";
            }

            case SyncAction.DeleteLocal delete:
                File.Delete(delete.AbsolutePath);
                _state.Entries.Remove(delete.Key);
                summary.DeletedLocal++;
                return $"Deleted {delete.AbsolutePath} (deleted on the tablet)";

            case SyncAction.DeleteRemote delete:
                await _rmapi.RmAsync(delete.RemotePath);
                _state.Entries.Remove(delete.Key);
                summary.DeletedRemote++;
                return $"Deleted {delete.RemotePath} on the tablet (deleted on the PC)";

            case SyncAction.Conflict conflict:
            {
                var local = conflict.Local;
                var name = Path.GetFileNameWithoutExtension(local.AbsolutePath);
                var stamp = DateTime.Now.ToString("yyyy-MM-dd HHmm");
                var (kept, stat) = await DownloadAsync(conflict.Remote, config,
                    ext => Path.Combine(Path.GetDirectoryName(local.AbsolutePath)!, $"{name} (tablet copy {stamp}){ext}"));
                // Equal bytes are no real conflict. The copy is dropped and only the state is
                // recorded, counting neither a conflict nor a download.
                if (Sha256(kept) == Sha256(local.AbsolutePath))
                {
                    File.Delete(kept);
                    Record(local.Key, local.AbsolutePath, conflict.Remote.Path, stat, config);
                    return $"{local.RelPath} is the same on both sides";
                }
                // The PC copy goes to the tablet; the tablet's survives on the PC under the
                // stamped name.
                await UploadAsync(local, RemoteDirFor(config, local.Key), config);
                summary.Conflicts++;
                return $"{local.RelPath} changed on both sides: kept the tablet's as {Path.GetFileName(kept)} and uploaded the PC's";
            }

            default:
                throw new NotSupportedException(action.ToString());
        }
    }

    private async Task UploadAsync(LocalFile local, string remoteDir, SyncConfig config)
    {
        await _rmapi.MkdirPAsync(remoteDir);
        // The tablet name drops the extension: "My Notes.pdf" in "/Books" gives "/Books/My Notes".
        var remotePath = RemoteJoin(remoteDir, Path.GetFileNameWithoutExtension(local.FileName));
        // Any existing document at that path is removed first, so the upload replaces it.
        if (await _rmapi.StatAsync(remotePath) is not null)
            await _rmapi.RmAsync(remotePath);
        await _rmapi.PutAsync(local.AbsolutePath, remoteDir);
        // A second stat records the version the upload produced. A document missing after the
        // upload is an error with status -1.
        var stat = await _rmapi.StatAsync(remotePath)
            ?? throw new RmapiException($"{remotePath} is not on the tablet after the upload", status: -1);
        Record(local.Key, local.AbsolutePath, remotePath, stat, config);
    }

    /// <summary>
    /// Downloads the tablet copy into a fresh folder outside the synced one, then moves it to the
    /// path that <paramref name="destFor"/> gives for its extension (a -annotations.pdf is a .pdf).
    /// </summary>
    private async Task<(string Saved, RemoteStat Stat)> DownloadAsync(RemoteFile remote, SyncConfig config, Func<string, string> destFor)
    {
        // The stat is taken before the download. If the tablet changes in between, the older
        // version is recorded and the next run fetches again.
        var stat = await _rmapi.StatAsync(remote.Path)
            ?? throw new RmapiException($"{remote.Path} is no longer on the tablet", status: -1);
        // The temp folder sits outside the synced folder; finally removes it even when the
        // download fails.
        var temp = Directory.CreateTempSubdirectory("rmsync-").FullName;
        try
        {
            var got = await _rmapi.GetAsync(remote.Path, temp, config.WithAnnotations);
            // "My Notes-annotations.pdf" gives ".pdf", so the PC name keeps a plain extension.
            var ext = got.EndsWith("-annotations.pdf", StringComparison.OrdinalIgnoreCase) ? ".pdf" : Path.GetExtension(got);
            var dest = destFor(ext);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Overwrites an existing PC file, as an update must.
            File.Move(got, dest, overwrite: true);
            return (dest, stat);
        }
        finally
        {
            Directory.Delete(temp, recursive: true);
        }
    }

    private void Record(string key, string localPath, string remotePath, RemoteStat stat, SyncConfig config)
    {
        var info = new FileInfo(localPath);
        // The whole entry is replaced. This also clears LastAttemptedModifiedClient after a
        // successful transfer.
        _state.Entries[key] = new StateEntry
        {
            RemoteVersion = stat.Version,
            LocalMtimeUtcTicks = info.LastWriteTimeUtc.Ticks,
            LocalSize = info.Length,
            LocalRelPath = Path.GetRelativePath(config.LocalFolder, localPath).Replace('\\', '/'),
            RemotePath = remotePath,
            Ext = info.Extension.TrimStart('.'),
            LocalSHA = Sha256(localPath),
            LastModifiedClient = stat.ModifiedClient ?? "",
            LastSyncedAt = DateTime.UtcNow,
        };
    }

    private static string Describe(SyncAction action) => action switch
    {
        SyncAction.Upload upload => $"Uploading {upload.Local.RelPath}",
        SyncAction.DownloadNew download => $"Downloading {download.Remote.Key}",
        SyncAction.DownloadUpdate update => $"Updating {update.Remote.Key}",
        SyncAction.DeleteLocal delete => $"Deleting {delete.Key} on the PC",
        SyncAction.DeleteRemote delete => $"Deleting {delete.Key} on the tablet",
        SyncAction.Conflict conflict => $"Resolving {conflict.Local.RelPath}, changed on both sides",
        _ => action.ToString(),
    };

    /// <summary>The folder part of a key ("notes/a" gives "notes"), with '/' separators.</summary>
    private static string KeyDir(string key) => key.LastIndexOf('/') is var slash and >= 0 ? key[..slash] : "";

    /// <summary>
    /// A key without '/' (e.g. "a") maps to RemoteRoot itself.
    /// </summary>
    private static string RemoteDirFor(SyncConfig config, string key) => RemoteJoin(config.RemoteRoot, KeyDir(key));

    private static string LocalDirFor(SyncConfig config, string key)
        => Path.Combine(config.LocalFolder, KeyDir(key).Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// ("/Synced/", "notes") gives "/Synced/notes"; an empty name returns dir unchanged.
    /// </summary>
    private static string RemoteJoin(string dir, string name) => name.Length == 0 ? dir : dir.TrimEnd('/') + "/" + name;

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private void Log(LogLevel level, string message) => _log(new LogLine { Level = level, Message = message });
}
