/*
 * Drives the app's single window through its phases (booting or installing, pairing, setup, ready,
 * fatal) and keeps the list of local-to-tablet folder mappings, turning each into a sync pair of
 * an engine and a folder watcher. BootAsync installs the rmapi tool, checks pairing, then rebuilds
 * the pairs, starts watchers and the poll timer and asks for a first sync; the pairing, setup and
 * mapping-edit paths repeat that same tail. Watchers, the poll timer, window focus, system wake
 * and the manual command all feed RequestSync, which starts RunSyncLoopAsync only when Ready and
 * idle and otherwise sets a flag the loop rechecks. Option and mapping changes are written to
 * settings.json, and every log line goes both to a capped on-screen list and to a log file.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RemarkableSync.Models;
using RemarkableSync.Services;

namespace RemarkableSync.ViewModels;

public partial class AppViewModel : ObservableObject
{
    /// <summary>
    /// Each Phase change also raises change notifications for the five Is… flags, so views bound to
    /// them switch screens together.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsBooting), nameof(IsPairing), nameof(IsSetup), nameof(IsReady), nameof(IsFatal))]
    private Phase _phase = Phase.Booting;

    [ObservableProperty] private string _statusMessage = "Starting up…";
    [ObservableProperty] private string? _fatalMessage;

    /// <summary>
    /// The generated On…Changed hooks near the end save settings for the first four of these
    /// options; LaunchAtLogin writes the autostart entry instead and is never stored in
    /// settings.json.
    /// </summary>
    [ObservableProperty] private bool _propagateDeletions;
    [ObservableProperty] private bool _withAnnotations = true;
    [ObservableProperty] private bool _watchEnabled = true;
    [ObservableProperty] private int _pollIntervalMinutes = 5;
    [ObservableProperty] private bool _launchAtLogin;

    public ObservableCollection<FolderMapping> Mappings { get; } = new();

    [ObservableProperty] private string _updateBanner = "";

    /// <summary>Bounded (500 newest lines) log for the Sync log view. The log file on
    /// disk remains the complete record.</summary>
    public ObservableCollection<LogLine> Log { get; } = new();
    /// <summary>
    /// AppendLog inserts at index 0 and trims from the end, so the list stays newest-first and the
    /// 501st line pushes out the oldest.
    /// </summary>
    private const int LogCap = 500;

    [ObservableProperty] private bool _rmapiPaired;
    [ObservableProperty] private string _pairingCode = "";
    [ObservableProperty] private bool _syncing;
    /// <summary>
    /// LastSync is stamped after every pass, even one with errors; LastGoodSync below only after a
    /// pass with zero errors, and reads "never" until then.
    /// </summary>
    [ObservableProperty] private DateTime? _lastSync;
    [ObservableProperty] private string? _lastSummary;
    [ObservableProperty] private bool _annotationRendererAvailable;
    [ObservableProperty] private string _pairingError = "";
    [ObservableProperty] private string _syncProgressText = "";
    [ObservableProperty] private string _healthBanner = "";
    [ObservableProperty] private string _lastGoodSync = "never";

    /// <summary>
    /// Installing counts as booting, so the boot screen stays up while rmapi is installed.
    /// </summary>
    public bool IsBooting => Phase is Phase.Booting or Phase.Installing;
    /// <summary>
    /// The pairing screen covers both waiting for a code and the pairing call in progress.
    /// </summary>
    public bool IsPairing => Phase is Phase.NeedsPairing or Phase.Pairing;
    public bool IsSetup => Phase == Phase.NeedsSetup;
    public bool IsReady => Phase == Phase.Ready;
    public bool IsFatal => Phase == Phase.Fatal;
    /// <summary>
    /// Computed from the collection; the constructor raises its change notification on every
    /// collection change.
    /// </summary>
    public bool HasMappings => Mappings.Count > 0;

    private readonly RmapiClient _rmapi;
    private readonly RmapiInstaller _installer;
    private readonly PowerObserver _power;
    /// <summary>
    /// One pair per mapping, replaced wholesale by RebuildPairsAsync; the sync loop walks a copy of
    /// it.
    /// </summary>
    private readonly List<SyncPair> _pairs = new();

    private sealed record SyncPair(FolderMapping Mapping, SyncEngine Engine, FolderWatcher Watcher);
    private readonly string _supportDir;
    private readonly string _settingsFile;
    private readonly string _logFile;
    private System.Threading.Timer? _pollTimer;
    /// <summary>
    /// Set when a sync is asked for while one is running; the loop clears it at the top of each
    /// pass and runs again if it was set meanwhile.
    /// </summary>
    private bool _syncRequested;
    /// <summary>
    /// Counts passes in a row that reported errors; a clean pass resets it to zero.
    /// </summary>
    private int _consecutiveErrorSyncs;
    /// <summary>
    /// Starts at MinValue so the first activation always passes the two-minute debounce.
    /// </summary>
    private DateTime _lastFocusSync = DateTime.MinValue;
    /// <summary>
    /// True only while RefreshLaunchAtLogin copies the system's autostart state into LaunchAtLogin,
    /// so the change hook doesn't write it back.
    /// </summary>
    private bool _suppressAutostartWrite;

    public AppViewModel()
    {
        // The support directory has lived under two names — migrate whichever
        // location is actually present so nothing strands.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _supportDir = Path.Combine(appData, "Dogear");
        var legacyDir = Path.Combine(appData, "RemarkableSync");   // earlier codename
        // Migration runs only when the new folder is absent and the old one exists; if the move
        // fails, the old path is used as is so its settings and rmapi config are still found.
        if (!Directory.Exists(_supportDir) && Directory.Exists(legacyDir))
        {
            try { Directory.Move(legacyDir, _supportDir); }
            catch { _supportDir = legacyDir; }                     // still usable; migrate next launch
        }
        Directory.CreateDirectory(_supportDir);
        _settingsFile = Path.Combine(_supportDir, "settings.json");
        // Logs go under local application data, apart from the roaming support folder, so a
        // support-folder move never carries them.
        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dogear", "Logs");
        Directory.CreateDirectory(logDir);
        _logFile = Path.Combine(logDir, "sync.log");

        var rmapiExe = Path.Combine(_supportDir, "rmapi.exe");
        var conf = Path.Combine(_supportDir, "rmapi.conf");
        // The rmapi executable and its config both live in the support folder, so migrating the
        // folder carries the pairing along.
        _rmapi = new RmapiClient(rmapiExe, conf, _supportDir);
        _installer = new RmapiInstaller(rmapiExe);

        _power = new PowerObserver
        {
            OnResume = () => System.Windows.Application.Current.Dispatcher.Invoke(HandleSystemWake),
        };

        // Assigning the loaded options fires their change hooks whenever a value differs from its
        // default, so settings.json is rewritten during loading; mappings are filled first so each
        // rewrite keeps them, and the poll hook does nothing yet because Phase is still Booting.
        LoadSettings();
        RefreshLaunchAtLogin();
        // Backstop for watcher imprecision: when the app is brought to focus (switching back from
        // the tablet-portal page, after coming off sleep, …), pull anything that changed
        // tablet-side. Debounced so click-through/alt-tab doesn't spam syncs.
        System.Windows.Application.Current.Activated += (_, _) =>
        {
            // Example: activation at 10:00 syncs, one at 10:01 is ignored, one at 10:02 or later
            // syncs again. The timestamp moves even when RequestSync then drops the request
            // because the app isn't Ready.
            if (DateTime.Now - _lastFocusSync < TimeSpan.FromMinutes(2)) return;
            _lastFocusSync = DateTime.Now;
            RequestSync("app focus");
        };
        Mappings.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasMappings));
    }

    private SyncPair CreatePair(FolderMapping mapping)
    {
        // Progress is posted with InvokeAsync so the engine's thread isn't held up by the UI.
        // Example: 0 done of 3 shows "desc (1 of 3)"; 3 of 3, or a total of 0, clears the text.
        var engine = new SyncEngine(_rmapi, line => AppendLog(line))
        {
            Progress = (doneCount, total, desc) =>
                System.Windows.Application.Current?.Dispatcher.InvokeAsync<string>(() =>
                SyncProgressText = total == 0 || doneCount >= total ? "" : $"{desc} ({doneCount + 1} of {total})"),
        };
        // 4s debounce so an editor's write-to-temp/rename burst collapses into a
        // single sync.
        var watcher = new FolderWatcher(debounce: TimeSpan.FromSeconds(4))
        {
            OnChange = () => System.Windows.Application.Current.Dispatcher.Invoke(() => RequestSync("folder change")),
        };
        return new SyncPair(mapping, engine, watcher);
    }

    /// <summary>
    /// Reads the global options at call time, so toggling deletions or annotations takes effect on
    /// the next pass without rebuilding pairs.
    /// </summary>
    private SyncConfig ConfigFor(FolderMapping m)
        => new(m.LocalFolder, NormalizeRoot(m.RemoteRoot), PropagateDeletions, WithAnnotations);

    public async Task BootAsync()
    {
        try
        {
            // Order matters below: rmapi is installed before any rmapi call, pairing is checked
            // before mappings, and Phase is set to Ready before ApplyPollTimer and RequestSync,
            // both of which do nothing unless Ready.
            Phase = Phase.Installing;
            // Install is called without awaiting, so it returns before the renderer check; its
            // progress messages are marshaled to the UI thread.
            _installer.Install(msg => System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                StatusMessage = msg;
                AppendLog(new LogLine { Level = LogLevel.Info, Message = msg });
            }));

            AnnotationRendererAvailable = RemarksRenderer.IsAvailable();
            if (!AnnotationRendererAvailable)
                AppendLog(new LogLine
                {
                    Level = LogLevel.Warn,
                    Message = "Annotation renderer (remarks-render.exe) not found. PC ↔ tablet sync will work for files, but annotations made on the tablet won't be flattened into the PC's PDF copy.",
                });

            var paired = await _rmapi.IsPairedAsync();
            RmapiPaired = paired;
            if (!paired) { Phase = Phase.NeedsPairing; return; }

            // Not awaited; any failure is swallowed inside, so the update check never delays or
            // breaks booting.
            _ = CheckForUpdateAsync();
            if (Mappings.Count == 0) { Phase = Phase.NeedsSetup; return; }

            await RebuildPairsAsync();
            Phase = Phase.Ready;
            StartWatchersIfEnabled();
            ApplyPollTimer();
            RequestSync("initial");
        }
        catch (Exception ex)
        {
            // Any exception from installing, the pairing check or rebuilding pairs ends on the
            // fatal screen with its message.
            Phase = Phase.Fatal;
            FatalMessage = ex.Message;
        }
    }

    /// <summary>
    /// Stops the poll timer, each watcher and the power observer; pairs and the log file are left
    /// as they are.
    /// </summary>
    public void Shutdown()
    {
        _pollTimer?.Dispose();
        foreach (var p in _pairs) p.Watcher.Dispose();
        _power.Dispose();
    }

    // MARK: - Commands
    [RelayCommand]
    private async Task PairAsync()
    {
        Phase = Phase.Pairing;
        PairingError = "";
        AppendLog(new LogLine { Level = LogLevel.Info, Message = "Pairing with reMarkable cloud…" });
        try
        {
            await _rmapi.PairAsync(PairingCode);
            RmapiPaired = true;
            // The code is cleared after use; the failure message below tells the user a code works
            // only once.
            PairingCode = "";
            AppendLog(new LogLine { Level = LogLevel.Info, Message = "Paired successfully" });
            // With no mappings yet, pairing leads to the setup screen, where FinishSetupAsync
            // builds the pairs.
            if (Mappings.Count == 0) { Phase = Phase.NeedsSetup; return; }
            await RebuildPairsAsync();
            Phase = Phase.Ready;
            StartWatchersIfEnabled();
            ApplyPollTimer();
            RequestSync("post-pair");
        }
        catch (Exception ex)
        {
            RmapiPaired = false;
            AppendLog(new LogLine { Level = LogLevel.Error, Message = $"Pairing failed: {ex.Message}" });
            PairingError = $"Pairing failed: {ex.Message} (codes are single-use — get a fresh one and try again)";
            Phase = Phase.NeedsPairing;
        }
    }

    [RelayCommand]
    private void Unpair()
    {
        // Pairs, watchers and the timer stay as they are; later sync requests are dropped by
        // RequestSync's phase check.
        _rmapi.Unpair();
        RmapiPaired = false;
        Phase = Phase.NeedsPairing;
        AppendLog(new LogLine { Level = LogLevel.Info, Message = "Unpaired" });
    }

    [RelayCommand] private void OpenPairingPage()
    {
        // Shell execution opens the page with the system's default handler; any failure is
        // ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            { FileName = "https://my.remarkable.com/device/desktop/connect", UseShellExecute = true }); }
        catch { }
    }

    [RelayCommand]
    private async Task AddMappingAsync()
    {
        var dlg = new OpenFolderDialog { Title = "Choose a folder to sync" };
        // ShowDialog returns a nullable bool, so anything other than true counts as cancelled.
        if (dlg.ShowDialog() != true)
        {
            AppendLog(new LogLine { Level = LogLevel.Info, Message = "Add folder cancelled." });
            return;
        }
        await AddMappingCoreAsync(dlg.FolderName);
    }

    /// <summary>Creates the mapping without opening a dialog (a duplicate local path is
    /// reported and skipped) — the testable part of <see cref="AddMappingAsync"/>.</summary>
    public async Task AddMappingCoreAsync(string local)
    {
        // Both this path and each stored one go through GetFullPath and are compared
        // case-insensitively, so "c:\notes" matches a stored "C:\Notes".
        local = Path.GetFullPath(local);

        var existing = Mappings.FirstOrDefault(m =>
            string.Equals(Path.GetFullPath(m.LocalFolder), local, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            AppendLog(new LogLine
            {
                Level = LogLevel.Warn,
                Message = $"{local} is already being synced (to {existing.RemoteRoot}). Remove that pair first if you want to re-add it.",
            });
            return;
        }

        // The tablet root comes from the folder's last name. Example: "D:\Work\Notes\" is trimmed
        // to "D:\Work\Notes", giving "/Notes"; if "/Notes" and "/notes-2" are taken (case is
        // ignored), the loop lands on "/Notes-3".
        var baseName = NormalizeRoot("/" + SanitizeRootName(Path.GetFileName(local.TrimEnd('\\', '/'))));
        var candidate = baseName;
        var n = 2;
        while (Mappings.Any(m => string.Equals(NormalizeRoot(m.RemoteRoot), candidate, StringComparison.OrdinalIgnoreCase)))
            candidate = $"{baseName}-{n++}";

        Mappings.Add(new FolderMapping { LocalFolder = local, RemoteRoot = candidate });
        SaveSettings();
        AppendLog(new LogLine { Level = LogLevel.Info, Message = $"Added {local} ↔ {candidate}. Edit the tablet folder name in the list if you want a different one." });

        // Outside Ready the mapping is only saved; FinishSetupAsync or the boot path builds pairs
        // later.
        if (Phase == Phase.Ready)
            await ApplyMappingsChangedAsync("folder pair added");
    }

    [RelayCommand]
    private async Task RemoveMappingAsync(FolderMapping mapping)
    {
        // Only the mapping is dropped; the rebuild below disposes its watcher and no files are
        // touched on either side.
        Mappings.Remove(mapping);
        SaveSettings();
        AppendLog(new LogLine { Level = LogLevel.Info,
            Message = $"Stopped syncing {mapping.LocalFolder} ↔ {mapping.RemoteRoot}. No files were deleted on either side." });
        if (Phase == Phase.Ready) await ApplyMappingsChangedAsync("folder pair removed");
    }

    [RelayCommand]
    private async Task PickRemoteRootAsync(FolderMapping mapping)
    {
        List<string> folders;
        // If the tablet's folders can't be listed, the mapping is left unchanged and the user is
        // told to type the name.
        try { folders = await _rmapi.ListFolderTreeAsync(); }
        catch (Exception ex)
        {
            AppendLog(new LogLine { Level = LogLevel.Warn, Message = $"Could not list tablet folders: {ex.Message}. Type the folder name instead." });
            return;
        }
        var win = new FolderPickerWindow(folders, NormalizeRoot(mapping.RemoteRoot))
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        if (win.ShowDialog() == true && !string.IsNullOrWhiteSpace(win.ChosenPath))
        {
            // The chosen path is normalized before it is stored, so the row and the engine see the
            // same form.
            mapping.RemoteRoot = NormalizeRoot(win.ChosenPath);
            PersistMappings();
            // Mapping isn't a change-notifying type — swap the list entry so the row
            // re-renders with the new path.
            var i = Mappings.IndexOf(mapping);
            if (i >= 0) { Mappings.RemoveAt(i); Mappings.Insert(i, mapping); }
        }
    }

    /// <summary>Persist the pairs and, if the app is running, push the new config
    /// (root renames) through to the engines + watchers.</summary>
    public void PersistMappings()
    {
        // Saves first, so the edit survives even if the rebuild below fails.
        SaveSettings();
        // fire-and-forget: the row edit persists right away; the pairs are rebuilt
        // and synced in the background, and a failure there is logged.
        if (Phase == Phase.Ready)
            _ = ApplyMappingsChangedAsync("tablet folder renamed").ContinueWith(t => AppendLog(new LogLine { Level = LogLevel.Error,
                Message = $"Could not rebuild the folder pairs: {t.Exception!.GetBaseException().Message}" }), TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Shared tail after any mapping edit: new pairs, watchers for them, a fresh timer, then a sync
    /// tagged with the reason.
    /// </summary>
    private async Task ApplyMappingsChangedAsync(string reason)
    {
        await RebuildPairsAsync();
        StartWatchersIfEnabled();
        ApplyPollTimer();
        RequestSync(reason);
    }

    private static string SanitizeRootName(string name)
    {
        // Both slash kinds are removed so the name can't add folder levels. Example: "a/b" becomes
        // "ab", and a name of only spaces becomes "Synced".
        var cleaned = new string(name.Where(c => c is not '/' and not '\\').ToArray()).Trim();
        return cleaned.Length == 0 ? "Synced" : cleaned;
    }

    [RelayCommand]
    private async Task FinishSetupAsync()
    {
        // Does nothing until there is at least one mapping and a pairing.
        if (Mappings.Count == 0 || !RmapiPaired) return;
        await RebuildPairsAsync();
        Phase = Phase.Ready;
        StartWatchersIfEnabled();
        ApplyPollTimer();
        RequestSync("setup complete");
    }

    [RelayCommand] private void SyncNow() => RequestSync("manual");

    private void RequestSync(string reason)
    {
        // Callers all reach this on the UI thread; RunSyncLoopAsync sets Syncing before its first
        // await, so a second request right after the first only sets the flag.
        if (Phase != Phase.Ready || _pairs.Count == 0) return;
        if (Syncing) { _syncRequested = true; return; }
        _ = RunSyncLoopAsync(reason);
    }

    private async Task RunSyncLoopAsync(string reason)
    {
        Syncing = true;
        try
        {
            do
            {
                _syncRequested = false;
                // Stops if every pair was removed between passes.
                if (_pairs.Count == 0) break;
                var combined = new SyncSummary();
                AppendLog(new LogLine
                {
                    Level = LogLevel.Info,
                    Message = $"Sync start ({reason}) — {_pairs.Count} folder pair{(_pairs.Count == 1 ? "" : "s")}",
                });
                // A copy, so a rebuild during the await below doesn't break the loop; this pass
                // finishes with the pairs it started with.
                foreach (var pair in _pairs.ToList())
                {
                    if (_pairs.Count > 1)
                        AppendLog(new LogLine { Level = LogLevel.Info,
                            Message = $"— {pair.Mapping.LocalFolder} ↔ {NormalizeRoot(pair.Mapping.RemoteRoot)}" });
                    // Pairs sync one after another, and their counts are summed into one summary.
                    var summary = await pair.Engine.SyncOnceAsync(ConfigFor(pair.Mapping));
                    combined.Uploaded += summary.Uploaded;
                    combined.Downloaded += summary.Downloaded;
                    combined.DeletedLocal += summary.DeletedLocal;
                    combined.DeletedRemote += summary.DeletedRemote;
                    combined.Conflicts += summary.Conflicts;
                    combined.Skipped += summary.Skipped;
                    combined.Errors += summary.Errors;
                }
                LastSync = DateTime.Now;
                LastSummary = combined.ToString();

                if (combined.Errors == 0)
                {
                    _consecutiveErrorSyncs = 0;
                    HealthBanner = "";
                    LastGoodSync = DateTime.Now.ToString("h:mm tt");
                }
                else
                {
                    // Example with three failed passes in a row: the first shows no banner, the
                    // second shows "2 times", the third also checks the pairing. If the check
                    // still succeeds, the count keeps rising and the check repeats on each failed
                    // pass.
                    _consecutiveErrorSyncs++;
                    // From the second failed sync in a row, say so plainly; from the third,
                    // verify the pairing — a one-off failure shouldn't trigger an unpair.
                    if (_consecutiveErrorSyncs >= 2)
                        HealthBanner = $"Sync has failed {_consecutiveErrorSyncs} times in a row — see the log below. Last fully clean sync: {LastGoodSync}.";
                    if (_consecutiveErrorSyncs >= 3 && !await _rmapi.IsPairedAsync())
                    {
                        RmapiPaired = false;
                        PairingError = "The app can no longer reach your reMarkable account — the pairing may have expired. If your internet connection is fine, get a new one-time code and pair again. (Your synced files are untouched.)";
                        AppendLog(new LogLine { Level = LogLevel.Error,
                            Message = "Repeated sync failures and the pairing check failed — returning to the pairing screen." });
                        // Leaving Ready also ends the loop at once, even if another sync was
                        // requested meanwhile.
                        Phase = Phase.NeedsPairing;
                        break;
                    }
                }
            } while (_syncRequested);
        }
        finally
        {
            // Runs even when an engine throws, so the next request isn't stuck behind a stale
            // Syncing flag.
            Syncing = false;
            SyncProgressText = "";
        }
    }

    // MARK: - Watchers / timer
    private async Task RebuildPairsAsync()
    {
        // Old watchers are disposed first, so old and new ones never both fire for the same
        // folder.
        foreach (var p in _pairs) p.Watcher.Dispose();
        _pairs.Clear();
        // A snapshot: the list may be edited while a pair's state loads (e.g. a row swapped after a root rename).
        foreach (var m in Mappings.ToList())
        {
            var pair = CreatePair(m);
            // Loading state can inline-delete local files (verify path) — keep the
            // window UI off that disk I/O.
            await Task.Run(() => pair.Engine.LoadState(ConfigFor(m), _supportDir));
            // Each pair joins only after its state has loaded; a sync that starts mid-rebuild runs
            // just the pairs added so far.
            _pairs.Add(pair);
        }
    }

    private void StartWatchersIfEnabled()
    {
        // A local folder that doesn't exist is skipped; its watcher stays stopped until the next
        // call finds the folder.
        if (!WatchEnabled) return;
        foreach (var p in _pairs)
            if (Directory.Exists(p.Mapping.LocalFolder)) p.Watcher.Start(p.Mapping.LocalFolder);
    }

    private void ApplyPollTimer()
    {
        // The timer is recreated on every call; none runs unless Ready with a positive interval.
        _pollTimer?.Dispose();
        _pollTimer = null;
        if (Phase != Phase.Ready || PollIntervalMinutes <= 0) return;
        var t = TimeSpan.FromMinutes(PollIntervalMinutes);
        // Example: an interval of 5 gives a first tick after five minutes, then one every five.
        // The callback runs on a pool thread, hence the Invoke.
        _pollTimer = new System.Threading.Timer(_ =>
            System.Windows.Application.Current.Dispatcher.Invoke(() => RequestSync("periodic poll")), null, t, t);
    }

    /// <summary>After a sleep/wake cycle: kill any rmapi process still stuck on a dead
    /// connection, then sync.</summary>
    private void HandleSystemWake()
    {
        AppendLog(new LogLine { Level = LogLevel.Info, Message = "System woke from sleep — terminating any stale rmapi processes" });
        try
        {
            // Matches by process name, then narrows by executable path below; access errors here
            // are swallowed.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("rmapi"))
            {
                // only kill the copy this app spawned, not one the user started elsewhere
                if (p.MainModule?.FileName?.Contains(_supportDir, StringComparison.OrdinalIgnoreCase) == true)
                {
                    try { p.Kill(); }
                    catch { }
                }
            }
        }
        catch { }
        // give the network a beat to come up before asking
        Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
            System.Windows.Application.Current.Dispatcher.Invoke(() => RequestSync("post-wake")));
    }

    private void LoadSettings()
    {
        // A missing file keeps the field defaults; a file that deserializes to null returns before
        // clearing anything.
        if (!File.Exists(_settingsFile)) return;
        try
        {
            var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(_settingsFile));
            if (s is null) return;
            Mappings.Clear();
            if (s.Mappings is { Count: > 0 } saved)
            {
                foreach (var m in saved)
                    if (!string.IsNullOrEmpty(m.LocalFolder)) Mappings.Add(m);
            }
            else if (!string.IsNullOrEmpty(s.LocalFolder))  // legacy single-pair settings
            {
                // Used only when there is no mapping list: a settings file with a single local
                // folder becomes one mapping, defaulting to "/Synced".
                Mappings.Add(new FolderMapping
                {
                    LocalFolder = s.LocalFolder,
                    RemoteRoot = string.IsNullOrEmpty(s.RemoteRoot) ? "/Synced" : s.RemoteRoot!,
                });
            }
            PropagateDeletions = s.PropagateDeletions;
            WithAnnotations = s.WithAnnotations;
            WatchEnabled = s.WatchEnabled;
            PollIntervalMinutes = s.PollIntervalMinutes;
        }
        catch (Exception ex)
        {
            // keep a copy, since the next save writes over the stored pairs
            try
            {
                // Copies over any earlier unreadable copy; if even the copy fails, nothing is
                // logged.
                File.Copy(_settingsFile, _settingsFile + ".unreadable", overwrite: true);
                AppendLog(new LogLine { Level = LogLevel.Warn, Message = $"Could not read the settings ({ex.Message}); a copy is kept as {_settingsFile}.unreadable" });
            }
            catch { }
        }
    }

    private void SaveSettings()
    {
        try
        {
            // The whole state is written each time; the legacy single-pair fields stay null, so
            // they never come back once mappings exist.
            var s = new Settings
            {
                Mappings = Mappings.ToList(),
                PropagateDeletions = PropagateDeletions,
                WithAnnotations = WithAnnotations,
                WatchEnabled = WatchEnabled,
                PollIntervalMinutes = PollIntervalMinutes,
            };
            // Write failures are ignored, so options and mappings still work for this session but
            // may not persist.
            File.WriteAllText(_settingsFile, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    partial void OnPropagateDeletionsChanged(bool value) => SaveSettings();
    partial void OnWithAnnotationsChanged(bool value) => SaveSettings();
    /// <summary>
    /// Turning watching off stops each watcher without disposing it, so turning it back on can
    /// restart the same ones.
    /// </summary>
    partial void OnWatchEnabledChanged(bool value)
    {
        SaveSettings();
        if (value) StartWatchersIfEnabled();
        else foreach (var p in _pairs) p.Watcher.Stop();
    }
    /// <summary>
    /// A value of 0 or less turns polling off, since ApplyPollTimer then leaves no timer.
    /// </summary>
    partial void OnPollIntervalMinutesChanged(int value) { SaveSettings(); ApplyPollTimer(); }

    private void RefreshLaunchAtLogin()
    {
        _suppressAutostartWrite = true;
        LaunchAtLogin = AutoStartService.IsEnabled();
        _suppressAutostartWrite = false;
    }

    partial void OnLaunchAtLoginChanged(bool value)
    {
        // Skips the system write while the value is only being read back from the system.
        if (_suppressAutostartWrite) return;
        try
        {
            if (value) AutoStartService.Enable(); else AutoStartService.Disable();
            AppendLog(new LogLine { Level = LogLevel.Info, Message = value ? "Enabled launch at login" : "Disabled launch at login" });
        }
        catch (Exception ex)
        {
            AppendLog(new LogLine { Level = LogLevel.Error, Message = $"Could not change launch at login: {ex.Message}" });
        }
    }

    private void AppendLog(LogLine line)
    {
        // Invoke blocks the caller, often an engine thread, until the line is on screen; with no
        // Application, as during shutdown, only the file is written.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            Log.Insert(0, line);
            // keep only the newest LogCap lines — the file is the full record
            while (Log.Count > LogCap) Log.RemoveAt(Log.Count - 1);
        });
        try
        {
            // Level tags are padded to five characters so messages line up in the file.
            var level = line.Level switch
            {
                LogLevel.Info => "INFO ", LogLevel.Change => "CHG  ",
                LogLevel.Warn => "WARN ", LogLevel.Error => "ERROR",
                _ => "?    ",
            };
            // The "O" format writes a round-trip timestamp; write failures are ignored so logging
            // never breaks a sync.
            File.AppendAllText(_logFile, $"{line.Timestamp:O} {level} {line.Message}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Clears only the on-screen list; the log file keeps everything.
    /// </summary>
    [RelayCommand] private void ClearLog() => Log.Clear();

    /// <summary>
    /// Examples: null or "  " gives "/Synced", "Notes/" gives "/Notes", and "/" stays "/" because
    /// the length check keeps a lone slash.
    /// </summary>
    private static string NormalizeRoot(string root)
    {
        var r = (root ?? "").Trim();
        if (r.Length == 0) r = "/Synced";
        if (!r.StartsWith('/')) r = "/" + r;
        if (r.Length > 1 && r.EndsWith('/')) r = r[..^1];
        return r;
    }

    /// <summary>Tiny settings model persisted as settings.json in the support directory.</summary>
    private sealed class Settings
    {
        /// <summary>
        /// Read only for migration: SaveSettings never sets these two, so they are written as null.
        /// </summary>
        public string? LocalFolder { get; set; }     // legacy single-pair — read only
        public string? RemoteRoot { get; set; }
        public List<FolderMapping>? Mappings { get; set; }
        public bool PropagateDeletions { get; set; }
        /// <summary>
        /// Defaults match the view model's, so a file missing a field loads the same value a fresh
        /// install has.
        /// </summary>
        public bool WithAnnotations { get; set; } = true;
        public bool WatchEnabled { get; set; } = true;
        public int PollIntervalMinutes { get; set; } = 5;
    }

    // MARK: - Update check
    // Reads a tiny JSON manifest and surfaces it once it's ahead of this build. If it
    // can't be reached, this silently does nothing: a build that stops reporting is
    // safer than one that crashes or nags.
    private const string UpdateManifestUrl = "https://updates.example/dogear/version.json";

    /// <summary>
    /// Fields are matched case-insensitively on read; only Latest, Note and WinUrl are used here.
    /// </summary>
    private sealed class UpdateManifest
    {
        public string? Latest { get; set; }
        public string? Note { get; set; }
        public string? WinUrl { get; set; }   // Dogear-{version}-setup.exe
        public string? MacUrl { get; set; }
    }

    /// <summary>Direct installer URL (the Dogear-{version}-setup.exe) — drives the in-app
    /// "Install Update" button; null when no update is pending.</summary>
    private string? _pendingUpdateUrl;
    /// <summary>
    /// _pendingUpdateUrl isn't observable, so CheckForUpdateAsync raises this property's change by
    /// hand.
    /// </summary>
    public bool UpdateInstallAvailable => !string.IsNullOrEmpty(_pendingUpdateUrl);

    /// <summary>Download the new installer and hand off to it: it updates in place
    /// (settings/sync intact), then the new exe is relaunched the moment the installer
    /// finishes. We can't relaunch before the installer runs — it has to replace our
    /// exe — so the relaunch is handed to a tiny hidden helper that outlives us.</summary>
    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        if (string.IsNullOrEmpty(_pendingUpdateUrl)) return;
        try
        {
            AppendLog(new LogLine { Level = LogLevel.Info, Message = "Downloading update…" });
            // A fixed temp name, overwritten on each download.
            var dest = Path.Combine(Path.GetTempPath(), "Dogear-update-setup.exe");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            {
                var bytes = await http.GetByteArrayAsync(_pendingUpdateUrl);
                await File.WriteAllBytesAsync(dest, bytes);
            }
            AppendLog(new LogLine { Level = LogLevel.Info, Message = "Installing update — Dogear will close and come back on the new version." });
            var exe = Environment.ProcessPath!;
            // helper waits for the installer, then relaunches; survives our exit.
            // Single quotes are doubled so the paths stay literal inside the PowerShell strings.
            var quotedDest = dest.Replace("'", "''");
            var quotedExe = exe.Replace("'", "''");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-WindowStyle Hidden -Command \"Start-Process -Wait '{quotedDest}' -ArgumentList '/VERYSILENT','/SUPPRESSMSGBOXES'; Start-Process '{quotedExe}'\"",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false,
            });
            // The app exits right after starting the helper; the helper waits on the installer,
            // not on this process.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            AppendLog(new LogLine { Level = LogLevel.Error, Message = $"Update failed: {ex.Message}. You can download it manually instead." });
        }
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var json = await http.GetStringAsync(UpdateManifestUrl);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (manifest?.Latest is null) return;
            var installed = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (Version.TryParse(manifest.Latest, out var latest) && installed is not null &&
                latest > new Version(installed.Major, installed.Minor, installed.Build))
            {
                // If WinUrl is missing the banner still shows, but the install button stays
                // hidden.
                _pendingUpdateUrl = manifest.WinUrl;
                OnPropertyChanged(nameof(UpdateInstallAvailable));
                UpdateBanner = $"Version {manifest.Latest} is available." +
                               (string.IsNullOrEmpty(manifest.Note) ? "" : " " + manifest.Note);
                AppendLog(new LogLine { Level = LogLevel.Info, Message = UpdateBanner });
            }
        }
        catch { /* offline / manifest hiccup -> no banner */ }
    }

}
