using App.Strings;

namespace OctopusScanner;

/// <summary>
/// The npm packages the update check can patch, and whether an update is forced: a node update
/// that carries a security fix is.
/// </summary>
public static class ForceUpdate
{
    public static readonly string[] PatchableImportNames =
    [
        StringTable.LazyString241(), StringTable.LazyString242(), StringTable.LazyString243(), StringTable.LazyString244(), StringTable.LazyString245(),
        StringTable.LazyString246(), StringTable.LazyString247(), StringTable.LazyString248(), StringTable.LazyString249(), StringTable.LazyString250(),
    ];

    public static bool IsActive => ComponentUpdateCheck.NodeUpdateIncludesSecurityFix;
}
