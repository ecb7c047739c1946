using System.ComponentModel;
using SixLabors.ImageSharp;
using WinAPI;

namespace GameOverlay;

/// <summary>The windows lying over the game window (above it in z-order, visible, overlapping it).</summary>
public static class OverlayWindows
{
    /// <summary>
    /// Their parts over the game window, in desktop coordinates, topmost last. Off Windows there are
    /// no windows over the game. A game window that cannot be read throws <see cref="Win32Exception"/>.
    /// </summary>
    public static List<Rectangle> Above(nint hwnd)
    {
        List<Rectangle> found = [];
        if (!OperatingSystem.IsWindows())
            return found;

        Rectangle game = default;
        if (!NativeMethods.GetWindowRect(hwnd, ref game))
            throw new Win32Exception();

        for (nint w = NativeMethods.GetWindow(hwnd, NativeMethods.GW_HWNDPREV); w != 0; w = NativeMethods.GetWindow(w, NativeMethods.GW_HWNDPREV))
        {
            Rectangle r = default;
            if (!NativeMethods.IsWindowVisible(w) || NativeMethods.IsIconic(w) || !NativeMethods.GetWindowRect(w, ref r))
                continue;
            r.Intersect(game);
            if (r.Width > 0 && r.Height > 0)
                found.Add(r);
        }
        return found;
    }
}
