namespace RemarkableSync.Models;

/// <summary>
/// Change is the level for a line that says what a sync action did.
/// </summary>
public enum LogLevel
{
    Info,
    Change,
    Warn,
    Error,
}
