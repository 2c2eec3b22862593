using System.IO;
using System.Threading;
using App.Strings;

namespace OctopusScanner;

/// <summary>
/// UpdateLevels, each with its label, its heading, and the setting word it is stored as.
/// </summary>
public static class UpdateLevels
{
    public static string Label(UpdateLevel level) => level switch
    {
        UpdateLevel.Patch => StringTable.LazyString271(),
        UpdateLevel.Minor => StringTable.LazyString272(),
        _ => StringTable.LazyString273(),
    };

    /// <summary>The title heading for a level, for notices and settings text.</summary>
    public static string Caption(UpdateLevel level) => level switch
    {
        UpdateLevel.Patch => StringTable.LazyString274(),
        UpdateLevel.Minor => StringTable.LazyString275(),
        _ => StringTable.LazyString276(),
    };

    /// <summary>
    /// The word a level is written as in settings: its name in lower case.
    /// </summary>
    public static string Key(UpdateLevel level) => level.ToString().ToLowerInvariant();

    public static readonly UpdateLevel[] All = { UpdateLevel.Patch, UpdateLevel.Minor, UpdateLevel.Major };

    /// <summary>
    /// Reads a level back from its settings word. A blank or unrecognised value is minor.
    /// </summary>
    public static UpdateLevel Parse(string value) =>
        value == StringTable.LazyString277() ? UpdateLevel.Patch
        : value == StringTable.LazyString278() ? UpdateLevel.Major
        : UpdateLevel.Minor;

    /// <summary>
    /// How far a move reaches under SemVer: 1.2.3 to 1.2.4 is patch, to 1.3.0 is minor, to 2.x is
    /// major. For a 0.x version a change of the second number counts as major and a change of the
    /// third as minor.
    /// </summary>
    public static UpdateLevel Change(string from, string to)
    {
        int[]? f = SemVer.Parse(from);
        int[]? t = SemVer.Parse(to);
        if (f is null || t is null) return UpdateLevel.Major; // not a version we can read — don't guess it's safe
        // A downgrade is judged by the same distance as an upgrade, since only inequality is
        // tested.
        if (f[0] != t[0]) return UpdateLevel.Major;
        // Under 0.x, 0.2.3 to 0.3.0 is major, 0.2.3 to 0.2.4 is minor, and identical versions are
        // patch.
        if (f[0] == 0)
            return f[1] != t[1] ? UpdateLevel.Major
                 : f[2] != t[2] ? UpdateLevel.Minor
                 : UpdateLevel.Patch;
        // 1.2.3 to 1.2.9 is patch and 1.2.3 to 1.5.0 is minor; a third-number change never reaches
        // minor here.
        return f[1] != t[1] ? UpdateLevel.Minor : UpdateLevel.Patch;
    }

    /// <summary>Whether a move is within the chosen level: a minor update is wanted when minor
    /// updates are, and a patch is wanted then too.</summary>
    public static bool Allows(UpdateLevel level, string from, string to) => Change(from, to) <= level;
}

/// <summary>
/// The updater's settings: how many days a release must have been out before it is taken, and
/// how far an update may move.
/// </summary>
public sealed record UpdatePolicy(int WaitDays, UpdateLevel Level)
{
    /// <summary>The wait selected on a device with no policy of its own.</summary>
    public const int DefaultWaitDays = 14;

    /// <summary>
    /// How many days a release must have been out before this machine takes it: one week, two,
    /// or a month.
    /// </summary>
    public static readonly int[] WaitChoices = { 7, DefaultWaitDays, 30 };

    /// <summary>The menu text for a wait; the default wait has its own wording.</summary>
    public static string WaitLabel(int days) => days != DefaultWaitDays
        ? $"{days}{StringTable.LazyString279()}"
        : $"{days}{StringTable.LazyString280()}";

    /// <summary>Caption-shaped label for a wait, for the bordered card title.</summary>
    public static string WaitCaption(int days) => $"{StringTable.LazyString281()}{days}{StringTable.LazyString282()}";

    /// <summary>
    /// Carries a stored wait into the current choices: 0, 3 and anything not offered become the
    /// default; a value already in the choice set stays.
    /// </summary>
    public static int Migrate(int days) => days switch
    {
        0 or 3 => DefaultWaitDays,
        _ => Array.IndexOf(WaitChoices, days) >= 0 ? days : DefaultWaitDays,
    };

    /// <summary>Releases published before this moment are old enough to take: now minus the
    /// wait in days.</summary>
    public DateTimeOffset Cutoff => DateTimeOffset.UtcNow.AddDays(-this.WaitDays);

    /// <summary>When a release published at this moment becomes available to this machine: the
    /// publish time pushed back by the wait.</summary>
    public DateTimeOffset AvailableFrom(DateTimeOffset published)
    {
        // A release published on the 1st with a 14-day wait becomes available on the 15th, at the
        // same time of day.
        return published.AddDays(WaitDays);
    }
}

/// <summary>
/// The app's data folder, and its one-time move from the legacy folder name.
/// </summary>
public static class AppFolders
{
    public const string Name = "OctopusScanner";
    public const string LegacyName = "AccessibilityScanner";

    static readonly object MigrationLock = new();

    /// <summary>
    /// A note on what the folder migration did, or null when there was nothing to report.
    /// </summary>
    public static string? MigrationNote { get; private set; }

    static string LocalAppData() => System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

    public static string LegacyRoot => Path.Combine(AppFolders.LocalAppData(), StringTable.LazyString287());

    /// <summary>
    /// The folder the scanner keeps between runs.
    /// <para>
    /// The legacy folder is moved across on first use. If the move fails the old folder is used
    /// for that run — a locked folder must never stop the scanner.
    /// </para>
    /// </summary>
    public static string DataRoot
    {
        get
        {
            // Resolved once, not on every read.
            if (_dataRoot is not null) return _dataRoot;

            // Resolve runs at most once per process, because the second check is made under the
            // lock. A concurrent first read cannot start a second move.
            lock (MigrationLock)
            {
                _dataRoot ??= Resolve();
                return _dataRoot;
            }
        }
    }

    static string Resolve()
    {
        string fresh = Path.Combine(LocalAppData(), StringTable.LazyString288());
        string old = LegacyRoot;

        // With no legacy folder there is nothing to move, and the new path is returned even if it
        // does not exist yet.
        if (!Directory.Exists(old)) return fresh;

        // A folder already holding scanner data is authoritative whatever the legacy one
        // contains — never overwrite it, never move into it.
        if (Directory.Exists(fresh))
        {
            // A note is left only when the legacy folder still holds this subfolder; otherwise the
            // leftover folder is passed over silently.
            if (Directory.Exists(Path.Combine(old, StringTable.LazyString12())))
                MigrationNote =
                    $"{StringTable.LazyString289()}{old}{StringTable.LazyString290()}{Path.Combine(fresh, StringTable.LazyString12())}{StringTable.LazyString291()}";

            return fresh;
        }

        // A move is occasionally refused while a listing of the folder is still open; a few short
        // attempts cover it, and after those the old folder serves for the run rather than
        // leaving it half moved.
        Exception? failure = null;
        // Four attempts with 150 ms sleeps add up to about 600 ms of waiting at most, because the
        // sleep also follows the last failure.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                Directory.Move(old, fresh);
                MigrationNote = $"{StringTable.LazyString292()}{old}{StringTable.LazyString293()}{fresh}{StringTable.LazyString206()}";
                return fresh;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failure = ex;
                Thread.Sleep(150);
            }
            catch (Exception ex)
            {
                // Any other exception ends the retries at once and falls through to the legacy
                // folder.
                failure = ex;
                break;
            }
        }

        MigrationNote =
            $"{StringTable.LazyString294()}{old}{StringTable.LazyString293()}{fresh}{StringTable.LazyString295()}{failure?.Message}{StringTable.LazyString296()}";
        // The cached root keeps the legacy folder for the rest of this process, and the move is
        // tried again on the next run.
        return old;
    }

    static string? _dataRoot;
}

/// <summary>Installed version parsed into integer parts, for numeric comparison.</summary>
public static class SemVer
{
    // Release versions are major.minor.patch, all-numeric, with an optional one-character
    // prefix; anything else reads as null.
    public static int[]? Parse(string version)
    {
        // The prefix is stripped only on an exact ordinal match at the start.
        string[] parts = version.StartsWith(StringTable.LazyString261(), StringComparison.Ordinal)
            ? version[1..].Split('.')
            : version.Split('.');
        if (parts.Length != 3) return null;

        var n = new int[3];
        // NumberStyles.None rejects signs, spaces and suffixes, so 1.2.3-beta or +1.2.3 reads as
        // null.
        for (int i = 0; i < 3; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out n[i])) return null;

        return n;
    }

    public static bool IsNewer(string a, string b)
    {
        int[]? x = Parse(a), y = Parse(b);
        // An unreadable version is never newer in either direction, which is why Compare reads it
        // as equal.
        if (x is null || y is null) return false;
        for (int i = 0; i < 3; i++)
            if (x[i] != y[i]) return x[i] > y[i];
        return false;
    }

    /// <summary>
    /// Three-way comparison: 1 when a is newer, -1 when b is, otherwise 0. A non-numeric operand
    /// reads as equal.
    /// </summary>
    public static int Compare(string a, string b) =>
        IsNewer(a, b) ? 1 : IsNewer(b, a) ? -1 : 0;
}
