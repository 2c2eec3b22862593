namespace OctopusScanner;

/// <summary>
/// Definition of one achievement.
/// </summary>
/// <param name="Id">Identifier of the achievement.</param>
/// <param name="Title">Human-readable title.</param>
/// <param name="Detail">Human-readable explanation.</param>
/// <param name="Points">Points awarded for this unlock.</param>
/// <param name="Icon">Short display token used in the achievements list.</param>
public sealed record AchievementDef(string Id, string Title, string Detail, int Points, string Icon);
