/*
 * Asserts fixed outputs of static update-rule helpers: ranking and permitting version changes,
 * migrating and labelling wait days, parsing and comparing plain releases, and caret-range bounds;
 * the tests share no state.
 */
using App.Strings;

namespace OctopusScanner.Tests;

public class UpdateRulesTests
{
    [Fact]
    public void LevelsRankChangesAndRoundTripThroughTheirSettingWord()
    {
        Assert.Equal(UpdateLevel.Patch, UpdateLevels.Change("1.2.3", "1.2.9"));
        Assert.Equal(UpdateLevel.Minor, UpdateLevels.Change("1.2.3", "1.5.0"));
        Assert.Equal(UpdateLevel.Major, UpdateLevels.Change("1.2.3", "2.0.0"));
        // Under a zero major the levels shift, so a minor bump counts as Major and a patch bump as
        // Minor.
        Assert.Equal(UpdateLevel.Major, UpdateLevels.Change("0.2.3", "0.3.0"));
        Assert.Equal(UpdateLevel.Minor, UpdateLevels.Change("0.2.3", "0.2.4"));
        // A two-part old version against a three-part new one is ranked Major.
        Assert.Equal(UpdateLevel.Major, UpdateLevels.Change("1.2", "1.2.4"));
        Assert.True(UpdateLevels.Allows(UpdateLevel.Minor, "1.2.3", "1.2.4"));
        Assert.False(UpdateLevels.Allows(UpdateLevel.Minor, "1.2.3", "2.0.0"));
        // Key and Parse must round-trip for each level in All, and an empty word parses to Minor.
        foreach (var level in UpdateLevels.All) Assert.Equal(level, UpdateLevels.Parse(UpdateLevels.Key(level)));
        Assert.Equal(UpdateLevel.Minor, UpdateLevels.Parse(""));
    }

    [Fact]
    public void WaitsMigrateIntoTheChoicesAndTheDefaultIsLabelledApart()
    {
        // Waits of 0, 3 and 9 all become DefaultWaitDays, while 30 is kept.
        Assert.Equal(UpdatePolicy.DefaultWaitDays, UpdatePolicy.Migrate(0));
        Assert.Equal(UpdatePolicy.DefaultWaitDays, UpdatePolicy.Migrate(3));
        Assert.Equal(UpdatePolicy.DefaultWaitDays, UpdatePolicy.Migrate(9));
        Assert.Equal(30, UpdatePolicy.Migrate(30));
        // A label is the day count followed by a string-table word, and 7 and 14 expect different
        // words.
        Assert.Equal($"7{StringTable.LazyString279()}", UpdatePolicy.WaitLabel(7));
        Assert.Equal($"14{StringTable.LazyString280()}", UpdatePolicy.WaitLabel(14));
    }

    [Fact]
    public void SemVerReadsOnlyPlainReleasesAndComparesNumerically()
    {
        // A "v" prefix is accepted, but a pre-release tag, a leading "+" or a two-part version
        // yields null.
        Assert.Equal(new[] { 20, 19, 0 }, SemVer.Parse("v20.19.0"));
        Assert.Null(SemVer.Parse("1.2.3-beta"));
        Assert.Null(SemVer.Parse("+1.2.3"));
        Assert.Null(SemVer.Parse("1.2"));
        // Parts compare as numbers, so 10 beats 9, and an unparsable side compares as 0.
        Assert.Equal(1, SemVer.Compare("1.10.0", "1.9.0"));
        Assert.Equal(-1, SemVer.Compare("1.9.0", "1.10.0"));
        Assert.Equal(0, SemVer.Compare("junk", "1.0.0"));
    }

    [Fact]
    public void CaretRangeHoldsTheMajorAndForZeroTheMinor()
    {
        Assert.False(ComponentUpdateFinding.IsOutsideCaretRange("1.2.0", "1.9.0"));
        Assert.True(ComponentUpdateFinding.IsOutsideCaretRange("1.2.0", "2.0.0"));
        Assert.True(ComponentUpdateFinding.IsOutsideCaretRange("0.2.1", "0.3.0"));
        Assert.False(ComponentUpdateFinding.IsOutsideCaretRange("0.2.1", "0.2.5"));
        // A one-part lower bound counts 1.0.0 as outside.
        Assert.True(ComponentUpdateFinding.IsOutsideCaretRange("1", "1.0.0"));
    }
}
