/*
 * One log entry; Id is always fresh, and Timestamp defaults to local time unless set.
 */
using System;

namespace RemarkableSync.Models;

public sealed class LogLine
{
    public Guid Id { get; } = Guid.NewGuid();
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public string Message { get; init; } = "";
    public LogLevel Level { get; init; }
}
