namespace RemarkableSync.Models;

/// <summary>
/// Both folders together name the state file, so changing either one starts a fresh state.
/// </summary>
public sealed record SyncConfig(string LocalFolder, string RemoteRoot, bool PropagateDeletions, bool WithAnnotations);
