using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Strings;

namespace OctopusScanner;

/// <summary>
/// Trophy state and the secret digit code. Persisted as JSON under the data folder so
/// progress survives restarts; every write is a temp-then-swap so a crash mid-save can
/// never truncate the file.
/// </summary>
public static class Achievements
{
    public const string PlatinumId = "the-kraken";
    /// <summary>a scan that peaked above this counts as "heavy".</summary>
    public const double RamThresholdMb = 4096;
    /// <summary>The secret code; typing it with achievements enabled unlocks every trophy.</summary>
    public const string SecretCode = "2716057";

    /// <summary>
    /// Gate guards every static field here. Public members take it and call EnsureLoaded, so the
    /// first access from any path loads the saved file.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, DateTime> UnlockTimes = new();
    private static readonly Dictionary<string, int> Stats = new();
    /// <summary>last version a launch was recorded for - "new version" fires once per bump.</summary>
    private static string LastLaunchVersion = StringTable.LazyString14();
    /// <summary>Version of the running session.</summary>
    private static string ActiveVersion = StringTable.LazyString14();
    /// <summary>Version the consent prompt last appeared for.</summary>
    private static string ConsentPromptVersion = StringTable.LazyString14();
    /// <summary>Auto-dismiss: an alert closes itself unless hovered. Off by default.</summary>
    private static bool _autoDismiss = false;
    private static bool _enabled = false;
    private static bool _loaded = false;
    private static bool _loadFailed = false;
    /// <summary>Secret code progress: the last digits typed, capped at the code's length.</summary>
    private static string _codeProgress = StringTable.LazyString14();
    private static bool _secretUnlocked = false;

    /// <summary>The secret achievement awarded together with the code.</summary>
    public static readonly AchievementDef SecretDef = new(StringTable.LazyString181(), StringTable.LazyString182(),
        StringTable.LazyString183(), 0, StringTable.LazyString184());
    /// <summary>Completion times of the scans finished in the last five minutes.</summary>
    private static readonly List<DateTime> RecentScans = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>the single source of truth: one row per trophy, in display order</summary>
    public static readonly AchievementDef[] Defs =
    [
        new(StringTable.LazyString49(), StringTable.LazyString73(), StringTable.LazyString74(), 10, StringTable.LazyString75()),
        new(StringTable.LazyString50(), StringTable.LazyString76(), StringTable.LazyString77(), 10, StringTable.LazyString78()),
        new(StringTable.LazyString19(), StringTable.LazyString79(), StringTable.LazyString80(), 10, StringTable.LazyString81()),
        new(StringTable.LazyString20(), StringTable.LazyString82(), StringTable.LazyString83(), 25, StringTable.LazyString84()),
        new(StringTable.LazyString24(), StringTable.LazyString85(), StringTable.LazyString86(), 10, StringTable.LazyString87()),
        new(StringTable.LazyString25(), StringTable.LazyString88(), StringTable.LazyString89(), 10, StringTable.LazyString90()),
        new(StringTable.LazyString21(), StringTable.LazyString91(), StringTable.LazyString92(), 10, StringTable.LazyString93()),
        new(StringTable.LazyString53(), StringTable.LazyString94(), StringTable.LazyString95(), 25, StringTable.LazyString96()),
        new(StringTable.LazyString54(), StringTable.LazyString97(), StringTable.LazyString98(), 25, StringTable.LazyString99()),
        new(StringTable.LazyString55(), StringTable.LazyString100(), StringTable.LazyString101(), 25, StringTable.LazyString102()),
        new(StringTable.LazyString56(), StringTable.LazyString103(), StringTable.LazyString104(), 25, StringTable.LazyString105()),
        new(StringTable.LazyString52(), StringTable.LazyString106(), StringTable.LazyString107(), 50, StringTable.LazyString108()),
        new(StringTable.LazyString27(), StringTable.LazyString109(), StringTable.LazyString110(), 25, StringTable.LazyString111()),
        new(StringTable.LazyString58(), StringTable.LazyString112(), StringTable.LazyString113(), 25, StringTable.LazyString114()),
        new(StringTable.LazyString57(), StringTable.LazyString115(), StringTable.LazyString116(), 25, StringTable.LazyString117()),
        new(StringTable.LazyString59(), StringTable.LazyString118(), StringTable.LazyString119(), 50, StringTable.LazyString120()),
        new(StringTable.LazyString60(), StringTable.LazyString121(), StringTable.LazyString122(), 100, StringTable.LazyString117()),
        new(StringTable.LazyString31(), StringTable.LazyString123(), StringTable.LazyString124(), 25, StringTable.LazyString125()),
        new(StringTable.LazyString68(), StringTable.LazyString126(), StringTable.LazyString127(), 10, StringTable.LazyString128()),
        new(StringTable.LazyString69(), StringTable.LazyString129(), StringTable.LazyString130(), 10, StringTable.LazyString131()),
        new(StringTable.LazyString70(), StringTable.LazyString132(), StringTable.LazyString133(), 10, StringTable.LazyString134()),
        new(StringTable.LazyString23(), StringTable.LazyString135(), StringTable.LazyString136(), 10, StringTable.LazyString137()),
        new(StringTable.LazyString71(), StringTable.LazyString138(), StringTable.LazyString139(), 25, StringTable.LazyString140()),
        new(StringTable.LazyString72(), StringTable.LazyString141(), StringTable.LazyString142(), 25, StringTable.LazyString114()),
        new(StringTable.LazyString51(), StringTable.LazyString143(), StringTable.LazyString144(), 100, StringTable.LazyString145()),
        new(StringTable.LazyString22(), StringTable.LazyString146(), StringTable.LazyString147(), 25, StringTable.LazyString84()),
        new(StringTable.LazyString64(), StringTable.LazyString148(), StringTable.LazyString149(), 25, StringTable.LazyString150()),
        new(StringTable.LazyString28(), StringTable.LazyString151(), StringTable.LazyString152(), 25, StringTable.LazyString153()),
        new(StringTable.LazyString29(), StringTable.LazyString154(), StringTable.LazyString155(), 25, StringTable.LazyString156()),
        new(StringTable.LazyString65(), StringTable.LazyString157(), StringTable.LazyString158(), 25, StringTable.LazyString159()),
        new(StringTable.LazyString45(), StringTable.LazyString160(), StringTable.LazyString161(), 10, StringTable.LazyString162()),
        new(StringTable.LazyString63(), StringTable.LazyString163(), StringTable.LazyString164(), 25, StringTable.LazyString165()),
        new(StringTable.LazyString67(), StringTable.LazyString166(), StringTable.LazyString167(), 50, StringTable.LazyString168()),
        new(StringTable.LazyString61(), StringTable.LazyString169(), StringTable.LazyString170(), 25, StringTable.LazyString145()),
        new(StringTable.LazyString26(), StringTable.LazyString171(), StringTable.LazyString172(), 25, StringTable.LazyString125()),
        new(StringTable.LazyString66(), StringTable.LazyString173(), StringTable.LazyString174(), 50, StringTable.LazyString153()),
        new(StringTable.LazyString30(), StringTable.LazyString175(), StringTable.LazyString176(), 10, StringTable.LazyString177()),
        new(StringTable.LazyString13(), StringTable.LazyString178(), StringTable.LazyString179(), 0, StringTable.LazyString180()),
    ];

    /// <summary>fired for each newly unlocked def</summary>
    public static event Action<AchievementDef>? Unlocked;

    /// <summary>True once the secret code has been completed.</summary>
    public static bool SecretUnlocked { get { lock (Gate) { EnsureLoaded(); return _secretUnlocked; } } }
    /// <summary>
    /// Per-scan state, held only in memory and guarded by Gate; cleared by ScanStarted, a cancel and after
    /// each result.
    /// </summary>
    private static double ScanPeakMb;
    private static bool ScanResistance;
    private static bool ScanCsvFallback;   // the XLSX parse bailed and CSV was written instead

    private static string DataRoot => AppFolders.DataRoot;
    private static string PrimaryPath => Path.Combine(DataRoot, StringTable.LazyString11());
    private static string SecondaryPath => Path.Combine(DataRoot, StringTable.LazyString12());

    // ------------------------------------------------------------------ public API

    /// <summary>True once the top trophy is unlocked.</summary>
    public static bool GoldMode { get { lock (Gate) { EnsureLoaded(); return UnlockTimes.ContainsKey(StringTable.LazyString13()); } } }

    /// <summary>When a trophy was unlocked, or null if it is still locked.</summary>
    public static DateTime? UnlockDate(string id)
    {
        lock (Gate) { EnsureLoaded(); return UnlockTimes.TryGetValue(id, out DateTime at) ? at : null; }
    }

    /// <summary>How many of the defs are unlocked.</summary>
    public static int UnlockedCount { get { lock (Gate) { EnsureLoaded(); return Defs.Count(def => UnlockTimes.ContainsKey(def.Id)); } } }

    public static bool Enabled { get { lock (Gate) { EnsureLoaded(); return _enabled; } } }

    public static void SetEnabled(bool on)
    {
        // No write when the value is unchanged.
        lock (Gate) { EnsureLoaded(); if (_enabled == on) return; _enabled = on; Save(); }
    }

    /// <summary>Has the consent prompt appeared for this version? Users with any unlocked
    /// trophy count as having answered.</summary>
    public static bool ConsentShown
    {
        // && binds tighter than ||: a version match counts only for a non-empty version, and any
        // unlocked trophy counts as answered regardless.
        get { lock (Gate) { EnsureLoaded(); return ConsentPromptVersion == ActiveVersion && ActiveVersion.Length > 0 || UnlockTimes.Count > 0; } }
    }
    /// <summary>Record the consent choice, and mark the prompt shown for this version.</summary>
    public static void SetConsent(bool on)
    {
        lock (Gate) { EnsureLoaded(); _enabled = on; ConsentPromptVersion = ActiveVersion; Save(); }
    }

    /// <summary>Auto-dismiss: alerts close themselves unless hovered.</summary>
    public static bool AutoDismiss { get { lock (Gate) { EnsureLoaded(); return _autoDismiss; } } }

    public static void SetAutoDismiss(bool on)
    {
        lock (Gate) { EnsureLoaded(); if (_autoDismiss == on) return; _autoDismiss = on; Save(); }
    }

    /// <summary>Reset everything to the initial state and delete the saved file.</summary>
    public static void Reset()
    {
        lock (Gate)
        {
            EnsureLoaded();
            // EnsureLoaded ran first, so the old file cannot be loaded over the cleared state
            // later. Marking the load done and clearing the failure flag lets the next save go
            // through.
            _loaded = true; _loadFailed = false;
            UnlockTimes.Clear(); Stats.Clear(); RecentScans.Clear();
            LastLaunchVersion = StringTable.LazyString14(); _enabled = false; _autoDismiss = false;
            // ActiveVersion is left as is, so consent for the running session still compares
            // against the launched version.
            ConsentPromptVersion = StringTable.LazyString14(); _secretUnlocked = false; _codeProgress = StringTable.LazyString14();
            // Stops the queued debounced write and clears its flag so it does not write the file
            // back after the delete.
            SaveTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            Interlocked.Exchange(ref _pendingSave, 0);
            try { if (File.Exists(PrimaryPath)) File.Delete(PrimaryPath); }
            catch { }
        }
    }

    /// <summary>Feed one typed character into the secret code. Non-digits are ignored;
    /// only the last digits are kept, so the code must be typed as one run.</summary>
    public static void HandleSecretDigit(char c)
    {
        if (!char.IsDigit(c)) return;
        List<AchievementDef> newly = new();
        lock (Gate)
        {
            EnsureLoaded();
            _codeProgress += c;
            // Keeps only the newest digits, as many as the code has. With a three-digit code,
            // typing 1, 2, 3, 4 leaves "234", so a wrong start never needs clearing.
            if (_codeProgress.Length > StringTable.LazyString15().Length)
                _codeProgress = _codeProgress.Substring(_codeProgress.Length - StringTable.LazyString15().Length);
            if (_codeProgress == StringTable.LazyString15())
            {
                // Progress is cleared on a match even when trophies are off, so the code must be
                // typed again after enabling them.
                _codeProgress = StringTable.LazyString14();
                if (_enabled)
                {
                    // TryAdd keeps the original date of trophies already earned. Earn is bypassed,
                    // so listeners get only the two notifications added below, not one per trophy.
                    foreach (AchievementDef def in Defs) UnlockTimes.TryAdd(def.Id, DateTime.Now);
                    _secretUnlocked = true;
                    Save();
                    newly.Add(Defs.First(def => def.Id == StringTable.LazyString13()));
                    newly.Add(SecretDef);
                }
            }
        }
        FireUnlocked(newly);
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return; // Gate is held by every caller
        _loaded = true;
        _loadFailed = false;
        try
        {
            if (!File.Exists(PrimaryPath)) return;
            SaveData? stored = JsonSerializer.Deserialize<SaveData>(File.ReadAllText(PrimaryPath));
            if (stored?.UnlockDates != null)
                foreach (KeyValuePair<string, string> kv in stored.UnlockDates)
                    UnlockTimes[kv.Key] = DateTime.TryParse(kv.Value, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out DateTime t) ? t : DateTime.Now;
            if (stored?.Counters != null) foreach (KeyValuePair<string, int> kv in stored.Counters) Stats[kv.Key] = kv.Value;
            LastLaunchVersion = stored?.LastVersion ?? StringTable.LazyString14();
            _enabled = stored?.Enabled == true;
            _autoDismiss = stored?.AutoDismiss == true;
            ConsentPromptVersion = stored?.ConsentVersion ?? StringTable.LazyString14();
            _secretUnlocked = stored?.SecretUnlocked == true;
        }
        catch (JsonException)
        {
            // Move the bad file aside (never overwrite - recovery), then start empty.
            try { File.Move(PrimaryPath, PrimaryPath + StringTable.LazyString16(), overwrite: true); } catch { }
            // The loaded flag stays true here, so the next save writes fresh state in place of the
            // moved-aside file.
            UnlockTimes.Clear(); Stats.Clear();
        }
        catch
        {
            // Retry the load on the next access; saving stays blocked until it succeeds.
            _loadFailed = true;
            // The loaded flag stays false, so the next locked access calls EnsureLoaded again and
            // retries the read.
            _loaded = false;
        }
    }

    private static int _pendingSave;
    private static System.Threading.Timer? SaveTimer;

    private static void Save()
    {
        // Mark dirty and let the debounce timer coalesce a burst of changes into ONE write;
        // FlushPendingSave writes synchronously.
        Interlocked.Exchange(ref _pendingSave, 1);
        // Every caller of Save holds Gate, so the lazy timer creation cannot race. The callback
        // runs on a thread-pool thread and takes Gate itself inside PersistNow.
        SaveTimer ??= new System.Threading.Timer(_ => PersistNow(), null, Timeout.Infinite, Timeout.Infinite);
        // Each call pushes the one-shot timer back. Changes 100 ms apart produce one write, 400 ms
        // after the last of them.
        SaveTimer.Change(400, Timeout.Infinite);
    }

    private static void PersistNow()
    {
        // The flag is taken before the lock, so a write runs only when Save has marked changes
        // since the last write. A timer tick after FlushPendingSave, or a flush with nothing
        // pending, does nothing. A write that fails is not retried until the next Save marks the
        // state dirty again.
        if (Interlocked.Exchange(ref _pendingSave, 0) == 0) return;
        lock (Gate)
        {
            EnsureLoaded();
            // While the last load has failed for a reason other than bad JSON, nothing is written,
            // so an unreadable but intact file is never replaced by the empty in-memory state.
            if (_loadFailed) return;
            SaveData stored = new()
            {
                UnlockDates = UnlockTimes.ToDictionary(kv => kv.Key, kv => kv.Value.ToString("o")),
                Counters = new Dictionary<string, int>(Stats),
                LastVersion = LastLaunchVersion, Enabled = _enabled, AutoDismiss = _autoDismiss, ConsentVersion = ConsentPromptVersion, SecretUnlocked = _secretUnlocked
            };
            try
            {
                // Needed on first run, before the data folder exists.
                Directory.CreateDirectory(DataRoot);
                string temp = PrimaryPath + StringTable.LazyString17();
                File.WriteAllText(temp, JsonSerializer.Serialize(stored, Json));
                // The full text goes to a temp file that then replaces the target, so a reader or
                // a crash sees either the old file or the new one, never a partial write.
                File.Move(temp, PrimaryPath, overwrite: true);
            }
            catch { }
        }
    }

    /// <summary>Flush any pending debounced write NOW (shutdown / export paths) so the
    /// file on disk is current at the moment it is needed.</summary>
    public static void FlushPendingSave()
    {
        SaveTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        PersistNow();
    }

    /// <summary>Unlock a def if it wasn't already; the "earned every trophy" def rides
    /// along when this was the last one missing.</summary>
    private static void Earn(string id, List<AchievementDef> newly)
    {
        // Callers hold Gate; everything changed here is shared state.
        if (!_enabled) return;                 // trophy concept switched off
        if (UnlockTimes.ContainsKey(id)) return;
        AchievementDef? def = Defs.FirstOrDefault(d => d.Id == id);
        if (def == null) return;
        UnlockTimes[id] = DateTime.Now;
        newly.Add(def);
        // The all-trophies def is excluded from its own check and is granted in the same call that
        // fills the last gap, so it needs no separate trigger.
        if (!UnlockTimes.ContainsKey(StringTable.LazyString13()) &&
            Defs.All(d => d.Id == StringTable.LazyString13() || UnlockTimes.ContainsKey(d.Id)))
        {
            UnlockTimes[StringTable.LazyString13()] = DateTime.Now;
            newly.Add(Defs.First(d => d.Id == StringTable.LazyString13()));
        }
        Save();
    }

    /// <summary>Fire Unlocked for each def - MUST be called with Gate released.</summary>
    private static void FireUnlocked(List<AchievementDef> newly)
    {
        // Each handler is isolated, so one that throws neither stops the rest nor reaches the
        // trigger's caller.
        foreach (AchievementDef def in newly)
            try { Unlocked?.Invoke(def); } catch { }
    }

    /// <summary>Earn a single def and fire Unlocked for it. Must be called with Gate released.</summary>
    private static void FireUnlocked(string id)
    {
        List<AchievementDef> newly = new();
        lock (Gate) { EnsureLoaded(); Earn(id, newly); }
        // Listeners run after the lock is released, so a handler that waits on another thread
        // which needs Gate cannot deadlock.
        FireUnlocked(newly);
    }

    // ------------------------------------------------------------------ triggers

    /// <summary>App launch - drives launch counting and the once-per-version badge.</summary>
    public static void AppLaunched(string version)
    {
        List<AchievementDef> newly = new();
        lock (Gate)
        {
            // The session version is set before the enabled check so the consent logic sees it
            // even with trophies off.
            EnsureLoaded(); ActiveVersion = version;               // the whole session's version
            if (!_enabled) return;                    // off = nothing recorded or shown
            Stats[StringTable.LazyString18()] = Stats.GetValueOrDefault(StringTable.LazyString18()) + 1;
            if (Stats[StringTable.LazyString18()] >= 10) Earn(StringTable.LazyString19(), newly);
            if (Stats[StringTable.LazyString18()] >= 50) Earn(StringTable.LazyString20(), newly);
            // With no recorded version there is nothing to compare against, so that launch does
            // not count as an update. LastLaunchVersion is updated only after the comparison.
            if (!string.IsNullOrEmpty(LastLaunchVersion) && LastLaunchVersion != version) Earn(StringTable.LazyString21(), newly);
            LastLaunchVersion = version;
            DateTime now = DateTime.Now;
            // Local date, checked only at launch.
            if (now.Month == 1 && now.Day == 19) Earn(StringTable.LazyString22(), newly);
            Save();
        }
        FireUnlocked(newly);
    }

    public static void SeasonalDay() => FireUnlocked(StringTable.LazyString23());
    /// <summary>Logs were exported.</summary>
    public static void LogsExported() => FireUnlocked(StringTable.LazyString24());
    /// <summary>The update link was opened.</summary>
    public static void AxeUpdated() => FireUnlocked(StringTable.LazyString25());
    /// <summary>The options icon was tapped.</summary>
    public static void OptionsIconTapped() => FireUnlocked(StringTable.LazyString26());
    /// <summary>A trap was seen.</summary>
    public static void TrapSeen() => FireUnlocked(StringTable.LazyString27());
    /// <summary>A journey was recorded.</summary>
    public static void JourneyRecorded() => FireUnlocked(StringTable.LazyString28());
    /// <summary>A login was used.</summary>
    public static void LoginUsed() => FireUnlocked(StringTable.LazyString29());
    /// <summary>One of the creator's links was visited.</summary>
    public static void CreatorLinkVisited() => FireUnlocked(StringTable.LazyString30());

    /// <summary>The octopus on the splash screen was clicked; enough clicks earn a badge.</summary>
    public static void OctopusClicked()
    {
        List<AchievementDef> newly = new();
        lock (Gate)
        {
            EnsureLoaded();
            // Counting stops once the trophy is held, so the counter does not grow further.
            if (!_enabled || UnlockTimes.ContainsKey(StringTable.LazyString31())) return;
            Stats[StringTable.LazyString32()] = Stats.GetValueOrDefault(StringTable.LazyString32()) + 1;
            Save();
            if (Stats[StringTable.LazyString32()] >= 100) Earn(StringTable.LazyString31(), newly);
        }
        FireUnlocked(newly);   // Gate released before listeners run
    }

    /// <summary>Resistance was reported during the current scan. Claimed at scan end, not here.</summary>
    public static void ResistanceSeen() { lock (Gate) { EnsureLoaded(); ScanResistance = true; } }

    /// <summary>The current scan fell back from XLSX to CSV.</summary>
    public static void CsvFallbackSeen() { lock (Gate) { EnsureLoaded(); ScanCsvFallback = true; } }

    /// <summary>Records peak memory use of the current scan.</summary>
    public static void RamSample(double mb) { lock (Gate) { if (mb > ScanPeakMb) ScanPeakMb = mb; } }

    /// <summary>A new scan started: clears the per-scan state.</summary>
    public static void ScanStarted()
    {
        lock (Gate) { EnsureLoaded(); ScanPeakMb = 0; ScanResistance = false; ScanCsvFallback = false; }
    }

    /// <summary>The user ended the scan.</summary>
    public static void ScanCancelled(int elapsedS)
    {
        List<AchievementDef> newly = new();
        lock (Gate)
        {
            EnsureLoaded();
            // A cancelled scan has no result, so its per-scan state is dropped here; its time
            // still counts toward the running total.
            ScanPeakMb = 0; ScanResistance = false; ScanCsvFallback = false;
            if (!_enabled) return;
            Stats[StringTable.LazyString33()] = Stats.GetValueOrDefault(StringTable.LazyString33()) + Math.Max(elapsedS, 0);
            if (Stats[StringTable.LazyString33()] >= 10000) Earn(StringTable.LazyString52(), newly);
            Save();
        }
        FireUnlocked(newly);
    }

    /// <summary>Parses the key=value scan summary line and scores the finished scan.</summary>
    public static void HandleScanSummary(string line)
    {
        Dictionary<string, string> kv = new();
        foreach (string token in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = token.IndexOf('=');
            // eq > 0 skips tokens with no key or no '='. An empty value is kept, and a repeated
            // key keeps its last value.
            if (eq > 0) kv[token[..eq]] = token[(eq + 1)..];
        }
        _ = int.TryParse(kv.GetValueOrDefault(StringTable.LazyString33()), out int seconds);
        // A missing or unparsable value becomes -1 rather than 0, so it cannot satisfy the hsu ==
        // 0 check. The other numbers fall back to 0, which crosses no threshold.
        int hsuParsed = int.TryParse(kv.GetValueOrDefault(StringTable.LazyString34()), out int hsu) ? hsu : -1;
        _ = int.TryParse(kv.GetValueOrDefault(StringTable.LazyString35()), out int totalFound);
        _ = int.TryParse(kv.GetValueOrDefault(StringTable.LazyString36()), out int goldenBanked);
        HandleScanResult(seconds, hsuParsed, totalFound, goldenBanked,
            kv.GetValueOrDefault(StringTable.LazyString37()) == StringTable.LazyString38(),
            kv.GetValueOrDefault(StringTable.LazyString39()) == StringTable.LazyString40(),
            kv.GetValueOrDefault(StringTable.LazyString41()) ?? StringTable.LazyString14(),
            kv.GetValueOrDefault(StringTable.LazyString42()) == StringTable.LazyString40(),
            kv.GetValueOrDefault(StringTable.LazyString43()) == StringTable.LazyString40(),
            kv.GetValueOrDefault(StringTable.LazyString44()) == StringTable.LazyString40(),
            kv.GetValueOrDefault(StringTable.LazyString45()) == StringTable.LazyString40(),
            kv.GetValueOrDefault(StringTable.LazyString46()) == StringTable.LazyString40());
    }

    /// <summary>The user ended the scan (either button - same file either way).</summary>
    public static void HandleScanCancelled(string line)
    {
        Match m = Regex.Match(line, StringTable.LazyString47());
        // No match, or a group that is not an integer, is ignored.
        if (m.Success && int.TryParse(m.Groups[1].Value, out int s)) ScanCancelled(s);
    }

    private static void HandleScanResult(int seconds, int hsu, int totalFound, int banked, bool caught, bool traded, string track, bool wasKgs, bool golden, bool golconda, bool diamond, bool mithril)
    {
        List<AchievementDef> newly = new();
        lock (Gate)
        {
            EnsureLoaded();
            if (!_enabled) return;     // trophy concept switched off
            Stats[StringTable.LazyString48()] = Stats.GetValueOrDefault(StringTable.LazyString48()) + 1;
            // Negative durations are clamped so the running total never goes down.
            Stats[StringTable.LazyString33()] = Stats.GetValueOrDefault(StringTable.LazyString33()) + Math.Max(seconds, 0);
            Earn(StringTable.LazyString49(), newly);
            if (Stats[StringTable.LazyString48()] >= 8) Earn(StringTable.LazyString50(), newly);
            if (Stats[StringTable.LazyString48()] >= 1000) Earn(StringTable.LazyString51(), newly);
            if (Stats[StringTable.LazyString33()] >= 10000) Earn(StringTable.LazyString52(), newly);
            if (hsu == 0) Earn(StringTable.LazyString53(), newly);
            if (hsu >= 1000) Earn(StringTable.LazyString54(), newly);
            if (totalFound >= 100) Earn(StringTable.LazyString55(), newly);
            if (seconds >= 20000) Earn(StringTable.LazyString56(), newly);

            // three scans finished within five minutes
            DateTime stamp = DateTime.UtcNow;
            // UTC stamps keep the window unaffected by local clock shifts. Entries older than 300
            // s are dropped: finishes at 0, 120 and 290 s count three, while at 0, 200 and 310 s
            // the first is gone and only two remain. The list lives only in memory, so a restart
            // empties it.
            RecentScans.Add(stamp);
            RecentScans.RemoveAll(t => (stamp - t).TotalSeconds > 300);
            if (RecentScans.Count >= 3) Earn(StringTable.LazyString57(), newly);
            if (ScanResistance) Earn(StringTable.LazyString58(), newly);
            if (banked >= 28800) Earn(StringTable.LazyString59(), newly);   // 8 hours
            if (banked >= 86400) Earn(StringTable.LazyString60(), newly);   // 1 day

            // per-track counters; capped so the stats can't grow without bound
            if (!UnlockTimes.ContainsKey(StringTable.LazyString61()) && !string.IsNullOrEmpty(track))
            {
                string key = StringTable.LazyString62() + track;
                if (!Stats.ContainsKey(key))
                {
                    // At 256 distinct track keys, all track counters are cleared before the new
                    // one is added, so counts restart from zero rather than losing just the
                    // oldest.
                    if (Stats.Count(kv => kv.Key.StartsWith(StringTable.LazyString62(), StringComparison.Ordinal)) >= 256)
                        foreach (string old in Stats.Keys.Where(k => k.StartsWith(StringTable.LazyString62(), StringComparison.Ordinal)).ToList())
                            Stats.Remove(old);
                }
                Stats[key] = Stats.GetValueOrDefault(key) + 1;
                if (Stats[key] >= 3) Earn(StringTable.LazyString61(), newly);
                // Once the trophy is held its counters are removed, and the enclosing block is
                // skipped from then on.
                if (UnlockTimes.ContainsKey(StringTable.LazyString61()))
                    foreach (string done in Stats.Keys.Where(k => k.StartsWith(StringTable.LazyString62(), StringComparison.Ordinal)).ToList())
                        Stats.Remove(done);
            }

            if (wasKgs) Earn(StringTable.LazyString63(), newly);
            if (golden) Earn(StringTable.LazyString64(), newly);
            if (golconda) Earn(StringTable.LazyString65(), newly);
            if (diamond) Earn(StringTable.LazyString45(), newly);
            if (mithril) Earn(StringTable.LazyString66(), newly);
            if (ScanPeakMb > RamThresholdMb) Earn(StringTable.LazyString67(), newly);   // heavy scan

            DateTime now = DateTime.Now;
            // Local time. The else makes these two mutually exclusive, while the 3:00–3:05 check
            // below falls inside the first range and can fire alongside it.
            if (now.Hour < 4) Earn(StringTable.LazyString68(), newly);
            else if (now.Hour < 7) Earn(StringTable.LazyString69(), newly);
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) Earn(StringTable.LazyString70(), newly);
            if (now.Month == 10 && now.Day == 31) Earn(StringTable.LazyString71(), newly);
            if (now.Hour == 3 && now.Minute <= 5) Earn(StringTable.LazyString72(), newly);

            // Per-scan values are cleared here too, so they do not carry into the next result if
            // ScanStarted is not called.
            ScanPeakMb = 0;
            ScanResistance = false;
            ScanCsvFallback = false;
            Save();
        }
        FireUnlocked(newly);   // Gate released before listeners run
    }

    /// <summary>
    /// Every member is nullable so a file missing a field still deserializes; EnsureLoaded maps
    /// null to the default through "== true" and "??". Property names are the JSON keys, so
    /// renaming one drops that value from existing files.
    /// </summary>
    private sealed class SaveData
    {
        public Dictionary<string, string>? UnlockDates { get; set; }
        public Dictionary<string, int>? Counters { get; set; }
        public string? LastVersion { get; set; }
        public bool? Enabled { get; set; }
        public bool? AutoDismiss { get; set; }
        public string? ConsentVersion { get; set; }
        public bool? SecretUnlocked { get; set; }
    }
}
