using System.Text.Json;
using App.Strings;

namespace OctopusScanner.Tests;

/// <summary>
/// Each test points the data folder at a new temporary folder and runs its steps on fresh static
/// state. They share XDG_DATA_HOME, so they stay in this one class and run one after another.
/// </summary>
public sealed class AchievementsTests
{
    readonly string home = Directory.CreateTempSubdirectory().FullName;

    public AchievementsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);

    static string SavePath => Path.Combine(AppFolders.DataRoot, StringTable.LazyString11());

    static List<string> Listen()
    {
        List<string> fired = new();
        Achievements.Unlocked += def => fired.Add(def.Id);
        return fired;
    }

    [Fact]
    public void TrophiesAreSwitchedByConsentAndNothingIsRecordedWhileOff() => FreshState.Run(Switches);

    static void Switches()
    {
        Achievements.AppLaunched("1.0.0");
        Achievements.LogsExported();
        Achievements.HandleScanSummary("seconds=5 hsu=0");
        Assert.False(Achievements.ConsentShown);
        Assert.Equal(0, Achievements.UnlockedCount);

        Achievements.SetConsent(true);
        Assert.True(Achievements.ConsentShown);
        Assert.True(Achievements.Enabled);
        Achievements.SetAutoDismiss(true);
        Assert.True(Achievements.AutoDismiss);
        // The launch while off left no version behind, so this one is no update.
        Achievements.AppLaunched("2.0.0");
        Assert.Null(Achievements.UnlockDate(StringTable.LazyString21()));

        Achievements.SetEnabled(false);
        Achievements.TrapSeen();
        Assert.Null(Achievements.UnlockDate(StringTable.LazyString27()));
        Achievements.SetEnabled(true);
        Achievements.TrapSeen();
        Assert.NotNull(Achievements.UnlockDate(StringTable.LazyString27()));
    }

    [Fact]
    public void LaunchesAreCountedAndANewVersionEarnsItsTrophy() => FreshState.Run(Launches);

    static void Launches()
    {
        Achievements.SetEnabled(true);
        List<string> fired = Listen();
        for (int i = 0; i < 9; i++) Achievements.AppLaunched("1.0.0");
        Assert.DoesNotContain(StringTable.LazyString19(), fired);
        Achievements.AppLaunched("1.0.0");
        Assert.Contains(StringTable.LazyString19(), fired);
        Assert.DoesNotContain(StringTable.LazyString21(), fired);
        Achievements.AppLaunched("1.1.0");
        Assert.Contains(StringTable.LazyString21(), fired);
    }

    [Fact]
    public void ScanSummariesEarnWhatTheirValuesReachOnce() => FreshState.Run(Scans);

    static void Scans()
    {
        Achievements.SetEnabled(true);
        List<string> fired = Listen();
        Achievements.ResistanceSeen();
        Achievements.RamSample(5000);
        Achievements.ScanStarted();
        Achievements.HandleScanSummary("hsu=0 =x junk");
        Assert.Contains(StringTable.LazyString49(), fired);
        Assert.Contains(StringTable.LazyString53(), fired);
        Assert.DoesNotContain(StringTable.LazyString58(), fired);
        Assert.DoesNotContain(StringTable.LazyString67(), fired);

        // A cancelled scan's time counts toward the total once its line is read, and it drops
        // the resistance seen before it.
        Achievements.ResistanceSeen();
        Achievements.HandleScanCancelled("cancelled, elapsed 9999");
        Achievements.HandleScanSummary("seconds=1");
        Assert.DoesNotContain(StringTable.LazyString52(), fired);
        Achievements.ResistanceSeen();
        Achievements.HandleScanCancelled("cancelled, elapsed=9999");
        Assert.Contains(StringTable.LazyString52(), fired);

        Achievements.ResistanceSeen();
        Achievements.RamSample(5000);
        Achievements.HandleScanSummary("seconds=20000 hsu=many found=150 banked=86400 diamond=true");
        string[] earned = [StringTable.LazyString58(), StringTable.LazyString67(), StringTable.LazyString56(), StringTable.LazyString55(),
            StringTable.LazyString59(), StringTable.LazyString60(), StringTable.LazyString45(), StringTable.LazyString57()];
        Assert.All(earned, id => Assert.Contains(id, fired));
        Assert.DoesNotContain(StringTable.LazyString54(), fired);

        Achievements.HandleScanSummary("seconds=20000 hsu=0 found=150 banked=86400 diamond=true");
        Assert.Equal(fired.Distinct(), fired);
    }

    [Fact]
    public void TriggersFireOnceAndTheSecretCodeUnlocksEverythingOnlyWhileOn() => FreshState.Run(Triggers);

    static void Triggers()
    {
        Achievements.SetEnabled(true);
        List<string> fired = Listen();
        Action[] triggers = [Achievements.SeasonalDay, Achievements.LogsExported, Achievements.AxeUpdated, Achievements.OptionsIconTapped,
            Achievements.TrapSeen, Achievements.JourneyRecorded, Achievements.LoginUsed, Achievements.CreatorLinkVisited];
        foreach (Action trigger in triggers.Concat(triggers)) trigger();
        Assert.Equal(8, fired.Distinct().Count());
        Assert.Equal(8, fired.Count);

        for (int i = 0; i < 99; i++) Achievements.OctopusClicked();
        Assert.DoesNotContain(StringTable.LazyString31(), fired);
        Achievements.OctopusClicked();
        Assert.Contains(StringTable.LazyString31(), fired);

        Achievements.SetEnabled(false);
        foreach (char c in Achievements.SecretCode) Achievements.HandleSecretDigit(c);
        Assert.False(Achievements.SecretUnlocked);
        Achievements.SetEnabled(true);
        fired.Clear();
        foreach (char c in "27x" + Achievements.SecretCode) Achievements.HandleSecretDigit(c);
        Assert.True(Achievements.SecretUnlocked);
        Assert.True(Achievements.GoldMode);
        Assert.Equal(Achievements.Defs.Length, Achievements.UnlockedCount);
        Assert.Equal([Achievements.PlatinumId, Achievements.SecretDef.Id], fired);
    }

    [Fact]
    public void TheAllTrophiesDefComesWithTheLastMissingOne()
    {
        Directory.CreateDirectory(Path.Combine(home, AppFolders.Name));
        File.WriteAllText(Path.Combine(home, AppFolders.Name, StringTable.LazyString11()), JsonSerializer.Serialize(new
        {
            UnlockDates = Achievements.Defs.Select(d => d.Id).Where(id => id != Achievements.PlatinumId && id != StringTable.LazyString24())
                .ToDictionary(id => id, _ => "2026-01-02T03:04:05"),
            Enabled = true,
        }));
        FreshState.Run(LastMissing);
    }

    static void LastMissing()
    {
        List<string> fired = Listen();
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), Achievements.UnlockDate(StringTable.LazyString19()));
        Achievements.LogsExported();
        Assert.Equal([StringTable.LazyString24(), Achievements.PlatinumId], fired);
    }

    [Fact]
    public void StateIsSavedReadBackMovedAsideWhenCorruptAndDeletedOnReset()
    {
        FreshState.Run(Save);
        FreshState.Run(ReadBack);
        File.WriteAllText(Path.Combine(home, AppFolders.Name, StringTable.LazyString11()), "{ corrupt");
        FreshState.Run(Corrupt);
    }

    static void Save()
    {
        Achievements.SetEnabled(true);
        Achievements.LogsExported();
        Achievements.FlushPendingSave();
        Assert.True(File.Exists(SavePath));
    }

    static void ReadBack()
    {
        Assert.True(Achievements.Enabled);
        Assert.NotNull(Achievements.UnlockDate(StringTable.LazyString24()));
    }

    static void Corrupt()
    {
        Assert.False(Achievements.Enabled);
        Assert.True(File.Exists(SavePath + StringTable.LazyString16()));
        Achievements.SetEnabled(true);
        Achievements.FlushPendingSave();
        Assert.True(File.Exists(SavePath));
        Achievements.Reset();
        Assert.False(File.Exists(SavePath));
        Assert.False(Achievements.Enabled);
    }

    [Fact]
    public void TheLegacyFolderMovesAcrossUnlessTheNewOneExists()
    {
        Directory.CreateDirectory(Path.Combine(home, AppFolders.LegacyName, StringTable.LazyString12()));
        FreshState.Run(Moved);
        Directory.CreateDirectory(Path.Combine(home, AppFolders.LegacyName, StringTable.LazyString12()));
        FreshState.Run(LeftAlone);
    }

    static void Moved()
    {
        string home = Environment.GetEnvironmentVariable("XDG_DATA_HOME")!;
        Assert.Equal(Path.Combine(home, AppFolders.Name), AppFolders.DataRoot);
        Assert.True(Directory.Exists(Path.Combine(home, AppFolders.Name, StringTable.LazyString12())));
        Assert.False(Directory.Exists(Path.Combine(home, AppFolders.LegacyName)));
        Assert.NotNull(AppFolders.MigrationNote);
    }

    static void LeftAlone()
    {
        string home = Environment.GetEnvironmentVariable("XDG_DATA_HOME")!;
        Assert.Equal(Path.Combine(home, AppFolders.Name), AppFolders.DataRoot);
        Assert.True(Directory.Exists(Path.Combine(home, AppFolders.LegacyName)));
        Assert.Contains(Path.Combine(home, AppFolders.LegacyName), AppFolders.MigrationNote);
    }
}
