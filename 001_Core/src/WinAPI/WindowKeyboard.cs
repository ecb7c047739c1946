using Game;
using SharedLib;

namespace WinAPI;

/// <summary>
/// Keys and text posted to the game window's message queue (WM_KEYDOWN/WM_KEYUP, WM_SYSKEY* for Alt,
/// WM_CHAR per character), so the game needs no focus. ConsoleKey values are Windows virtual-key codes.
/// </summary>
public sealed class WindowKeyboard(WowProcess process) : IKeyboardInput
{
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;

    public void KeyDown(ConsoleKey key) => Post(NativeMethods.WM_KEYDOWN, (int)key, false);

    public void KeyUp(ConsoleKey key) => Post(NativeMethods.WM_KEYUP, (int)key, true);

    public void ModifierDown(ModifierKey modifier)
    {
        if (modifier.HasFlag(ModifierKey.Shift)) Post(NativeMethods.WM_KEYDOWN, VK_SHIFT, false);
        if (modifier.HasFlag(ModifierKey.Ctrl)) Post(NativeMethods.WM_KEYDOWN, VK_CONTROL, false);
        if (modifier.HasFlag(ModifierKey.Alt)) Post(NativeMethods.WM_SYSKEYDOWN, VK_MENU, false);
    }

    public void ModifierUp(ModifierKey modifier)
    {
        if (modifier.HasFlag(ModifierKey.Alt)) Post(NativeMethods.WM_SYSKEYUP, VK_MENU, true);
        if (modifier.HasFlag(ModifierKey.Ctrl)) Post(NativeMethods.WM_KEYUP, VK_CONTROL, true);
        if (modifier.HasFlag(ModifierKey.Shift)) Post(NativeMethods.WM_KEYUP, VK_SHIFT, true);
    }

    public void SendText(string text)
    {
        nint hWnd = process.MainWindowHandle;
        foreach (char c in text)
            NativeMethods.PostMessage(hWnd, NativeMethods.WM_CHAR, c, 1);
    }

    // lParam: repeat count 1, the scan code at bits 16-23; a key going up also sets the
    // previous-state and transition bits (30, 31).
    private void Post(uint msg, int vk, bool up)
    {
        nint lParam = 1 | (nint)(NativeMethods.MapVirtualKey((uint)vk, NativeMethods.MAPVK_VK_TO_VSC) << 16);
        if (up)
            lParam |= unchecked((nint)0xC0000000);
        NativeMethods.PostMessage(process.MainWindowHandle, msg, vk, lParam);
    }
}
