using System;
using System.Collections.Generic;
using System.Linq;

namespace OctopusScanner;

/// <summary>
/// The settled reading for one software component: what is running, what new version the update will install, whether
/// there is a newer one, and the version that the update is still holding back.
/// </summary>
/// <param name="Name">The component's registry name.</param>
/// <param name="Installed">The version currently running.</param>
/// <param name="Target">The version that the update will install: the newest allowed release published before the cutoff; empty when no update is yet available.</param>
/// <param name="TargetPublished">When our target was released; <see langword="null"/> when there is no target.</param>
/// <param name="TargetChange">How much changes if our target is installed. <see langword="null"/> when there is no target.</param>
/// <param name="TargetIsMajor">
/// True if the target update is outside the app's caret range for their <see cref="ComponentRegistryInfo.Installed"/>. Which means
/// the update goes past the acceptable range and needs a new install.
/// </param>
/// <param name="Newer">The newest version published up to the latest, when it differs from the target. Empty otherwise.</param>
/// <param name="NewerChange">How much changes to get to <see cref="Newer"/>; <see langword="null"/> when there is no <see cref="Newer"/>.</param>
/// <param name="WaitingVersion">The version being held: allowed under the update level but published after the cutoff, empty if not.</param>
/// <param name="WaitingAvailableFrom">When <see cref="WaitingVersion"/> will be eligible, once the gap has passed; <see langword="null"/> if not.</param>
public sealed record ComponentStatus(
    string Name,
    string Installed,
    string Target,
    DateTimeOffset? TargetPublished,
    UpdateLevel? TargetChange,
    bool TargetIsMajor,
    string Newer,
    UpdateLevel? NewerChange,
    string WaitingVersion,
    DateTimeOffset? WaitingAvailableFrom)
{
    public static ComponentStatus Evaluate(ComponentRegistryInfo info, UpdatePolicy policy)
    {
        // Candidates are parseable versions strictly above Installed and no higher than Latest,
        // sorted by SemVer.Compare rather than string order, so "1.10.0" follows "1.9.0" and each
        // LastOrDefault below picks the highest match.
        var releases = info.Published.Keys
            .Where(version => SemVer.Parse(version) is not null
                && SemVer.IsNewer(version, info.Installed)
                && !SemVer.IsNewer(version, info.Latest))
            .OrderBy(version => version, Comparer<string>.Create(SemVer.Compare))
            .ToList();

        // Read once so target and waiting are split at the same moment.
        var moment = policy.Cutoff;
        // A release published exactly at the cutoff counts as eligible.
        var target = releases.LastOrDefault(version =>
            UpdateLevels.Allows(policy.Level, info.Installed, version) && info.Published[version] <= moment);
        var latest = releases.LastOrDefault();
        // With no candidates both latest and newer stay null, and Newer is left empty when the
        // highest candidate is already the target.
        var newer = latest is not null && latest != target ? latest : null;
        // Only a held release above the target is reported; an allowed but held version below the
        // target is skipped.
        var waiting = releases.LastOrDefault(version =>
            UpdateLevels.Allows(policy.Level, info.Installed, version)
                && info.Published[version] > moment
                && (target is null || SemVer.IsNewer(version, target)));

        // Every version looked up here came from Published.Keys, so the indexer always finds it.
        return new(
            info.Name,
            info.Installed,
            target ?? "",
            target is null ? null : info.Published[target],
            target is null ? null : UpdateLevels.Change(info.Installed, target),
            target is not null && ComponentUpdateFinding.IsOutsideCaretRange(info.Installed, target),
            newer ?? "",
            newer is null ? null : UpdateLevels.Change(info.Installed, newer),
            waiting ?? "",
            waiting is null ? null : policy.AvailableFrom(info.Published[waiting]));
    }
}
