using RemarkableSync.Models;
using RemarkableSync.Services;

namespace RemarkableSync.Tests;

public sealed class SyncEngineTests : IAsyncLifetime
{
    private readonly Support _support = new();
    private readonly List<LogLine> _log = new();
    private SyncEngine _engine = null!;

    private string Pc(string relPath) => Path.Combine(_support.Dir, "pc", relPath);
    private string Tablet(string relPath) => Path.Combine(_support.Cloud, "Synced", relPath);
    /// <summary>
    /// With annotations on, downloads arrive as "-annotations.pdf" and are saved as ".pdf".
    /// </summary>
    private SyncConfig Config(bool propagateDeletions = false) => new(Pc(""), "/Synced", propagateDeletions, WithAnnotations: true);

    public async Task InitializeAsync()
    {
        await _support.Rmapi.PairAsync("abcdefgh");
        _engine = NewEngine();
    }

    public Task DisposeAsync()
    {
        _support.Dispose();
        return Task.CompletedTask;
    }

    private SyncEngine NewEngine()
    {
        var engine = new SyncEngine(_support.Rmapi, _log.Add);
        engine.LoadState(Config(), _support.Dir);
        return engine;
    }

    private Task<SyncSummary> SyncAsync(bool propagateDeletions = false) => _engine.SyncOnceAsync(Config(propagateDeletions));

    [Fact]
    public async Task FirstSync_UploadsAndDownloads_ThenNothingChanges()
    {
        Support.Write(Pc("a.pdf"), "pdf a");
        Support.Write(Pc("sub/b.epub"), "epub b");
        // ".txt" is not an allowed extension, so it is neither uploaded nor counted.
        Support.Write(Pc("notes.txt"), "not a document");
        Support.Write(Tablet("t.pdf"), "tablet t");

        var first = await SyncAsync();
        // Uploads are a.pdf and sub/b.epub; the download is t.pdf.
        Assert.Equal("2 uploaded, 1 downloaded", first.ToString());
        Assert.Equal("pdf a", File.ReadAllText(Tablet("a.pdf")));
        Assert.Equal("epub b", File.ReadAllText(Tablet("sub/b.epub")));
        Assert.False(File.Exists(Tablet("notes.txt")));
        Assert.Equal("tablet t", File.ReadAllText(Pc("t.pdf")));

        // Only the write time changes. The hash still matches, so nothing is uploaded.
        File.SetLastWriteTimeUtc(Pc("a.pdf"), DateTime.UtcNow.AddHours(1));
        Assert.Equal("No changes", (await SyncAsync()).ToString());
    }

    [Fact]
    public async Task Edits_ReachTheOtherSide()
    {
        Support.Write(Pc("a.pdf"), "pdf a");
        Support.Write(Tablet("t.pdf"), "tablet t");
        await SyncAsync();

        Support.Write(Pc("a.pdf"), "pdf a, edited on the PC");
        Support.Write(Tablet("t.pdf"), "tablet t, edited on the tablet");
        Assert.Equal("1 uploaded, 1 downloaded", (await SyncAsync()).ToString());
        Assert.Equal("pdf a, edited on the PC", File.ReadAllText(Tablet("a.pdf")));
        Assert.Equal("tablet t, edited on the tablet", File.ReadAllText(Pc("t.pdf")));
    }

    [Fact]
    public async Task WithPropagateDeletions_ADeletionDeletesTheOtherCopy_ButNeverWinsOverAnEdit()
    {
        Support.Write(Pc("a.pdf"), "pdf a");
        Support.Write(Tablet("t.pdf"), "tablet t");
        Support.Write(Pc("c.pdf"), "pdf c");
        await SyncAsync();

        File.Delete(Pc("a.pdf"));
        File.Delete(Tablet("t.pdf"));
        File.Delete(Pc("c.pdf"));
        Support.Write(Tablet("c.pdf"), "pdf c, edited on the tablet");
        // a and t are deleted on the other side. c was deleted on the PC but edited on the tablet,
        // so it downloads.
        Assert.Equal("1 downloaded, 1 deleted on the PC, 1 deleted on the tablet", (await SyncAsync(propagateDeletions: true)).ToString());
        Assert.False(File.Exists(Tablet("a.pdf")));
        Assert.False(File.Exists(Pc("t.pdf")));
        Assert.Equal("pdf c, edited on the tablet", File.ReadAllText(Pc("c.pdf")));
    }

    [Fact]
    public async Task WithoutPropagateDeletions_TheSurvivingCopyComesBack()
    {
        Support.Write(Pc("a.pdf"), "pdf a");
        Support.Write(Tablet("t.pdf"), "tablet t");
        await SyncAsync();

        File.Delete(Pc("a.pdf"));
        File.Delete(Tablet("t.pdf"));
        // Without propagation each deletion is undone from the other side.
        Assert.Equal("1 uploaded, 1 downloaded", (await SyncAsync()).ToString());
        Assert.Equal("pdf a", File.ReadAllText(Pc("a.pdf")));
        Assert.Equal("tablet t", File.ReadAllText(Tablet("t.pdf")));
    }

    [Fact]
    public async Task AnEditOnBothSides_KeepsBothCopies()
    {
        Support.Write(Pc("a.pdf"), "pdf a");
        await SyncAsync();

        Support.Write(Pc("a.pdf"), "pdf a, edited on the PC");
        Support.Write(Tablet("a.pdf"), "pdf a, edited on the tablet");
        Assert.Equal("1 in conflict", (await SyncAsync()).ToString());
        Assert.Equal("pdf a, edited on the PC", File.ReadAllText(Tablet("a.pdf")));
        // The pattern matches the minute stamp; exactly one copy must exist.
        var kept = Assert.Single(Directory.GetFiles(Pc(""), "a (tablet copy *).pdf"));
        Assert.Equal("pdf a, edited on the tablet", File.ReadAllText(kept));
    }

    [Fact]
    public async Task AMissingLocalFolder_IsAnError_AndTheTabletKeepsItsDocuments()
    {
        Support.Write(Pc("a.pdf"), "pdf a");
        await SyncAsync();

        // With propagation on, a vanished folder must still not read as deletions.
        Directory.Delete(Pc(""), recursive: true);
        var summary = await SyncAsync(propagateDeletions: true);
        Assert.Equal(1, summary.Errors);
        Assert.Contains(_log, l => l.Level == LogLevel.Error);
        Assert.True(File.Exists(Tablet("a.pdf")));
    }

    [Fact]
    public async Task ANewEngineLoadingTheSavedState_FindsNothingToDo()
    {
        Support.Write(Pc("a.pdf"), "pdf a");
        Support.Write(Tablet("t.pdf"), "tablet t");
        await SyncAsync();

        // A fresh engine reads the state file written by the first one.
        _engine = NewEngine();
        Assert.Equal("No changes", (await SyncAsync()).ToString());
    }

    [Fact]
    public async Task TheWatcher_TurnsABurstOfWritesIntoOneChange()
    {
        Directory.CreateDirectory(Pc("sub"));
        var changes = 0;
        // Interlocked because OnChange runs on a timer thread.
        using var watcher = new FolderWatcher(TimeSpan.FromMilliseconds(300)) { OnChange = () => Interlocked.Increment(ref changes) };
        watcher.Start(Pc(""));

        // Five writes 50 ms apart stay inside the 300 ms window. The 1500 ms wait leaves time for
        // the single timer to fire.
        for (var i = 0; i < 5; i++)
        {
            Support.Write(Pc($"sub/{i}.pdf"), "pdf");
            await Task.Delay(50);
        }
        await Task.Delay(1500);
        Assert.Equal(1, changes);
    }
}
