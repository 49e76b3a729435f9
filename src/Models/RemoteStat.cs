namespace RemarkableSync.Models;

/// <summary>
/// ModifiedClient may be null; SyncEngine compares it as an empty string.
/// </summary>
public sealed record RemoteStat(string Id, int Version, string? ModifiedClient, string? Type, string? Name);
