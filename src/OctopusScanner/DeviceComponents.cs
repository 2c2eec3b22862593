namespace OctopusScanner;

/// <summary>A component whose pinned version is not the published latest, and whether the newer
/// version is outside the pin's caret range.</summary>
public sealed record ComponentUpdateFinding(string Name, string From, string To, bool OutsideRange)
{
    /// <summary>
    /// Whether `to` is outside what a caret pin starting with `from` asks for: the major number
    /// must match, for 0.x the minor number too, and for 0.0.x the patch number too.
    /// </summary>
    public static bool IsOutsideCaretRange(string from, string to)
    {
        string[] f = from.Split('.'), t = to.Split('.');
        // A version with fewer than two parts counts as outside, so it is flagged rather than
        // passed.
        if (f.Length < 2 || t.Length < 2) return true;
        if (!int.TryParse(f[0], out int fa) || !int.TryParse(t[0], out int ta)) return true;
        if (fa != ta) return true;
        // 1.2.0 to 1.9.0 stays inside, and 0.2.1 to 0.3.0 and 0.0.1 to 0.0.2 are outside. Minor and
        // patch numbers are compared as text.
        return fa == 0 && (f[1] != t[1] || f[1] == "0" && f.ElementAtOrDefault(2) != t.ElementAtOrDefault(2));
    }
}

/// <summary>
/// What one registry returns for a component: the installed version and the latest published,
/// with when each version appeared.
/// </summary>
public sealed record ComponentRegistryInfo(
    string Name,
    string? Installed,
    string? Latest,
    Dictionary<string, DateTimeOffset> Published);

/// <summary>
/// A published licence that is not on the permitted list, held for review.
/// </summary>
public sealed record LicenceReviewItem(string Name, string From, string To, string Licence, string Url);
