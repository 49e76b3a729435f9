using System;

namespace RemarkableSync.Services;

/// <summary>
/// A failed rmapi call: the CLI's exit code, -1 for the client's own failures, -2 for a time-out.
/// </summary>
public sealed class RmapiException : Exception
{
    public RmapiException(string message, int status) : base(message)
    {
        Status = status;
    }

    public int Status { get; }
}
