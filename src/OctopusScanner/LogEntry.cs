using System;
using System.Globalization;
using System.Windows.Media;
using App.Strings;
using App.Verification;

namespace OctopusScanner;

/// <summary>
/// A timestamped log entry. The <see cref="At"/> timestamp is captured at entry
/// creation time; <see cref="Text"/> is the message shown to the user.
/// </summary>
public sealed class LogEntry(DateTimeOffset at, string text, LogType type)
{
    /// <summary>
    /// Invariant culture keeps timestamp text the same whatever the user's locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    public DateTimeOffset At => at;
    public string Text   => text;
    public LogType Type => type;

    public string Timestamp => at.ToString(StringTable.LazyString1(), Invariant);

    public string IsoTimestamp => at.ToString(StringTable.LazyString2(), Invariant);

    /// <summary>
    /// Brushes are resolved once at construction, from the entry's type.
    /// </summary>
    public Brush MsgBrush { get; } = Theme.GetBrush(Theme.LogColor(type));
    public Brush TsBrush  { get; } = Theme.GetBrush(Theme.DisabledText());

    /// <summary>
    /// Text read out for this entry: its type followed by its message.
    /// </summary>
    public string A11yName => $"{Type}{StringTable.LazyString3()}{Text}";

    /// <summary>
    /// Controls that render items through ToString show the spoken label text.
    /// </summary>
    public override string ToString() => A11yName;
}
