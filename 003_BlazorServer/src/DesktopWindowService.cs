using System.Diagnostics;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BlazorServer;

// Opens the app as its own window and closes the bot when that window goes away.
// The window is real app mode: its own taskbar entry, no address bar, no browser UI.
// It is a WebView2 window when the runtime is available; otherwise it falls back to
// Edge/Chrome app mode. Declining the desktop window runs the bot headless and shutdown
// follows the browser tab instead.
public sealed partial class DesktopWindowService(
    ILogger<DesktopWindowService> logger,
    IHostApplicationLifetime lifetime,
    UiConnectionTracker ui) : BackgroundService
{
    public const string NO_WINDOW_ARG = "--no-window";
    public const string URL = "http://localhost:5000";
    public const string PROFILE_DIR = "ui-window";
    public const int WIDTH = 1500;
    public const int HEIGHT = 950;

    private static Process? window;

    // Shut down if no browser tab has been connected for this long.
    public const int UI_GONE_MS = 15000;
    public const int POLL_MS = 1000;

    // Shut down once the app window has been gone this long; this rides out a
    // navigation that briefly retitles the window.
    public const int WINDOW_GONE_MS = 5000;
    public const string WINDOW_TITLE = "TILT";
    public const string OLD_WINDOW_TITLE = "Puppet";

    private const uint WM_CLOSE = 0x0010;
    private const uint WM_SETICON = 0x0080;
    private const int SM_CXSCREEN = 0, SM_CYSCREEN = 1;
    private const int SM_XVIRTUALSCREEN = 76, SM_CXVIRTUALSCREEN = 78;

    // Size of the window placed at the bottom right of a single monitor.
    public const int SMALL_WIDTH = 1100, SMALL_HEIGHT = 760;
    // Keeps the startup window clear of the screen edges and the taskbar.
    public const int TASKBAR_MARGIN = 60;
    public const int HANDOFF_SECONDS = 5;

    // Icons taken from the app's own executable, read once and then stamped onto the
    // browser app window.
    private static readonly nint ICON_SMALL = new(0);
    private static readonly nint ICON_BIG = new(1);
    private static nint iconBig, iconSmall;
    private static bool iconLoaded;

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hWnd, StringBuilder text, int maxCount);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconExW(string file, int index,
        out nint large, out nint small, uint count);
    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    // Opens the window early, before the server is up. Skips when it is already open,
    // so this service's own open is then a no-op.
    public static void OpenEarly()
    {
        if (AppWindow.IsOpen) return;
        CloseStaleWindows();
        var (x, y, w, h) = PickBounds();
        AppWindow.Start(URL, x, y, w, h);
    }

    /// <summary>
    /// The flag match ignores case, and every non-Windows system counts as disabled.
    /// </summary>
    public static bool Enabled(string[] args)
        => OperatingSystem.IsWindows() && !args.Any(a => a.Equals(NO_WINDOW_ARG, StringComparison.OrdinalIgnoreCase));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait until the host has started before opening the window.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The registration is disposed once the wait ends. If the app stops first, the infinite
        // delay completes canceled, which WhenAny does not rethrow.
        using (lifetime.ApplicationStarted.Register(() => started.TrySetResult()))
            await Task.WhenAny(started.Task, Task.Delay(Timeout.Infinite, stoppingToken));
        if (stoppingToken.IsCancellationRequested) return;

        // A window may already be open; only watch it then.
        if (window is { HasExited: false })
        {
            await WaitAndShutdown(stoppingToken); return;
        }

        if (AppWindow.IsOpen || AppWindow.RuntimeAvailable())
        {
            AppWindow.Closed = () =>
            {
                LogClosed(logger);
                // The flag is set before StopApplication, so it is already in place when shutdown
                // begins.
                Program.ExitRequested = true;
                lifetime.StopApplication();
            };
            // When OpenEarly already opened the window, only the Closed handler is attached here.
            if (!AppWindow.IsOpen)
            {
                var stale = CloseStaleWindows();
                if (stale > 0) LogStaleClosed(logger, stale);
                var (wx, wy, ww, wh) = PickBounds();
                AppWindow.Start(URL, wx, wy, ww, wh);
                LogOpened(logger, "WebView2");
            }
            // Hold until the app shuts down.
            try { await Task.Delay(Timeout.Infinite, stoppingToken); } catch (OperationCanceledException) { }
            return;
        }

        var exe = FindBrowser();
        if (exe is null)
        {
            LogNoBrowser(logger, URL);
            // UseShellExecute is needed to hand a URL to the default browser. On failure nothing
            // is watched and the bot keeps running.
            try { Process.Start(new ProcessStartInfo(URL) { UseShellExecute = true }); }
            catch (Exception e) { logger.LogWarning(e, "Could not open the default browser"); return; }
            await WaitAndShutdown(stoppingToken);
            return;
        }

        // A separate user-data-dir keeps this window apart from the user's normal browser profile.
        var profile = Path.Join(AppContext.BaseDirectory, PROFILE_DIR);
        Directory.CreateDirectory(profile);

        var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
        ForgetSavedPlacement(profile);
        var (x, y, w, h) = PickBounds();
        psi.ArgumentList.Add("--app=" + URL);
        psi.ArgumentList.Add($"--window-size={w},{h}");
        psi.ArgumentList.Add($"--window-position={x},{y}");
        psi.ArgumentList.Add("--user-data-dir=" + profile);
        psi.ArgumentList.Add("--no-first-run");
        psi.ArgumentList.Add("--no-default-browser-check");
        // Keeps the browser from staying alive in the background after its window closes.
        psi.ArgumentList.Add("--disable-background-mode");

        // Stale windows are closed before the launch, so the new window cannot match the title
        // search and be closed too.
        var staleBrowsers = CloseStaleWindows();
        if (staleBrowsers > 0) LogStaleClosed(logger, staleBrowsers);
        try { window = Process.Start(psi); }
        catch (Exception e)
        {
            logger.LogWarning(e, "Could not open the app window - open {Url} manually", URL);
            return;
        }
        // Process.Start can return null, and then nothing is watched.
        if (window is null) return;
        LogOpened(logger, Path.GetFileName(exe));
        await WaitAndShutdown(stoppingToken);
    }

    // In app mode the launching process usually hands the window off to an
    // already-running browser process and exits immediately (launcher handoff).
    // Either way, what matters is the UI; if the process survives, watch its exit too.
    private async Task WaitAndShutdown(CancellationToken stoppingToken)
    {
        // False on the default-browser path, where only the window title and UI connection are
        // watched.
        var watchProcess = window is not null;
        // The window itself counts as a UI too: closing it is the direct "I'm done".
        var windowSeen = false;
        long windowLastSeen = Stopwatch.GetTimestamp();
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await Task.Delay(POLL_MS, stoppingToken); }
            catch (OperationCanceledException) { break; }

            if (watchProcess && window!.HasExited)
            {
                watchProcess = false;
                // A process that dies right after launch handed the window off to a
                // running browser process - the UI must still be watched.
                if (DateTime.Now - window.StartTime < TimeSpan.FromSeconds(HANDOFF_SECONDS))
                    LogHandoff(logger);
                else { LogClosed(logger); Program.ExitRequested = true; lifetime.StopApplication(); return; }
            }

            // Absence only counts after the window has been seen once, so a window that never
            // matches never triggers this shutdown. Because checks run every POLL_MS, the shutdown
            // lands between 5 and 6 s after the window disappears.
            if (AppWindowVisible()) { windowSeen = true; windowLastSeen = Stopwatch.GetTimestamp(); }
            else if (windowSeen && Stopwatch.GetElapsedTime(windowLastSeen).TotalMilliseconds
                                 > WINDOW_GONE_MS)
            { LogWindowGone(logger); Program.ExitRequested = true; lifetime.StopApplication(); return; }

            // Nothing happens before the first UI connection, so a slow first page load cannot
            // trigger this. The log reports 15000 / 1000 = 15 seconds.
            if (ui.EverConnected && ui.DisconnectedMs > UI_GONE_MS)
            { LogUiGone(logger, UI_GONE_MS / 1000); Program.ExitRequested = true; lifetime.StopApplication(); return; }
        }
    }

    [LoggerMessage(EventId = 904, Level = LogLevel.Information,
        Message = "Closed {Count} UI window(s) left over from a previous run")]
    private static partial void LogStaleClosed(ILogger logger, int count);

    // Closes Edge/Chrome windows with the app's title left over from an earlier run.
    private static int CloseStaleWindows()
    {
        var count = 0;
        // Titles are read up to 255 characters plus the terminator.
        var sb = new StringBuilder(256);
        try
        {
            EnumWindows((hWnd, _) =>
            {
                if (!IsWindowVisible(hWnd)) return true;
                sb.Clear();
                GetWindowTextW(hWnd, sb, sb.Capacity);
                // Only exact matches of the current or old title are closed, and only when they
                // belong to Edge or Chrome. The count is of WM_CLOSE messages posted; nothing
                // waits for the windows to actually close.
                if (!sb.ToString().Equals(WINDOW_TITLE, StringComparison.Ordinal)
                    && !sb.ToString().Equals(OLD_WINDOW_TITLE, StringComparison.Ordinal)) return true;
                GetWindowThreadProcessId(hWnd, out var pid);
                try
                {
                    var name = Process.GetProcessById((int)pid).ProcessName;
                    if (name.Equals("msedge", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("chrome", StringComparison.OrdinalIgnoreCase))
                    { PostMessageW(hWnd, WM_CLOSE, nint.Zero, nint.Zero); count++; }
                }
                catch { }
                return true;
            }, nint.Zero);
        }
        catch { }
        return count;
    }

    // Whether a browser window showing the app is visible. A title match alone could be
    // a regular tab, so the owning process must also be Edge or Chrome.
    private static bool AppWindowVisible()
    {
        bool found = false;
        var sb = new StringBuilder(256);
        try
        {
            EnumWindows((hWnd, _) =>
            {
                if (!IsWindowVisible(hWnd)) return true;
                sb.Clear();
                GetWindowTextW(hWnd, sb, sb.Capacity);
                var title = sb.ToString();
                // Besides the exact app title, any title starting with "localhost" also counts as
                // the app window.
                if (!title.Equals(WINDOW_TITLE, StringComparison.Ordinal)
                    && !title.StartsWith("localhost", StringComparison.OrdinalIgnoreCase)) return true;
                GetWindowThreadProcessId(hWnd, out var pid);
                try
                {
                    var name = Process.GetProcessById((int)pid).ProcessName;
                    if (name.Equals("msedge", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("chrome", StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        // This runs on every poll that finds the window, so the icon is posted
                        // again about once a second.
                        SetAppIcon(hWnd);
                        return false; // Stop the enum once we have a positive match.
                    }
                }
                catch { }
                return true;
            }, nint.Zero);
        }
        catch { }
        return found;
    }

    [LoggerMessage(EventId = 905, Level = LogLevel.Information,
        Message = "App window is gone - shutting the bot down")]
    private static partial void LogWindowGone(ILogger logger);

    [LoggerMessage(EventId = 906, Level = LogLevel.Information,
        Message = "No app window connected for {Seconds}s - shutting the bot down")]
    private static partial void LogUiGone(ILogger logger, int seconds);

    // Gives the browser app window the icons of the app's own executable.
    private static void SetAppIcon(nint hWnd)
    {
        if (!iconLoaded)
        {
            // The flag is set before extracting, so a failed extraction is not retried and the
            // zero handles just skip both posts below.
            iconLoaded = true;
            var path = Environment.ProcessPath;
            if (path is not null) ExtractIconExW(path, 0, out iconBig, out iconSmall, 1);
        }
        // WM_SETICON takes 1 for the big icon and 0 for the small one in wParam.
        if (iconBig != nint.Zero) PostMessageW(hWnd, WM_SETICON, ICON_BIG, iconBig);
        if (iconSmall != nint.Zero) PostMessageW(hWnd, WM_SETICON, ICON_SMALL, iconSmall);
    }

    // Where the window opens: on a desktop spanning several monitors at full size next to
    // the primary monitor, otherwise small at the bottom right of the primary monitor.
    private static (int X, int Y, int W, int H) PickBounds()
    {
        try
        {
            var primaryW = GetSystemMetrics(SM_CXSCREEN);
            var primaryH = GetSystemMetrics(SM_CYSCREEN);
            var virtualX = GetSystemMetrics(SM_XVIRTUALSCREEN);
            var virtualW = GetSystemMetrics(SM_CXVIRTUALSCREEN);

            // Two 1920-wide monitors with one left of the primary give virtualX -1920 and x =
            // -1860. With one to the right, virtualX is 0 and x = 1980. Either way y is 60.
            if (virtualW > primaryW)
            {
                // The desktop spans monitors: open on the monitor left of the primary
                // one when there is one, otherwise on the one to its right.
                var x = virtualX < 0
                    ? virtualX + TASKBAR_MARGIN
                    : primaryW + TASKBAR_MARGIN;
                return (x, TASKBAR_MARGIN, WIDTH, HEIGHT);
            }
            // Zero or negative metrics skip to the fixed fallback bounds.
            if (primaryW > 0 && primaryH > 0)
            {
                // On a single 1920x1080 monitor: w = min(1100, 960) = 960, h = min(760, 640) =
                // 640, x = 1920 - 960 - 10 = 950, y = 1080 - 640 - 60 = 380.
                var w = Math.Min(SMALL_WIDTH, primaryW / 2);
                var h = Math.Min(SMALL_HEIGHT, primaryH / 2 + 100);
                return (primaryW - w - 10, primaryH - h - TASKBAR_MARGIN, w, h);
            }
        }
        catch { }
        return (600, 400, SMALL_WIDTH, SMALL_HEIGHT);
    }

    // The browser restores whatever size and position the window last had. Deleting the
    // saved placement before every launch makes it open at the picked bounds.
    private void ForgetSavedPlacement(string profile)
    {
        var prefs = Path.Join(profile, "Default", "Preferences");
        if (!File.Exists(prefs)) return;
        try
        {
            // The file is rewritten only when a "browser" object exists, and it is saved
            // compactly.
            var json = JObject.Parse(File.ReadAllText(prefs));
            if (json["browser"] is JObject browser)
            {
                browser.Remove("app_window_placement");
                browser.Remove("window_placement"); // the legacy key, if a profile predates it
                File.WriteAllText(prefs, json.ToString(Formatting.None));
            }
        }
        catch (Exception e) { logger.LogDebug(e, "Could not reset saved window placement"); }
    }

    // Looks for Edge, then Chrome, in their usual install folders.
    private static string? FindBrowser()
    {
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] candidates =
        [
            Path.Join(pfx86, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Join(pf, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Join(pf, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Join(pfx86, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Join(local, "Google", "Chrome", "Application", "chrome.exe"),
        ];
        // The first existing path wins, so Edge beats Chrome and the listed folder order decides
        // between installs.
        return candidates.FirstOrDefault(File.Exists);
    }

    [LoggerMessage(EventId = 900, Level = LogLevel.Information, Message = "App window opened ({Browser})")]
    private static partial void LogOpened(ILogger logger, string browser);

    [LoggerMessage(EventId = 901, Level = LogLevel.Information, Message = "App window closed - shutting the bot down")]
    private static partial void LogClosed(ILogger logger);

    [LoggerMessage(EventId = 903, Level = LogLevel.Information, Message = "App window handed off to a running browser process - watching the UI connection instead")]
    private static partial void LogHandoff(ILogger logger);

    [LoggerMessage(EventId = 902, Level = LogLevel.Warning, Message = "Edge/Chrome not found - open {Url} in any browser")]
    private static partial void LogNoBrowser(ILogger logger, string url);
}
