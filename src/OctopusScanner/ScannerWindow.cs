/*
 * Hosts a WebView2 browser in a WPF window that is confined to one origin, meaning its scheme,
 * host and port. Same-origin popups open as secondary windows of this type, and other targets go
 * to the system's default handler through a shared launch rate limit. The constructor only sizes
 * and places the window and builds the control. The Loaded handler then gets the shared
 * environment, configures the browser and its event handlers, and loads the origin; OnClosed tears
 * all of this down again. All windows share one static environment task and one pending reset
 * task, so a data reset always finishes or times out before a new environment is built. When the
 * runtime is missing or its processes fail, the browser content is swapped for a themed fallback
 * panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using App.Strings;
using App.Verification;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace OctopusScanner;

/// <summary>
/// WebView2 window confined to one web origin; shows a fallback panel when the runtime fails.
/// </summary>
public sealed class ScannerWindow : Window
{
    #region (ScannerWindow) CompatibilityScripts

    // Denies the Notification API to pages.
    internal const string InitialCompatibilityScriptSource =
        "(function(){" +
        "function N(){};" +
        "N.permission='denied';" +
        "N.requestPermission=function(cb){if(cb)cb('denied');return Promise.resolve('denied');};" +
        "Object.defineProperty(window,'Notification',{value:N,writable:false,configurable:false});" +
        "})();";

    // Applies a no-referrer policy to each document.
    internal const string StrictReferrerCompatibilityScriptSource =
        "(function(){try{var m=document.createElement('meta');" +
        "m.name='referrer';m.content='no-referrer';" +
        "(document.head||document.documentElement).appendChild(m);}catch(e){}})();";

    #endregion

    /// <summary>
    /// The browser control. It stays the window content until FallbackToBrowser swaps in a panel,
    /// and OnClosed disposes it either way.
    /// </summary>
    private readonly Microsoft.Web.WebView2.Wpf.WebView2 _web;
    
    /// <summary>
    /// Built from the constructor url. IsOctoOrigin compares only its scheme, host and port, so any
    /// path on the same origin passes. It is also the first page loaded.
    /// </summary>
    private readonly Uri _allowedOrigin;
    
    /// <summary>
    /// True for popups built by OnNewWindowRequested. They take their title from the URL at first
    /// and later from the page's document title.
    /// </summary>
    private readonly bool _isSecondary;
    
    /// <summary>
    /// Popups opened from this window. Each one removes itself here when it closes, and
    /// OnNewWindowRequested stops adding more at 8.
    /// </summary>
    private readonly List<ScannerWindow> _secondaryWindows = new();
    
    /// <summary>
    /// Kept so OnClosed can remove exactly this delegate from the static SystemEvents event. The
    /// null check in OnLoaded stops a second Loaded from subscribing twice.
    /// </summary>
    private UserPreferenceChangedEventHandler _userPreferenceChangedHandler;
    
    /// <summary>
    /// Set in OnLoaded. ApplyFrameColors does nothing while it is zero.
    /// </summary>
    private IntPtr _hwnd;
    /// <summary>
    /// Set first thing in OnClosed. Async continuations, dispatcher callbacks and ResetRuntimeData
    /// check it so they leave a closed window alone.
    /// </summary>
    private bool _shuttingDown;
    
    /// <summary>
    /// Optional caller action. When it is set, the fallback panel shows a link that runs it and
    /// then closes the window. Popups pass null.
    /// </summary>
    private readonly Action _openInBrowser;
    
    /// <summary>
    /// Single-flight environment creation shared by all windows.
    /// </summary>
    private static Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> _envFlight;

    /// <summary>
    /// Pending runtime data reset; environment creation waits for it.
    /// </summary>
    private static Task _resetTask = Task.CompletedTask;
    
    /// <summary>
    /// Dark-mode state last applied to the native frame. Null means it has never been applied.
    /// </summary>
    private bool? _frameDarkMode;
    
    /// <summary>
    /// Reloads tried since the counter was last reset. OnProcessFailed reloads only while this is
    /// below 3.
    /// </summary>
    private int _recoveryCount;
    
    /// <summary>
    /// Once set, later process failures are ignored, because the fallback panel is already shown.
    /// </summary>
    private bool _recoveryExhausted;
    
    /// <summary>
    /// Set on the first successful navigation, so the page takes focus at most once.
    /// </summary>
    private bool _firstContentSeen;
    
    /// <summary>
    /// Time of the last recovery reload. At MinValue every elapsed-time check counts as long
    /// expired, so the first failure starts from a zero count.
    /// </summary>
    private DateTime _recoveryWindowStart = DateTime.MinValue;

    /// <summary>
    /// Only size, placement, title and the browser control are set up here. No runtime work starts
    /// until Loaded fires.
    /// </summary>
    public ScannerWindow(string url, BitmapImage? icon,
        bool isSecondary = false,
        Action openInBrowser = null,
        Window placeNear = null)
    {
        _openInBrowser = openInBrowser;

        // Size and center the window on the monitor of its anchor window.
        System.Windows.Rect workArea = SystemParameters.WorkArea;
        // Set only when the anchor monitor's working area was read and converted. Otherwise the
        // window is centred on the primary screen.
        var coordsOk = false;

        // Any failure here leaves the primary work area and CenterScreen in place.
        try
        {
            // Falls back to the application's main window. The handle is zero when that window has
            // no native window yet, which skips the conversion.
            Window anchor = placeNear ?? System.Windows.Application.Current?.MainWindow;
            var anchorHandle = anchor != null
                ? new WindowInteropHelper(anchor).Handle
                : nint.Zero;
            // The primary screen's width in device pixels, compared with its width in WPF units to
            // get a scale.
            var primaryScreen = System.Windows.Forms.Screen.PrimaryScreen;
            var refPx = primaryScreen == null ? 0 : primaryScreen.Bounds.Width;
            if (anchorHandle != System.IntPtr.Zero
                && refPx > 0)
            {
                // WPF units per device pixel of the primary screen, applied to the anchor
                // monitor's pixel bounds. Example: a 1920 px primary screen reported as 1280 units
                // gives 0.667, so a 2560 px wide working area becomes about 1707 units.
                var screenScale = SystemParameters.PrimaryScreenWidth / refPx;
                var wa = System.Windows.Forms.Screen.FromHandle(anchorHandle).WorkingArea;
                workArea = new System.Windows.Rect(
                    wa.Left * screenScale, 
                    wa.Top * screenScale, 
                    wa.Width * screenScale, 
                    wa.Height * screenScale);
                coordsOk = true;
            }
        }
        catch
        {
            // keep primary work area / center-screen fallback
        }

        _isSecondary = isSecondary;
        Title = isSecondary ? ScannerTitle(url) : StringTable.LazyString228();
        // Keeps a margin of 80 units inside the work area. Example: a 1200 unit wide work area
        // gives a main window 1120 wide instead of 1280.
        Width = Math.Min(isSecondary ? 1100 : 1280, workArea.Width - 80);
        Height = Math.Min(isSecondary ? 760 : 800, workArea.Height - 80);
        MinWidth = 480;
        MinHeight = 360;

        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanResize;
        Background = Theme.GetBrush(Theme.WindowBackground());
        FontFamily = Theme.PrimaryFont;
        // Centres the window by hand on the anchor's monitor. Example: a work area starting at
        // 1707 and 1707 wide, with a window 1280 wide, gives Left = 1707 + 213.5 = 1920.5.
        if (coordsOk)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = workArea.Left + (workArea.Width - Width) / 2;
            Top = workArea.Top + (workArea.Height - Height) / 2;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        if (icon != null)
        {
            Icon = icon;
        }

        // The automation name starts as the initial title. OnDocumentTitleChanged keeps both in
        // step for popups.
        AutomationProperties.SetName(this, Title);

        // Throws on a URL that is not absolute, so construction fails before any control exists.
        // OnNewWindowRequested catches that and hands the URL to OpenSafe instead.
        _allowedOrigin = new Uri(url, UriKind.Absolute);

        // The dark or light default background matches the theme, so the area behind an unpainted
        // page fits the window.
        _web = new Microsoft.Web.WebView2.Wpf.WebView2
        {
            DefaultBackgroundColor = Theme.IsDarkMode()
                ? System.Drawing.Color.FromArgb(0x12, 0x12, 0x12)
                : System.Drawing.Color.FromArgb(0xF8, 0xF9, 0xFA)
        };
        Content = _web;
        // Loaded starts the async browser set-up. Closed starts the teardown.
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    /// <summary>
    /// Re-applies the current theme to this window and its secondary windows.
    /// </summary>
    public void RefreshCaptionTheme()
    {
        // Called on system preference changes and for each popup. It updates the background
        // brushes every time.
        Background = Theme.GetBrush(Theme.WindowBackground());
        try
        {
            // During teardown the control may already be disposed; setting the colour then throws
            // and is ignored.
            if (_web != null)
            {
                _web.DefaultBackgroundColor = Theme.IsDarkMode()
                    ? System.Drawing.Color.FromArgb(0x12, 0x12, 0x12)
                    : System.Drawing.Color.FromArgb(0xF8, 0xF9, 0xFA);
            }
        }
        catch
        {
            // window already closing
        }
        // _frameDarkMode is null until the first frame update, so the first refresh always
        // applies. After that, only a change of dark mode does.
        if (_frameDarkMode != Theme.IsDarkMode())
        {
            // Touches the native frame only when the applied state differs from the current theme.
            ApplyFrameColors();
        }
        // Propagate to child secondary windows (popups)
        foreach (ScannerWindow secondary in _secondaryWindows.ToArray())
        {
            // The loop runs over a copy. A popup that closes during its refresh removes itself
            // from _secondaryWindows without breaking the enumeration.
            secondary.RefreshCaptionTheme();
        }
    }

    /// <summary>
    /// Records the applied mode only after the handle check. Before Loaded, _frameDarkMode stays
    /// null, so the next refresh tries again.
    /// </summary>
    private void ApplyFrameColors()
    {
        if (_hwnd == System.IntPtr.Zero)
        {
            return;
        }
        _frameDarkMode = Theme.IsDarkMode();
        WindowNative.EnableDarkTitleBar(_hwnd);
        WindowNative.SetBorderColor(_hwnd, Theme.IsDarkMode() ? -1 : 0x00FFFFFF);
        WindowNative.RefreshFrame(_hwnd);
    }

    /// <summary>
    /// Runs on the dispatcher and is async void, so every failure must be caught here. The order
    /// is: handle and frame colours, preference subscription, environment, controller, settings and
    /// handlers, document scripts, and only then Source. That way the first navigation already
    /// passes through every filter and script.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _hwnd = new WindowInteropHelper(this).Handle;
        ApplyFrameColors();
        if (_userPreferenceChangedHandler == null)
        {
            _userPreferenceChangedHandler = new UserPreferenceChangedEventHandler(OnUserPreferenceChanged);
            SystemEvents.UserPreferenceChanged += _userPreferenceChangedHandler;
        }

        try
        {
            // Shared with every other window. The await can outlast this window, hence the
            // shutdown check right after it.
            var env = await GetOrCreateEnvironment();
            if (_shuttingDown)
            {
                return;
            }

            // Fails when the environment task faulted, for example without an installed runtime.
            // The catch below then shows the fallback panel.
            await _web.EnsureCoreWebView2Async(env);
            if (_web.CoreWebView2 != null)
            {
                // Keep WebView2's native context menu available for selecting/copying page text.
                CoreWebView2Settings settings = _web.CoreWebView2.Settings;
                // The context menu stays on. Dev tools, autofill, password saving, web messages
                // and host objects are turned off.
                settings.AreDefaultContextMenusEnabled = true;
                settings.AreDevToolsEnabled = false;
                // With the built-in dialogs off, WebView2 raises ScriptDialogOpening and
                // OnScriptDialogOpening shows themed dialogs instead.
                settings.AreDefaultScriptDialogsEnabled = false;
                settings.IsGeneralAutofillEnabled = false;
                settings.IsPasswordAutosaveEnabled = false;
                settings.IsWebMessageEnabled = false;
                settings.AreHostObjectsAllowed = false;

                // Every permission request from any page is denied, with no prompt.
                _web.CoreWebView2.PermissionRequested += (_, p) =>
                {
                    p.State = CoreWebView2PermissionState.Deny;
                };
                _web.CoreWebView2.FrameNavigationStarting += OnFrameNavigationStarting;
                _web.CoreWebView2.DownloadStarting += OnDownloadStarting;
                _web.CoreWebView2.ScriptDialogOpening += OnScriptDialogOpening;
                _web.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                _web.CoreWebView2.NavigationStarting += OnNavigationStarting;
                _web.CoreWebView2.ServerCertificateErrorDetected += OnServerCertificateError;
                _web.CoreWebView2.ProcessFailed += OnProcessFailed;
                _web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                // Both scripts are registered before Source is set, so they run in the first
                // document and in every later one.
                await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(StringTable.LoadString2242());
                await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(StringTable.LoadString2243());
                if (_isSecondary)
                {
                    // Only popups follow the page title; the main window keeps its fixed title.
                    _web.CoreWebView2.DocumentTitleChanged += OnDocumentTitleChanged;
                }
            }

            // Starts the first navigation. NavigationStarting accepts it because it is the allowed
            // origin itself.
            _web.Source = _allowedOrigin;
        }
        catch (Exception ex)
        {
            // A failure after the window closed is dropped. Otherwise the panel shows the
            // exception message.
            if (!_shuttingDown)
            {
                FallbackToBrowser(ex);
            }
        }
    }

    /// <summary>
    /// Reacts only to the General, Color and Accessibility categories. The refresh is posted to
    /// this window's dispatcher at ContextIdle priority, after pending layout and input work.
    /// </summary>
    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category != UserPreferenceCategory.General
            && e.Category != UserPreferenceCategory.Color
            && e.Category != UserPreferenceCategory.Accessibility)
        {
            return;
        }
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
            (Action)(() => RefreshCaptionTheme()));
    }

    /// <summary>
    /// Resets the reload counter only after a success more than 60 s after the last reload.
    /// Example: a reload at t=0 and a success at t=30 s keep the count at 1; a success at t=90 s
    /// clears it.
    /// </summary>
    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            if ((DateTime.UtcNow - _recoveryWindowStart).TotalSeconds > 60)
            {
                _recoveryCount = 0;
            }
        }
        // The page takes focus once, on the first success, and only if this window is active, so a
        // background window never steals focus.
        if (e.IsSuccess && !_firstContentSeen)
        {
            _firstContentSeen = true;
            if (IsActive)
            {
                _web.Focus();
            }
        }
    }

    #region (ScannerWindow) Native environment
    
    /// <summary>
    /// Uses the last path segment, unescaped and without its trailing slash. Example: for a URL
    /// ending in /files/My%20Scan/ it returns "My Scan". A URL with no path yields an empty string
    /// and falls back to the default title, as does any parse error.
    /// </summary>
    private static string ScannerTitle(string url)
    {
        try
        {
            var segments = new Uri(url, UriKind.Absolute).Segments;
            var source = segments.LastOrDefault()
                ?? StringTable.LazyString14();
            source = Uri.UnescapeDataString(source.TrimEnd('/'));
            return string.IsNullOrWhiteSpace(source)
                ? StringTable.LazyString228()
                : source;
        }
        catch
        {
            return StringTable.LazyString228();
        }
    }

    /// <summary>
    /// Recomputed on each access, under the application's data root.
    /// </summary>
    private static string RuntimeDataFolder => Path.Combine(
        AppFolders.DataRoot,
        StringTable.RuntimeFolderName());

    /// <summary>
    /// Reuses a task that is still running or has succeeded, so windows loading at the same time
    /// share one environment. A faulted or canceled task is replaced, which lets a later window
    /// retry after a failure.
    /// </summary>
    private static Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> GetOrCreateEnvironment()
    {
        var f = _envFlight;
        if (f != null && !f.IsFaulted && !f.IsCanceled)
        {
            return f;
        }
        return _envFlight = CreateEnvironment();
    }

    /// <summary>
    /// Task.WhenAny completes when either task finishes and does not rethrow a reset failure. A
    /// slow or failed reset therefore delays creation by at most 15 s.
    /// </summary>
    private static async Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> CreateEnvironment()
    {
        try
        {
            await Task.WhenAny(_resetTask, Task.Delay(TimeSpan.FromSeconds(15)));
        }
        catch
        {
            // reset failed: create anyway
        }
        var folder = RuntimeDataFolder;
        try
        {
            if (!Directory.Exists(folder))
            {
                var target = folder;
                var migration = Task.Run(delegate { SeedFromLegacyRuntimeData(target); });
                try
                {
                    await Task.WhenAny(migration, Task.Delay(TimeSpan.FromSeconds(5)));
                }
                catch
                {
                    // migration is best effort
                }
            }
            // Does nothing when the folder already exists, including one just moved in by the
            // seed.
            Directory.CreateDirectory(folder);
        }
        catch
        {
            // Null lets WebView2 pick its default user data folder.
            folder = null;
        }
        // Can throw WebView2RuntimeNotFoundException. That faults the shared task, OnLoaded shows
        // the fallback, and the next GetOrCreateEnvironment call retries.
        return await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, folder, null);
    }
    
    /// <summary>
    /// Drops the shared runtime data: clears the open window's browsing data, closes it,
    /// then deletes the runtime data folders. Errors are ignored.
    /// </summary>
    public static void ResetInterfaceData(ScannerWindow open)
    {
        // Clearing the cached environment first makes the next GetOrCreateEnvironment build a new
        // one, and that new one waits on the task stored here.
        _envFlight = null;
        // Without a profile to clear, the window is closed before this call returns. Otherwise it
        // is closed after the browsing data clear finishes or 2 s pass.
        _resetTask = ResetRuntimeData(open);
    }

    /// <summary>
    /// First clears the window's browsing data, waiting at most 2 s. Then it closes the window so
    /// its browser lets go of the folder. Finally it deletes the folders on the thread pool. Every
    /// step ignores its errors, so the stored task always completes.
    /// </summary>
    private static async Task ResetRuntimeData(ScannerWindow open)
    {
        if (open != null)
        {
            try
            {
                // The profile of a window that is already closing is not touched.
                var profile = open._shuttingDown
                    ? null
                    : open._web.CoreWebView2?.Profile;
                if (profile != null)
                {
                    await Task.WhenAny(profile.ClearBrowsingDataAsync(), Task.Delay(TimeSpan.FromSeconds(2)));
                }
            }
            catch
            {
                // no profile
            }

            try
            {
                // Closing runs OnClosed, which disposes the control.
                open.Close();
            }
            catch
            {
                // closing
            }
        }

        try
        {
            // Runs on the thread pool because ClearRuntimeData blocks in Thread.Sleep between
            // retries.
            await Task.Run(ClearRuntimeData);
        }
        catch
        {
            // ignore
        }
    }

    private static void ClearRuntimeData()
    {
        // One 10 s budget is shared by every root, so a root that takes long leaves less time for
        // those after it.
        var budget = DateTime.UtcNow.AddSeconds(10);
        var roots = new System.Collections.Generic.List<string> { RuntimeDataFolder, RuntimeDataFolder + StringTable.TempFolderSuffix() };
        // The legacy folder next to the executable is removed as well, so it cannot seed the new
        // folder again.
        var legacy = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(legacy))
        {
            roots.Add(legacy + StringTable.LegacyFolderSuffix());
        }
        // Each root is retried every 250 ms while deletion fails. Access denied gives up at once
        // on every root except the first. Example: if the first root stays locked for 3 s, it
        // takes about 12 retries and the other roots share the remaining 7 s.
        foreach (var dir in roots)
        {
            for (;;)
            {
                try
                {
                    if (Directory.Exists(dir))
                    {
                        Directory.Delete(dir, true);
                    }

                    break;
                }
                catch (UnauthorizedAccessException) when (dir != roots[0])
                {
                    break;
                }
                catch
                {
                    // files still in use: retry until the budget runs out
                }
                if (DateTime.UtcNow > budget)
                {
                    break;
                }
                Thread.Sleep(250);
            }
        }
        try
        {
            // Because the folder is recreated, the next CreateEnvironment finds it and does not
            // seed it again from the legacy folder.
            Directory.CreateDirectory(RuntimeDataFolder);
        }
        catch
        {
            // recreated lazily
        }
    }
    
    /// <summary>
    /// Seeds a missing runtime data folder with the profiles of the legacy folder next to the executable.
    /// The copy runs under a time budget into a temporary folder that is moved into place only when complete.
    /// </summary>
    private static void SeedFromLegacyRuntimeData(string target)
    {
        // The copy is built in target plus the temp suffix. tempFolder stays non-null until the
        // move, so finally removes a partial or abandoned copy.
        string tempFolder = null;
        // Any exception leaves a fresh, empty profile, and finally removes the partial copy.
        try
        {
            string exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                return;
            }
            // The legacy profiles sit two levels below the folder next to the executable.
            var oldRoot = Path.Combine(exe + StringTable.LegacyFolderSuffix(), StringTable.LegacyPathPart1(), StringTable.LegacyPathPart2());
            if (!Directory.Exists(oldRoot))
            {
                return;
            }
            // A 4 s budget keeps the copy mostly inside the 5 s that CreateEnvironment waits for
            // it.
            var budget = DateTime.UtcNow.AddSeconds(4);
            tempFolder = target + StringTable.TempFolderSuffix();
            // A temporary folder left by an earlier run is removed, so this copy starts empty.
            if (Directory.Exists(tempFolder))
            {
                Directory.Delete(tempFolder, true);
            }

            var tempProfiles = Path.Combine(tempFolder, StringTable.LegacyPathPart1(), StringTable.LegacyPathPart2());
            var copied = false;
            // Two profile folders are copied, and missing ones are skipped. If the deadline hits
            // during either one, the whole seed is dropped.
            foreach (var profile in new[] { StringTable.ProfileFolder1(), StringTable.ProfileFolder2() })
            {
                var from = Path.Combine(oldRoot, profile);
                if (!Directory.Exists(from))
                {
                    continue;
                }
                if (!FileTreeSnapshot(from, Path.Combine(tempProfiles, profile), budget))
                {
                    return; // deadline: a fresh profile serves this run instead
                }
                copied = true;
            }
            // Nothing is moved if nothing was copied, or if the target appeared meanwhile, for
            // example after CreateEnvironment stopped waiting.
            if (!copied || Directory.Exists(target))
            {
                return;
            }
            // The temporary folder is a sibling of the target, so this is a rename in the same
            // parent. Clearing tempFolder afterwards keeps finally from deleting the result.
            Directory.Move(tempFolder, target);
            tempFolder = null;
        }
        catch
        {
            // fresh profile
        }
        finally
        {
            if (tempFolder != null)
            {
                try
                {
                    Directory.Delete(tempFolder, true);
                }
                catch
                {
                    // leftover partial copy
                }
            }
        }
    }
    
    /// <summary>
    /// File-by-file copy under a deadline. One excluded file name is skipped, locked files are skipped,
    /// and reparse points are not followed. Returns false when the deadline passed.
    /// </summary>
    private static bool FileTreeSnapshot(string from, string to, DateTime budget)
    {
        // The destination is created even for an empty source folder.
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
        {
            // The deadline is checked before each file and each subfolder. On expiry the partial
            // copy stays for the caller to delete.
            if (DateTime.UtcNow > budget)
            {
                return false;
            }
            var name = Path.GetFileName(file);
            if (string.Equals(name, StringTable.ExcludedFileName(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            try
            {
                // Overwrites existing files, and a failure skips only this file.
                File.Copy(file, Path.Combine(to, name), true);
            }
            catch
            {
                // locked file: skipped
            }
        }
        foreach (var directory in Directory.EnumerateDirectories(from))
        {
            if (DateTime.UtcNow > budget)
            {
                return false;
            }
            // Junctions and symbolic links are skipped, so the copy never leaves the source tree
            // or loops.
            if (new DirectoryInfo(directory).Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                continue;
            }
            // The recursion shares the same deadline, and a false result passes straight up.
            if (!FileTreeSnapshot(directory, Path.Combine(to, Path.GetFileName(directory)), budget))
            {
                return false;
            }
        }
        return true;
    }
    
    #endregion

    #region (ScannerWindow) Navigation filter
    
    /// <summary>
    /// Used for frames and download URIs. Empty means denied. URIs with the nested prefix lose
    /// their first five characters and the rest is checked by IsOctoOrigin. URIs with the exempt
    /// prefix pass without a check. All other URIs go to IsOctoOrigin.
    /// </summary>
    private bool IsConfinedToOrigin(string uri)
    {
        if (string.IsNullOrEmpty(uri))
        {
            return false;
        }
        if (uri.StartsWith(StringTable.NestedOriginPrefix(), StringComparison.OrdinalIgnoreCase))
        {
            return IsOctoOrigin(uri.Substring(5));
        }
        if (uri.StartsWith(StringTable.ExemptUriPrefix(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return IsOctoOrigin(uri);
    }

    /// <summary>
    /// A missing URI is replaced by a table string before the checks. Internal pages pass. Any
    /// other frame leaving the origin is cancelled without notice and is not sent to the default
    /// browser.
    /// </summary>
    private void OnFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        var uri = e.Uri ?? StringTable.LazyString14();
        if (uri.StartsWith(StringTable.InternalPagePrefix(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (!IsConfinedToOrigin(uri))
        {
            e.Cancel = true;
        }
    }
    
    /// <summary>
    /// Needs both the current page and the download URI to pass, so a same-origin page can't start
    /// a download from elsewhere.
    /// </summary>
    private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // Downloads are allowed only from pages of the allowed origin.
        if (!IsOctoOrigin(_web.CoreWebView2?.Source)
            || !IsConfinedToOrigin(e.DownloadOperation?.Uri))
        {
            e.Cancel = true;
        }
    }
    
    /// <summary>
    /// Handled on the dispatcher because the reload and the panel both touch UI. Render process
    /// exits and hangs get up to 3 reloads. A browser process exit, or a render failure with no
    /// reload left, shows the fallback. Other failure kinds are ignored.
    /// </summary>
    private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Dispatcher.BeginInvoke((Action)(() =>
        {
            if (_shuttingDown || _recoveryExhausted)
            {
                return;
            }
            var kind = e.ProcessFailedKind;
            // The count starts again after 10 quiet minutes since the last reload.
            if (DateTime.UtcNow - _recoveryWindowStart > TimeSpan.FromMinutes(10))
            {
                _recoveryCount = 0;
            }
            var renderHang = kind == CoreWebView2ProcessFailedKind.RenderProcessExited
                || kind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive;
            // A hang reported within 20 s of the last reload is ignored, which gives the reloaded
            // page time to respond.
            if (kind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                if (DateTime.UtcNow - _recoveryWindowStart < TimeSpan.FromSeconds(20))
                {
                    return;
                }
            }
            // Example: render exits at t=0, 1 and 2 minutes reload with counts 1, 2 and 3. A
            // fourth exit a minute later finds 3 and falls through to the fallback.
            if (renderHang && _recoveryCount < 3 && _web.CoreWebView2 != null)
            {
                _recoveryCount++;
                _recoveryWindowStart = DateTime.UtcNow;
                try
                {
                    _web.CoreWebView2.Reload();
                    return;
                }
                catch
                {
                    // falls through to the fallback below
                }
            }
            // Marks recovery as exhausted before showing the panel, so further failures are
            // ignored.
            if (kind == CoreWebView2ProcessFailedKind.BrowserProcessExited || renderHang)
            {
                _recoveryExhausted = true;
                FallbackToBrowser(new InvalidOperationException(StringTable.LoadString2239() + kind + StringTable.ProcessFailedSuffix()));
            }
        }));
    }
    
    /// <summary>
    /// runtimeMissing comes from the exception type; missingRuntime comes from an
    /// InvalidOperationException whose message starts with a table prefix. Together with
    /// _openInBrowser they pick the heading, body text, links and panel name. The panel replaces
    /// the browser as window content, and _web is still disposed in OnClosed.
    /// </summary>
    private void FallbackToBrowser(Exception ex)
    {
        var runtimeMissing = ex is WebView2RuntimeNotFoundException;
        var missingRuntime = ex is InvalidOperationException
                         && ex.Message.StartsWith(StringTable.RuntimeMissingMessagePrefix(), StringComparison.Ordinal);
        var panel = new StackPanel
                    {
                        MaxWidth = 520, 
                        Margin = new Thickness(40), 
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center, 
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
        panel.Children.Add(
            MainWindow.CreateThemedMenuTextBlock(
                StringTable.FallbackBadgeText(), 
                Theme.WarningBackground()));
        panel.Children.Add(
            new System.Windows.Controls.TextBlock
            {
                Text = missingRuntime ? StringTable.RuntimeMissingHeading() : StringTable.FallbackHeading(),
                FontSize = Theme.ScaleValue(22),
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontFamily = Theme.PrimaryFont,
                Foreground = Theme.GetBrush(Theme.TextPrimary()),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            });
        // Checked in this order: runtime not found; missing-runtime message, with or without the
        // browser action; any other failure, with or without the browser action.
        panel.Children.Add(
            new System.Windows.Controls.TextBlock
            {
                Text = runtimeMissing
                ? StringTable.RuntimeNotFoundText()
                : missingRuntime
                ? _openInBrowser != null
                ? StringTable.RuntimeMissingBrowserText()
                : StringTable.RuntimeMissingText()
                : _openInBrowser != null
                ? StringTable.FailureBrowserText()
                : StringTable.FailureText(),
                FontSize = Theme.ScaleValue(13),
                FontFamily = Theme.SecondaryFont,
                Foreground = Theme.GetBrush(Theme.DisabledText()),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 24)
            });
        var helpLink = new System.Windows.Controls.TextBlock
                       {
                           FontSize = Theme.ScaleValue(13), 
                           FontFamily = Theme.SecondaryFont, 
                           HorizontalAlignment = System.Windows.HorizontalAlignment.Center, 
                           Margin = new Thickness(0, 0, 0, 12)
                       };
        var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(StringTable.HelpLinkText()))
                   {
                       NavigateUri = new Uri(StringTable.HelpLinkUrl())
                   };
        link.Foreground = Theme.GetBrush(Theme.IsHighContrast()
            ? System.Windows.SystemColors.HotTrackColor
            : Theme.AccentForeground());
        link.RequestNavigate += (_, ev) =>
        {
            // Through the launch rate limit like every external link.
            ScannerWindow.OpenSafe(ev.Uri.AbsoluteUri);
            // The help link goes through OpenSafe, so it follows the scheme filter and rate limit.
            // When no slot is free, the click does nothing.
            ev.Handled = true;
        };
        helpLink.Inlines.Add(link);
        // The help link is shown only when the runtime was not found.
        if (runtimeMissing)
        {
            panel.Children.Add(helpLink);
        }

        if (_openInBrowser != null)
        {
            var browserLink = new System.Windows.Controls.TextBlock
                              {
                                  FontSize = Theme.ScaleValue(13), 
                                  FontFamily = Theme.SecondaryFont, 
                                  HorizontalAlignment = System.Windows.HorizontalAlignment.Center, 
                                  Margin = new Thickness(0, 0, 0, 12)
                              };
            var openLink = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(StringTable.OpenInBrowserText()));
            openLink.Foreground = Theme.GetBrush(Theme.IsHighContrast()
                ? System.Windows.SystemColors.HotTrackColor
                : Theme.AccentForeground());
            // The window closes even if the action throws.
            openLink.Click += (_, _) =>
            {
                try
                {
                    _openInBrowser();
                }
                catch
                {
                    // best effort: external dispatch failed
                }
                Close();
            };
            browserLink.Inlines.Add(openLink);
            panel.Children.Add(browserLink);
        }
        // The exception message is shown as small detail text under the main text.
        panel.Children.Add(
            new System.Windows.Controls.TextBlock
            {
                Text = StringTable.ErrorDetailsPrefix() + ex.Message,
                FontSize = Theme.ScaleValue(11),
                FontFamily = Theme.SecondaryFont,
                Foreground = Theme.GetBrush(Theme.DisabledText()),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Center,
                MaxWidth = 420,
                Margin = new Thickness(0, 12, 0, 0)
            });
        var grid = MainWindow.CreateDesignThemedThreeLineBackdropRoot(false);
        grid.Children.Add(panel);
        Content = grid;
        AutomationProperties.SetName(panel,
            runtimeMissing
            ? StringTable.RuntimeNotFoundPanelName()
            : missingRuntime
            ? StringTable.RuntimeMissingPanelName()
            : StringTable.FailurePanelName());
        // Made focusable so it can take focus when nothing inside it can.
        panel.Focusable = true;
        panel.FocusVisualStyle = null;
        // Posted at Input priority so it runs after the new content is in the tree. Focus goes to
        // the first focusable element, or else to the panel.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
            (Action)(() =>
            {
                if (!grid.MoveFocus(
                    new System.Windows.Input.TraversalRequest(
                        System.Windows.Input.FocusNavigationDirection.First)))
                {
                    panel.Focus();
                }

                try
                {
                    var peer = UIElementAutomationPeer.FromElement(panel)
                               ?? UIElementAutomationPeer.CreatePeerForElement(panel);
                    // Asks assistive technology to announce the panel's name.
                    peer?.RaiseNotificationEvent(
                        AutomationNotificationKind.Other,
                        AutomationNotificationProcessing.ImportantMostRecent,
                        AutomationProperties.GetName(panel),
                        StringTable.LoadString2240());
                }
                catch
                {
                    // best effort: the automation peer may not be available yet
                }
            }));
    }
    
    #endregion

    #region (ScannerWindow) Portal windows
    
    private bool IsOctoOrigin(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return false;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
        {
            return false;
        }
        return string.Equals(uri.Scheme, _allowedOrigin.Scheme, StringComparison.OrdinalIgnoreCase)
               && string.Equals(uri.Host, _allowedOrigin.Host, StringComparison.OrdinalIgnoreCase)
               && uri.Port == _allowedOrigin.Port;
    }
    
    /// <summary>
    /// Changes only mailto URLs from OpenSafe, and only while ForceUpdate.IsActive. A URL already
    /// carrying the marker comes back unchanged. Otherwise the marker is inserted after the anchor,
    /// or appended with a separator chosen by whether a '?' is present. The parameter then goes
    /// before the next '&amp;' after the parameter anchor, or at the end. Any exception returns the
    /// input unchanged.
    /// </summary>
    private static string AddForceUpdateMarker(string url)
    {
        if (!ForceUpdate.IsActive)
        {
            return url;
        }
        var parameter = StringTable.ForceUpdateParameter();
        try
        {
            if (url.Contains(StringTable.ForceUpdateMarker(), StringComparison.Ordinal))
            {
                return url;
            }
            var anchorIndex = url.IndexOf(StringTable.MarkerAnchor(), StringComparison.OrdinalIgnoreCase);
            var result = anchorIndex >= 0
                ? url.Insert(anchorIndex + StringTable.MarkerAnchor().Length, StringTable.ForceUpdateMarker())
                : url + (url.Contains('?') ? StringTable.QuerySeparator() : StringTable.LazyString260())
                  + StringTable.AppendedMarker();
            var parameterIndex = result.IndexOf(StringTable.ParameterAnchor(), StringComparison.OrdinalIgnoreCase);
            if (parameterIndex < 0) return result + StringTable.AnchorSeparator() + parameter;
            var end = result.IndexOf('&', parameterIndex);
            return end < 0
                       ? result + parameter
                       : result.Insert(end, parameter);
        }
        catch
        {
            return url;
        }
    }

    /// <summary>
    /// Opens an http(s) or mailto URL with the system's default handler, subject to the global launch rate limit.
    /// </summary>
    private static void OpenSafe(string url)
    {
        // The checks run in this order: empty input, launch slot, absolute parse, scheme. A slot
        // is used up even when the URL is then rejected.
        if (string.IsNullOrEmpty(url))
        {
            return;
        }
        if (!TryTakeLaunchSlot()) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return;

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto)
        {
            return;
        }
        // http and https URLs launch in their normalised absolute form; mailto keeps the original
        // string plus the marker.
        var launchUrl = uri.Scheme == Uri.UriSchemeMailto ? AddForceUpdateMarker(url) : uri.AbsoluteUri;
        try
        {
            // Shell execution hands the URL to the default handler for its scheme. The returned
            // process, if any, is only disposed.
            var psi = new ProcessStartInfo(launchUrl)
                      {
                          UseShellExecute = true
                      };
            // Can return null when no new process is started, hence the null-conditional.
            Process.Start(psi)
                ?.Dispose();
        }
        catch
        {
            // no default browser / launch failed: best effort
        }
    }

    /// <summary>
    /// Launch times of the last 10 seconds; at most three external launches or popups per window of time.
    /// </summary>
    private static readonly System.Collections.Generic.Queue<System.DateTime> _extOpenTimes
        = new();
    
    /// <summary>
    /// A sliding 10 s window shared by every window. Example: launches at 0, 2 and 4 s mean a
    /// request at 5 s is refused. At 10.5 s the first entry is older than 10 s and is dropped, so
    /// the request is allowed.
    /// </summary>
    private static bool TryTakeLaunchSlot()
    {
        var now = DateTime.UtcNow;
        // Locked because the queue is static and shared.
        lock (_extOpenTimes)
        {
            while (_extOpenTimes.Count > 0 && (now - _extOpenTimes.Peek()).TotalSeconds > 10)
            {
                _extOpenTimes.Dequeue();
            }
            if (_extOpenTimes.Count >= 3)
            {
                return false;
            }
            _extOpenTimes.Enqueue(now);
            return true;
        }
    }
    
    // Same-origin popups open in a secondary window; other targets go to the default browser.
    private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the request handled stops WebView2 from opening its own window, whatever happens
        // next.
        e.Handled = true;
        if (!IsOctoOrigin(e.Uri))
        {
            OpenSafe(e.Uri);
            return;
        }
        // Same-origin popups need both a free place below the cap of 8 and a launch slot.
        // Otherwise the request is dropped.
        if (_secondaryWindows.Count >= 8 || !TryTakeLaunchSlot())
        {
            return;
        }

        try
        {
            // The popup is placed on this window's monitor and gets no browser action, so its
            // fallback shows no open-in-browser link.
            var popup = new ScannerWindow(e.Uri, Icon as BitmapImage, isSecondary: true, openInBrowser: null,
                placeNear: this);
            // The removal is hooked up before Show, so the list stays accurate even if the popup
            // closes at once.
            popup.Closed += (_, _) => _secondaryWindows.Remove(popup);
            _secondaryWindows.Add(popup);
            popup.Show();
            popup.Activate();
        }
        catch
        {
            // If the popup can't be built, the URL goes to the default browser. That takes a
            // second launch slot.
            OpenSafe(e.Uri);
        }
    }
    
    private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // A top-level navigation off the origin is cancelled and handed to the default browser,
        // subject to the same rate limit.
        if (!IsOctoOrigin(e.Uri))
        {
            e.Cancel = true;
            OpenSafe(e.Uri);
        }
    }
    
    #endregion

    #region (ScannerWindow) Dialogs
    
    private void OnServerCertificateError(object sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        // Every certificate error cancels the request, so the page is not shown.
        e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
    }
    
    /// <summary>
    /// Hooked up only for popups. A blank title keeps the previous one.
    /// </summary>
    private void OnDocumentTitleChanged(object sender, object _)
    {
        var title = _web.CoreWebView2?.DocumentTitle;
        if (!string.IsNullOrWhiteSpace(title))
        {
            Title = title;
            AutomationProperties.SetName(this, title);
        }
    }
    
    private void OnScriptDialogOpening(object sender, CoreWebView2ScriptDialogOpeningEventArgs e)
    {
        // The deferral holds the page's dialog call until the posted work completes it. Finally
        // completes it on every path, including shutdown and exceptions.
        var deferral = e.GetDeferral();
        Dispatcher.BeginInvoke((Action)(() =>
        {
            try
            {
                if (_shuttingDown)
                {
                    return;
                }
                switch (e.Kind)
                {
                    // An alert is accepted after the user dismisses it.
                    case CoreWebView2ScriptDialogKind.Alert:
                        ShowThemedDialog(e.Message, hasCancel: false);
                        e.Accept();
                        break;
                    case CoreWebView2ScriptDialogKind.Confirm:
                        // A confirm is accepted only on OK. Leaving it unaccepted makes the page's
                        // confirm return false.
                        if (ShowThemedDialog(e.Message, hasCancel: true))
                        {
                            e.Accept();
                        }
                        break;
                    case CoreWebView2ScriptDialogKind.Beforeunload:
                        // Leaving the page is accepted without asking the user.
                        e.Accept();
                        break;
                }
            }
            catch
            {
                // the page or window may already be gone
            }
            finally
            {
                try
                {
                    deferral.Complete();
                }
                catch
                {
                    // window destroyed mid-dialog
                }
            }
        }));
    }
    
    /// <summary>
    /// ShowDialog blocks in a nested message loop until the window closes. result is false unless
    /// the OK button set it, so Escape, Cancel or any other close returns false.
    /// </summary>
    private bool ShowThemedDialog(string text, bool hasCancel)
    {
        var result = false;
        var borderColor = Theme.DisabledOverlay();
        var window = new Window
        {
            Owner = this,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            FontFamily = Theme.PrimaryFont,
            Title = StringTable.LazyString228()
        };
        AutomationProperties.SetName(window, StringTable.LazyString228());
        AutomationProperties.SetHelpText(window, text);
        // Tab moves in a cycle inside the dialog and never leaves it.
        KeyboardNavigation.SetTabNavigation(
            window, System.Windows.Input.KeyboardNavigationMode.Cycle);
        var dialog = new System.Windows.Controls.Border
                     {
                         Width = 360, 
                         Background = Theme.GetBrush(Theme.ContentBackground()), 
                         BorderBrush = Theme.GetBrush(Theme.ScrimOverlay()), 
                         BorderThickness = new Thickness(1), 
                         CornerRadius = new CornerRadius(8), 
                         Effect = new System.Windows.Media.Effects.DropShadowEffect
                                  {
                                      Color = System.Windows.Media.Colors.Black, 
                                      BlurRadius = 32, 
                                      ShadowDepth = 0, 
                                      Opacity = Theme.IsDarkMode() ? 0.5 : 0.22
                                  }
                     };
        var panel = new System.Windows.Controls.StackPanel
                    {
                        Margin = new Thickness(28, 24, 28, 22)
                    };
        panel.Children.Add(
            new System.Windows.Controls.TextBlock
            {
                Text = StringTable.LazyString228(), 
                FontSize = Theme.ScaleValue(15), 
                FontWeight = FontWeights.SemiBold, 
                FontFamily = Theme.PrimaryFont, 
                Foreground = Theme.GetBrush(Theme.TextPrimary()), 
                Margin = new Thickness(0, 0, 0, 10)
            });
        // Long messages scroll. The height limit is the work area minus 260, but never less than
        // 120.
        var messageScroll = new System.Windows.Controls.ScrollViewer
                    {
                        VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                        MaxHeight = System.Math.Max(120, SystemParameters.WorkArea.Height - 260),
                        Margin = new Thickness(0, 0, 0, 24),
                        Focusable = false,
                        Content = new System.Windows.Controls.TextBlock
                        {
                            Text = text,
                            FontSize = Theme.ScaleValue(13),
                            FontFamily = Theme.SecondaryFont,
                            Foreground = Theme.GetBrush(Theme.DisabledText()),
                            TextWrapping = System.Windows.TextWrapping.Wrap
                        }
                    };
        panel.Children.Add(messageScroll);
        var buttons = new System.Windows.Controls.StackPanel
                      {
                          Orientation = System.Windows.Controls.Orientation.Horizontal, 
                          HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                      };
        // Cancel is added first, so OK sits at the right end. OK also takes keyboard focus when
        // the window loads.
        System.Windows.Controls.Border okButton = null;
        if (hasCancel)
        {
            buttons.Children.Add(
                MakeButton(StringTable.CancelText(),
                    Theme.PressedOverlay(),
                    Theme.FocusOverlay(), Theme.TextPrimary(),
                    borderColor,
                    () => CloseWith(false)));
        }
        okButton = MakeButton(StringTable.OkText(),
            Theme.ResolvedAccent(),
            Theme.AccentHover(),
            Theme.ContrastingText(),
            borderColor,
            () => CloseWith(true));
        buttons.Children.Add(okButton);
        panel.Children.Add(buttons);
        dialog.Child = panel;
        window.Content = dialog;
        // PreviewKeyDown catches Escape before the focused button sees it.
        window.PreviewKeyDown += OnDialogKeyDown;
        window.Loaded += (_, _) =>
        {
            if (okButton != null)
            {
                AutomationProperties.SetHelpText(okButton, text);
            }

            Keyboard.Focus(okButton);

            try
            {
                var peer = UIElementAutomationPeer.FromElement(window)
                           ?? UIElementAutomationPeer.CreatePeerForElement(window);
                peer?.RaiseNotificationEvent(
                    AutomationNotificationKind.Other,
                    AutomationNotificationProcessing.ImportantMostRecent,
                    text,
                    StringTable.LoadString2241());
            }
            catch
            {
                // assistive technology may be absent
            }
        };
        window.ShowDialog();
        return result;

        // This local function sets the captured result before closing, and ShowThemedDialog
        // returns that value once ShowDialog ends.
        void CloseWith(bool r)
        {
            result = r;
            window.Close();
        }

        void OnDialogKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseWith(false);
                e.Handled = true;
            }
        }
    }
    
    /// <summary>
    /// Builds a Border that behaves as a button: a focus border, a hover background, click on mouse
    /// release, and Enter or Space. InvokeAction holds the same action for ActionButton.
    /// </summary>
    private static System.Windows.Controls.Border MakeButton(
        string text, System.Windows.Media.Color bg, System.Windows.Media.Color hover,
        System.Windows.Media.Color fg, System.Windows.Media.Color borderColor, Action onClick)
    {
        var label = new System.Windows.Controls.TextBlock
                    {
                        Text = text,
                        FontSize = Theme.ScaleValue(13),
                        FontFamily = Theme.SecondaryFont,
                        Foreground = Theme.GetBrush(fg),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
        var border = new ActionButton
                     {
                         CornerRadius = new CornerRadius(4),
                         Background = Theme.GetBrush(bg),
                         BorderBrush = Theme.GetBrush(borderColor),
                         BorderThickness = new Thickness(1),
                         Padding = new Thickness(18, 8, 18, 9),
                         Margin = new Thickness(8, 0, 0, 0),
                         Cursor = System.Windows.Input.Cursors.Hand,
                         Focusable = true,
                         Child = label
                     };
        border.InvokeAction = onClick;
        border.FocusVisualStyle = null;
        // Saved so focus changes can restore the original padding.
        var idlePadding = border.Padding;
        border.GotKeyboardFocus += (_, _) =>
        {
            border.BorderBrush = Theme.GetBrush(Theme.ResolveSelectionText(bg));
            // In high contrast the border grows to 2 and each padding side shrinks by 1, so the
            // button keeps its size. Example: padding 18,8,18,9 becomes 17,7,17,8.
            if (Theme.IsHighContrast())
            {
                border.BorderThickness = new Thickness(2);
                border.Padding = new Thickness(idlePadding.Left - 1, idlePadding.Top - 1,
                    idlePadding.Right - 1, idlePadding.Bottom - 1);
            }
        };
        border.LostKeyboardFocus += (_, _) =>
        {
            border.BorderBrush = Theme.GetBrush(borderColor);
            border.BorderThickness = new Thickness(1);
            border.Padding = idlePadding;
        };
        border.MouseEnter += (_, _) =>
            border.Background = Theme.GetBrush(hover);
        border.MouseLeave += (_, _) =>
            border.Background = Theme.GetBrush(bg);
        AutomationProperties.SetName(border, text);
        // A click fires only on release over the button after a press that started on it.
        var armed = false;
        // Mouse capture makes sure the release arrives even outside the button. A lost capture
        // disarms it, so no click follows.
        border.MouseLeftButtonDown += (_, ev) =>
        {
            armed = true;
            border.CaptureMouse();
            ev.Handled = true;
        };
        border.LostMouseCapture += (_, _) => armed = false;
        border.MouseLeftButtonUp += (_, ev) =>
        {
            if (!armed)
            {
                return;
            }

            armed = false;
            border.ReleaseMouseCapture();
            if (border.IsMouseOver)
            {
                onClick();
            }
        };
        // Enter and Space activate the focused button.
        border.KeyDown += (_, ev) =>
        {
            // Marking the key handled keeps Enter or Space from reaching the dialog as well.
            var key = ev.Key;
            if (key == System.Windows.Input.Key.Enter || key == System.Windows.Input.Key.Space)
            {
                onClick();
                ev.Handled = true;
            }
        };
        return border;
    }
    #endregion

    #region (ScannerWindow) Utilities
    
    /// <summary>
    /// Sets the shutdown flag first so pending callbacks stop. Then it closes popups over a copy of
    /// the list, because each popup removes itself from the list as it closes. Next it removes the
    /// static preference handler, which would otherwise keep this window reachable. Last, it
    /// detaches page handlers and disposes the control.
    /// </summary>
    private void OnClosed(object sender, EventArgs e)
    {
        _shuttingDown = true;
        foreach (ScannerWindow s in _secondaryWindows.ToArray())
        {
            try
            {
                s.Close();
            }
            catch
            {
                // closing
            }
        }
        // Clears any entries still left after the popup closes above.
        _secondaryWindows.Clear();
        if (_userPreferenceChangedHandler != null)
        {
            try
            {
                SystemEvents.UserPreferenceChanged -= _userPreferenceChangedHandler;
            }
            catch
            {
                // SystemEvents thread gone: nothing to unsubscribe
            }

            _userPreferenceChangedHandler = null;
        }
        // Detach the page handlers before the control is disposed.
        if (_web.CoreWebView2 != null)
        {
            try
            {
                _web.CoreWebView2.ScriptDialogOpening -= OnScriptDialogOpening;
            }
            catch
            {
                // controller gone
            }

            try
            {
                _web.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
            }
            catch
            {
                // controller gone
            }

            try
            {
                _web.CoreWebView2.NavigationStarting -= OnNavigationStarting;
            }
            catch
            {
                // controller gone
            }

            try
            {
                _web.CoreWebView2.ServerCertificateErrorDetected -= OnServerCertificateError;
            }
            catch
            {
                // controller gone
            }

            try
            {
                _web.CoreWebView2.DocumentTitleChanged -= OnDocumentTitleChanged;
            }
            catch
            {
                // controller gone
            }
        }
        try
        {
            // Runs after the handlers are detached. A control that is already torn down makes this
            // throw, and that is ignored.
            _web.Dispose();
        }
        catch
        {
            // WebView2 already torn down elsewhere
        }
    }
    
    #endregion
}
