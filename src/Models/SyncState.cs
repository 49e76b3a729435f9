/*
 * Top-level saved state: a string-keyed map of entries under "entries".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RemarkableSync.Models;

public sealed class SyncState
{
    [JsonPropertyName("entries")] public Dictionary<string, StateEntry> Entries { get; set; } = new();
}
