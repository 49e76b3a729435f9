using RemarkableSync.Services;

namespace RemarkableSync.Tests;

public sealed class RmapiClientTests : IDisposable
{
    private readonly Support _support = new();
    private RmapiClient Rmapi => _support.Rmapi;

    public void Dispose() => _support.Dispose();

    [Fact]
    public void Install_CopiesTheBundledCli_SkipsAnIdenticalCopy_ReplacesADifferentOne()
    {
        // The bundled binary is the reference for every install check below.
        var bundled = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Resources", "rmapi.exe"));
        var target = Path.Combine(_support.Dir, "bin", "rmapi.exe");
        var installer = new RmapiInstaller(target);
        var messages = new List<string>();

        installer.Install(messages.Add);
        Assert.Equal(bundled, File.ReadAllBytes(target));
        Assert.Equal(["Installing reMarkable CLI...", "rmapi ready"], messages);

        messages.Clear();
        installer.Install(messages.Add);
        Assert.Empty(messages);

        // Different bytes at the target must trigger a replacement with the "Updating" message.
        File.WriteAllText(target, "an older build");
        installer.Install(messages.Add);
        Assert.Equal(bundled, File.ReadAllBytes(target));
        Assert.Equal("Updating reMarkable CLI...", messages[0]);
    }

    [Fact]
    public async Task Pair_WithAnEmptyCode_ThrowsBeforeTheCliRuns()
    {
        // The CLI path does not exist, so status -1 shows the code was rejected before any process
        // could start.
        var missingCli = new RmapiClient(Path.Combine(_support.Dir, "none"), _support.ConfigPath, _support.Dir);
        var ex = await Assert.ThrowsAsync<RmapiException>(() => missingCli.PairAsync("  "));
        Assert.Equal(-1, ex.Status);
    }

    [Fact]
    public async Task Pair_WithAnEightLetterCode_Pairs_AndUnpairUndoesIt()
    {
        Assert.False(await Rmapi.IsPairedAsync());
        // Surrounding spaces and a newline are accepted around the code.
        await Rmapi.PairAsync(" abcdefgh\n");
        Assert.True(await Rmapi.IsPairedAsync());

        Rmapi.Unpair();
        Assert.False(await Rmapi.IsPairedAsync());
    }

    [Fact]
    public async Task Pair_WithAWrongCode_Throws_AndPutsTheEarlierConfigBack()
    {
        await Rmapi.PairAsync("abcdefgh");
        var earlier = File.ReadAllText(_support.ConfigPath);

        // A rejected code must leave the earlier config byte for byte, so the device stays paired.
        await Assert.ThrowsAsync<RmapiException>(() => Rmapi.PairAsync("1234"));
        Assert.Equal(earlier, File.ReadAllText(_support.ConfigPath));
        Assert.True(await Rmapi.IsPairedAsync());
    }

    [Fact]
    public async Task Documents_AreCreatedListedStatedDownloadedAndRemoved()
    {
        await Rmapi.PairAsync("abcdefgh");
        await Rmapi.MkdirPAsync("/Books/Novels");
        await Rmapi.PutAsync(Support.Write(Path.Combine(_support.Dir, "up/My Notes.pdf"), "pdf bytes"), "/Books/Novels");

        // Walk lists documents only, by tablet name without extension; folders are left out.
        Assert.Equal(["/Books/Novels/My Notes"], await Rmapi.WalkAsync("/Books"));
        var stat = await Rmapi.StatAsync("/Books/Novels/My Notes");
        Assert.Equal((1, "DocumentType", "My Notes"), (stat!.Version, stat.Type, stat.Name));
        Assert.Null(await Rmapi.StatAsync("/Books/Missing"));

        var plain = await Rmapi.GetAsync("/Books/Novels/My Notes", Path.Combine(_support.Dir, "get"), withAnnotations: false);
        Assert.Equal("My Notes.pdf", Path.GetFileName(plain));
        // Getting into the same folder twice returns the same path.
        Assert.Equal(plain, await Rmapi.GetAsync("/Books/Novels/My Notes", Path.Combine(_support.Dir, "get"), withAnnotations: false));
        var annotated = await Rmapi.GetAsync("/Books/Novels/My Notes", Path.Combine(_support.Dir, "geta"), withAnnotations: true);
        Assert.Equal("My Notes-annotations.pdf", Path.GetFileName(annotated));
        Assert.Equal("pdf bytes", File.ReadAllText(annotated));

        await Rmapi.RmAsync("/Books/Novels/My Notes");
        Assert.Empty(await Rmapi.WalkAsync("/Books"));
        Assert.Null(await Rmapi.StatAsync("/Books/Novels/My Notes"));
    }

    [Fact]
    public async Task FolderTree_ListsFoldersOnly_RootFirst_ParentsBeforeChildren()
    {
        await Rmapi.PairAsync("abcdefgh");
        await Rmapi.MkdirPAsync("/b/c");
        await Rmapi.MkdirPAsync("/A");
        await Rmapi.PutAsync(Support.Write(Path.Combine(_support.Dir, "up/doc.epub"), "epub bytes"), "/A");

        // Ordinal order puts "/A" before "/b". The epub document is not a folder, so it is not
        // listed.
        Assert.Equal(["/", "/A", "/b", "/b/c"], await Rmapi.ListFolderTreeAsync());
    }
}
