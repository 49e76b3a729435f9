/*
 * Per-file sync record stored as JSON under fixed camelCase names, pairing a remote version with
 * the local file's path, size, time and hash.
 */
using System;
using System.Text.Json.Serialization;

namespace RemarkableSync.Models;

public sealed class StateEntry
{
    [JsonPropertyName("remoteVersion")] public int RemoteVersion { get; set; }
    /// <summary>
    /// Last-write time as UTC ticks held in a long, so JSON keeps the exact value.
    /// </summary>
    [JsonPropertyName("localMtimeUtcTicks")] public long LocalMtimeUtcTicks { get; set; }
    [JsonPropertyName("localSize")] public long LocalSize { get; set; }
    [JsonPropertyName("localRelPath")] public string LocalRelPath { get; set; } = "";
    [JsonPropertyName("remotePath")] public string RemotePath { get; set; } = "";
    [JsonPropertyName("ext")] public string Ext { get; set; } = "";
    [JsonPropertyName("localSHA")] public string LocalSHA { get; set; } = "";
    [JsonPropertyName("lastModifiedClient")] public string LastModifiedClient { get; set; } = "";
    [JsonPropertyName("lastAttemptedModifiedClient")] public string LastAttemptedModifiedClient { get; set; } = "";
    /// <summary>
    /// The initializer runs on construction, so an entry read from JSON without this property keeps
    /// its creation time in UTC.
    /// </summary>
    [JsonPropertyName("lastSyncedAt")] public DateTime LastSyncedAt { get; set; } = DateTime.UtcNow;
}
