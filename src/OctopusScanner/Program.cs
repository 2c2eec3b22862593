using System.Diagnostics;
using System.Windows;

namespace OctopusScanner;

public static class Program
{
    /// <summary>
    /// Opens the scanner's web interface, given as the first argument, in the main window.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        Achievements.AppLaunched(typeof(Program).Assembly.GetName().Version!.ToString());
        string url = args[0];
        // The node check fills what ForceUpdate reads; the window does not wait for it.
        _ = ComponentUpdateCheck.CheckNodeOnly("node", new UpdatePolicy(UpdatePolicy.DefaultWaitDays, UpdateLevel.Minor), (message, _) => Trace.WriteLine(message));
        Application app = new();
        app.Exit += (_, _) => Achievements.FlushPendingSave();
        app.Run(new ScannerWindow(url, null, openInBrowser: () => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose()));
    }
}
