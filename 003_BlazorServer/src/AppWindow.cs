#if WINDOWS
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
#endif

namespace BlazorServer;

/// <summary>
/// The desktop window: a WebView2 view of the UI titled TILT, on its own STA thread with its own
/// message loop. Only the Windows build has it; elsewhere the runtime is never available.
/// </summary>
public static class AppWindow
{
    /// <summary>Invoked on the window's thread when the user closes it.</summary>
    public static Action? Closed { get; set; }

#if WINDOWS
    private static Form? form;

    public static bool IsOpen => form is { IsDisposed: false };

    public static bool RuntimeAvailable()
    {
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (WebView2RuntimeNotFoundException) { return false; }
    }

    public static void Start(string url, int x, int y, int width, int height)
    {
        using var shown = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            var window = new Form
            {
                Text = DesktopWindowService.WINDOW_TITLE,
                StartPosition = FormStartPosition.Manual,
                Bounds = new System.Drawing.Rectangle(x, y, width, height),
            };
            if (Environment.ProcessPath is { } exe)
                window.Icon = System.Drawing.Icon.ExtractAssociatedIcon(exe);
            var view = new WebView2 { Dock = DockStyle.Fill, Source = new Uri(url) };
            view.CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(AppContext.BaseDirectory, DesktopWindowService.PROFILE_DIR),
            };
            window.Controls.Add(view);
            window.FormClosed += (_, _) => { form = null; Closed?.Invoke(); };
            window.Shown += (_, _) => shown.Set();
            form = window;
            Application.Run(window);
        })
        { IsBackground = true, Name = "AppWindow" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        shown.Wait(TimeSpan.FromSeconds(10));
    }

    /// <summary>Restores and activates the window; safe from any thread.</summary>
    public static void BringToFront()
    {
        var window = form;
        if (window is not { IsDisposed: false, IsHandleCreated: true }) return;
        window.BeginInvoke(() =>
        {
            if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
            window.TopMost = true;
            window.Activate();
            window.TopMost = false;
        });
    }
#else
    public static bool IsOpen => false;

    public static bool RuntimeAvailable() => false;

    public static void Start(string url, int x, int y, int width, int height)
        => throw new PlatformNotSupportedException("The desktop window needs Windows and WebView2.");
#endif
}
