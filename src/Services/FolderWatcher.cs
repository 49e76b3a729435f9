using System.IO;

namespace RemarkableSync.Services;

/// <summary>
/// Watches a folder and its subfolders; a burst of changes raises one <see cref="OnChange"/>, once
/// the debounce has passed with no further change.
/// </summary>
public sealed class FolderWatcher : IDisposable
{
    private readonly TimeSpan _debounce;
    private readonly Timer _timer;
    private FileSystemWatcher? _watcher;

    public FolderWatcher(TimeSpan debounce)
    {
        _debounce = debounce;
        // Created unarmed. The callback runs on a thread-pool thread, so OnChange must not touch
        // the UI directly.
        _timer = new Timer(_ => OnChange?.Invoke());
    }

    public Action? OnChange { get; set; }

    public void Start(string folder)
    {
        // Stop first: a restart drops the old watcher and cancels any pending change.
        Stop();
        _watcher = new FileSystemWatcher(folder)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
        };
        _watcher.Changed += Touched;
        _watcher.Created += Touched;
        _watcher.Deleted += Touched;
        _watcher.Renamed += Touched;
        _watcher.EnableRaisingEvents = true;
    }

    public void Stop()
    {
        _watcher?.Dispose();
        _watcher = null;
        _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Dispose()
    {
        Stop();
        _timer.Dispose();
    }

    /// <summary>
    /// Each event pushes the one-shot timer back by the full debounce. With 300 ms, writes 50 ms
    /// apart raise one change 300 ms after the last.
    /// </summary>
    private void Touched(object sender, FileSystemEventArgs e) => _timer.Change(_debounce, Timeout.InfiniteTimeSpan);
}
