using System.Text.Json;
using App.Strings;

namespace OctopusScanner.Tests;

/// <summary>
/// ComponentUpdateCheck keeps its snapshot in static state, so these run one after another in one
/// class, each starting from an emptied snapshot.
/// </summary>
public sealed class ComponentUpdateCheckTests : IDisposable
{
    static readonly string[] Names = ForceUpdate.PatchableImportNames;
    readonly FeedServer server = new();
    readonly string modules = Directory.CreateTempSubdirectory().FullName;
    readonly List<(string message, bool flagged)> log = new();

    public ComponentUpdateCheckTests()
    {
        ComponentUpdateCheck.EndDebugPreview();
        ComponentUpdateCheck.Invalidate();
        Environment.SetEnvironmentVariable("OCTOPUS_REGISTRY_URL", server.Url + "registry/");
        Environment.SetEnvironmentVariable("OCTOPUS_RELEASES_URL", server.Url + "releases");
        // Newest first. Dropped: a malformed date, a missing flag, a false flag. A null flag is kept.
        server.Routes["/releases"] = JsonSerializer.Serialize(new object[]
        {
            new { version = "v1000.0.0", releaseDate = "2026-12-01", fixesVulnerablePackage = true },
            new { version = "v999.3.0", releaseDate = Released(1) },
            new { version = "v999.2.0", releaseDate = Released(1), fixesVulnerablePackage = false },
            new { version = "v999.1.0", releaseDate = Released(2), fixesVulnerablePackage = true, securitySeverity = true },
            new { version = "v999.0.0", releaseDate = Released(30), fixesVulnerablePackage = (bool?)null },
        });
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(modules, true);
    }

    static string Released(double daysAgo) => ComponentUpdateCheck.DaysAgo(daysAgo).ToString("yyyy-MM-dd'T'HH:mm:sszzz");
    static string Ago(double days) => ComponentUpdateCheck.DaysAgo(days).ToString("o");

    void Manifest(string name, string text)
    {
        Directory.CreateDirectory(Path.Combine(modules, "node_modules", name));
        File.WriteAllText(Path.Combine(modules, "node_modules", name, "package.json"), text);
    }

    void Registry(string name, string latest, Dictionary<string, string> time, Dictionary<string, object> versions) =>
        server.Routes["/registry/" + name] = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["dist-tags"] = new { latest },
            ["time"] = time,
            ["versions"] = versions,
        });

    [Fact]
    public async Task CheckReadsManifestsAndRegistriesAndAppliesAnotherPolicyWithoutFetching()
    {
        Manifest(Names[0], """{"version":"1.0.0"}""");
        Registry(Names[0], "2.0.0",
            new() { ["created"] = Ago(100), ["1.0.0"] = Ago(100), ["1.1.0"] = Ago(30), ["1.2.0"] = Ago(2), ["2.0.0"] = Ago(40) },
            new() { ["1.0.0"] = new { license = "MIT" }, ["1.1.0"] = new { }, ["1.2.0"] = new { }, ["2.0.0"] = new { } });
        // A deprecated version and one missing from the version list are never offered.
        Manifest(Names[1], """{"version":"3.0.0"}""");
        Registry(Names[1], "3.0.2",
            new() { ["3.0.0"] = Ago(100), ["3.0.1"] = Ago(30), ["3.0.2"] = Ago(20) },
            new() { ["3.0.0"] = new { license = new { type = "Apache-2.0" } }, ["3.0.1"] = new { deprecated = "broken" } });
        Manifest(Names[2], """{"version":"1.0.0"}""");
        Manifest(Names[3], "{ not json");
        Manifest(Names[4], """{"name":"x"}""");

        bool any = await ComponentUpdateCheck.Check("node", modules, new UpdatePolicy(14, UpdateLevel.Major), (m, w) => log.Add((m, w)));

        Assert.True(any);
        Assert.True(ComponentUpdateCheck.Checked);
        Assert.Equal(7, ComponentUpdateCheck.UnreadableCount);
        Assert.Equal(1, ComponentUpdateCheck.UnreachableCount);
        Assert.Equal(new[] { Names[0], Names[1] }.Order(StringComparer.Ordinal), ComponentUpdateCheck.Components.Select(c => c.Name));
        Assert.Equal([new ComponentUpdateFinding(Names[0], "1.0.0", "2.0.0", true)], ComponentUpdateCheck.Dependencies);
        Assert.Equal("MIT", ComponentUpdateCheck.LicenceFor(Names[0], "1.0.0"));
        Assert.Equal("Apache-2.0", ComponentUpdateCheck.LicenceFor(Names[1], "3.0.0"));
        Assert.Null(ComponentUpdateCheck.LicenceFor(Names[0], "1.1.0"));
        Assert.Matches(StringTable.GetString1738(), ComponentUpdateCheck.NodeCurrent);
        Assert.Equal("v999.0.0", ComponentUpdateCheck.NodeLatest);
        Assert.Equal("v999.1.0", ComponentUpdateCheck.NodeNewer);
        Assert.Equal(($"{StringTable.GetString1725()}2{StringTable.GetText1071()}10{StringTable.GetString1726()}1{StringTable.GetString1727()}1{StringTable.GetString1728()}0{StringTable.GetString1729()}{StringTable.LazyString202()}8{StringTable.GetString1730()}", true), log[^1]);
        // The security fix in v999.1.0 lies above the offered v999.0.0.
        Assert.False(ForceUpdate.IsActive);

        server.Dispose();
        ComponentUpdateCheck.Apply(new UpdatePolicy(0, UpdateLevel.Minor));

        ComponentStatus first = ComponentUpdateCheck.Components.Single(c => c.Name == Names[0]);
        Assert.Equal(("1.2.0", "2.0.0", ""), (first.Target, first.Newer, first.WaitingVersion));
        Assert.Equal("v999.1.0", ComponentUpdateCheck.NodeLatest);
        Assert.Equal("", ComponentUpdateCheck.NodeNewer);
        Assert.True(ForceUpdate.IsActive);

        ComponentUpdateCheck.Invalidate();
        Assert.False(ComponentUpdateCheck.Checked);
        Assert.Empty(ComponentUpdateCheck.Components);
        Assert.False(ComponentUpdateCheck.HasAnything);
    }

    [Fact]
    public async Task CheckNodeOnlyReadsTheReleaseListAndWarnsWhenItFails()
    {
        Assert.True(await ComponentUpdateCheck.CheckNodeOnly("node", new UpdatePolicy(14, UpdateLevel.Minor), (m, w) => log.Add((m, w))));
        Assert.True(ComponentUpdateCheck.NodeChecked);
        Assert.Equal("v999.0.0", ComponentUpdateCheck.NodeLatest);

        server.Routes.Remove("/releases");
        Assert.False(await ComponentUpdateCheck.CheckNodeOnly("node", new UpdatePolicy(14, UpdateLevel.Minor), (m, w) => log.Add((m, w))));
        Assert.False(ComponentUpdateCheck.NodeChecked);
        Assert.Equal("", ComponentUpdateCheck.NodeLatest);
        Assert.Equal((StringTable.GetString1732(), true), log[^1]);
    }

    [Fact]
    public void DebugScenariosShowWhatTheyDescribeUntilThePreviewEnds()
    {
        UpdatePolicy policy = new(14, UpdateLevel.Minor);
        ComponentUpdateCheck.DebugLoad(StringTable.LazyString327(), policy);
        ComponentUpdateCheck.Invalidate();
        Assert.Equal(10, ComponentUpdateCheck.Components.Count);
        Assert.Equal(3, ComponentUpdateCheck.Dependencies.Count);
        Assert.Equal((StringTable.LazyString342(), StringTable.LazyString341()), (ComponentUpdateCheck.NodeLatest, ComponentUpdateCheck.NodeNewer));
        Assert.Contains(ComponentUpdateCheck.Components, c => c.WaitingVersion.Length > 0 && c.Target.Length > 0);
        Assert.Contains(ComponentUpdateCheck.Components, c => c.Newer.Length > 0 && c.Target.Length == 0);

        ComponentUpdateCheck.DebugLoad(StringTable.LazyString328(), policy);
        Assert.False(ComponentUpdateCheck.HasAnything);
        Assert.Equal(StringTable.LazyString341(), ComponentUpdateCheck.NodeNewer);
        Assert.Contains(ComponentUpdateCheck.Components, c => c.WaitingVersion.Length > 0);

        ComponentUpdateCheck.DebugLoad(StringTable.LazyString329(), policy);
        Assert.Equal((10, false, true), (ComponentUpdateCheck.UnreachableCount, ComponentUpdateCheck.NodeChecked, ComponentUpdateCheck.Checked));

        ComponentUpdateCheck.DebugLoad("", policy);
        Assert.True(ComponentUpdateCheck.IsChecking);

        ComponentUpdateCheck.EndDebugPreview();
        Assert.False(ComponentUpdateCheck.DebugPreview);
        Assert.False(ComponentUpdateCheck.IsChecking);
        Assert.Empty(ComponentUpdateCheck.Components);
    }
}

public class ComponentStatusTests
{
    static ComponentRegistryInfo Info(string installed, string latest, params (string version, double daysAgo)[] published) =>
        new("pkg", installed, latest, published.ToDictionary(p => p.version, p => ComponentUpdateCheck.DaysAgo(p.daysAgo)));

    [Fact]
    public void TargetIsTheNewestAllowedReleaseOldEnoughAndOnlyAHeldReleaseAboveItWaits()
    {
        UpdatePolicy policy = new(14, UpdateLevel.Minor);
        ComponentStatus status = ComponentStatus.Evaluate(
            Info("1.0.0", "2.0.0", ("1.0.0", 100), ("1.1.0", 14.01), ("1.2.0", 13.99), ("2.0.0", 40), ("2.1.0", 1), ("1.3.0-beta", 50)), policy);
        Assert.Equal(("1.1.0", UpdateLevel.Minor, false), (status.Target, status.TargetChange, status.TargetIsMajor));
        Assert.Equal(("2.0.0", UpdateLevel.Major), (status.Newer, status.NewerChange));
        Assert.Equal("1.2.0", status.WaitingVersion);
        Assert.InRange((status.WaitingAvailableFrom!.Value - DateTimeOffset.UtcNow).TotalDays, 0.005, 0.015);

        ComponentStatus held = ComponentStatus.Evaluate(Info("1.0.0", "1.2.0", ("1.1.0", 1), ("1.2.0", 30)), policy);
        Assert.Equal(("1.2.0", "", ""), (held.Target, held.Newer, held.WaitingVersion));

        ComponentStatus major = ComponentStatus.Evaluate(Info("0.2.1", "0.3.0", ("0.3.0", 30)), new UpdatePolicy(14, UpdateLevel.Major));
        Assert.True(major.TargetIsMajor);
        Assert.Equal("", ComponentStatus.Evaluate(Info("0.2.1", "0.3.0", ("0.3.0", 30)), policy).Target);
    }

    [Fact]
    public void LicenceIdReadsAPlainOrTypedLicenceAndBlanksAsNone()
    {
        string Id(string json) => ComponentUpdateCheck.LicenceId(JsonDocument.Parse(json).RootElement);
        Assert.Equal("MIT", Id("""{"license":" MIT "}"""));
        Assert.Equal("ISC", Id("""{"license":{"type":"ISC"}}"""));
        Assert.Null(Id("""{"license":"  "}"""));
        Assert.Null(Id("""{"license":{"url":"x"}}"""));
        Assert.Null(Id("""{}"""));
        Assert.Null(Id("""[]"""));
    }
}
