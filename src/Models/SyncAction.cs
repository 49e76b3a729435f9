/*
 * Sync operations as nested records under one abstract base, meant for pattern matching by case;
 * each carries the paths or file records its step needs.
 */
namespace RemarkableSync.Models;

public abstract record SyncAction
{
    public sealed record Upload(LocalFile Local, string RemoteDir) : SyncAction;
    public sealed record DownloadNew(RemoteFile Remote, string DestDir, string DestName) : SyncAction;
    public sealed record DownloadUpdate(RemoteFile Remote, string CurrentPath) : SyncAction;
    public sealed record DeleteLocal(string AbsolutePath, string Key) : SyncAction;
    public sealed record DeleteRemote(string RemotePath, string Key) : SyncAction;
    /// <summary>
    /// Carries both the local and remote file.
    /// </summary>
    public sealed record Conflict(LocalFile Local, RemoteFile Remote) : SyncAction;
}
