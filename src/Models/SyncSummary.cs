using System.Linq;

namespace RemarkableSync.Models;

public sealed class SyncSummary
{
    public int Uploaded { get; set; }
    public int Downloaded { get; set; }
    public int DeletedLocal { get; set; }
    public int DeletedRemote { get; set; }
    public int Conflicts { get; set; }
    public int Skipped { get; set; }
    public int Errors { get; set; }

    /// <summary>
    /// The non-zero counts, e.g. "2 uploaded, 1 downloaded", or "No changes".
    /// </summary>
    public override string ToString()
    {
        // This order sets the order in the text, e.g. Uploaded 2 and Errors 1 give "2 uploaded, 1
        // failed".
        var counts = new[]
        {
            (Uploaded, "uploaded"), (Downloaded, "downloaded"),
            (DeletedLocal, "deleted on the PC"), (DeletedRemote, "deleted on the tablet"),
            (Conflicts, "in conflict"), (Skipped, "skipped"), (Errors, "failed"),
        };
        var text = string.Join(", ", counts.Where(c => c.Item1 > 0).Select(c => $"{c.Item1} {c.Item2}"));
        // An empty join means every count is zero or less.
        return text.Length == 0 ? "No changes" : text;
    }
}
