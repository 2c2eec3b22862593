using System.Diagnostics;
using App.Strings;
using App.Verification;

namespace OctopusScanner.Tests;

public class EnvironmentFilterTests
{
    [Fact]
    public void RuntimeVariablesGoAndOnlyAllowedPickerVariablesStay()
    {
        ProcessStartInfo info = new("node");
        info.Environment.Clear();
        foreach (var key in new[] { "DOTNET_ROOT", "DOTNET_gcServer", "hostfxr_trace", "QSPICKER_OTHER", "QSPICKER_UsesLftd", "QSPICKER_" + StringTable.eyn(), "QSPICKER_" + StringTable.eys().Replace('_', '-'), "PATH" })
            info.Environment[key] = "1";

        EnvironmentFilter.Sanitize(info);

        Assert.Equal(new[] { "DOTNET_ROOT", "PATH", "QSPICKER_UsesLftd", "QSPICKER_" + StringTable.eyn(), "QSPICKER_" + StringTable.eys().Replace('_', '-') }.Order(), info.Environment.Keys.Order());
    }
}
