using System.IO;
using System.Runtime.InteropServices;

namespace Game;

/// <summary>
/// Keys to the game window. On Windows each key goes to the window as a key message; elsewhere
/// (the input stand-in) each key is written, in order, as a line to the file that the setting
/// <c>TILT_INPUT_LOG</c> names ("input.log" beside the program by default).
/// </summary>
public sealed partial class WowProcessInput(WowProcess process)
{
    public const string ENV_LOG = "TILT_INPUT_LOG";

    private const uint WM_KEYDOWN = 0x0100;
    private const uint WM_KEYUP = 0x0101;

    private readonly Lock sync = new();

    public static string LogFile
    {
        get
        {
            string? env = Environment.GetEnvironmentVariable(ENV_LOG);
            return string.IsNullOrWhiteSpace(env) ? Path.Join(AppContext.BaseDirectory, "input.log") : env;
        }
    }

    public void KeyDown(ConsoleKey key) => Send(WM_KEYDOWN, key, "down");

    public void KeyUp(ConsoleKey key) => Send(WM_KEYUP, key, "up");

    /// <summary>Holds <paramref name="key"/> for <paramref name="milliseconds"/> and a random extra 0-20 ms.</summary>
    public void PressRandom(ConsoleKey key, int milliseconds, CancellationToken token)
    {
        KeyDown(key);
        token.WaitHandle.WaitOne(milliseconds + Random.Shared.Next(0, 20));
        KeyUp(key);
    }

    private void Send(uint message, ConsoleKey key, string text)
    {
        if (OperatingSystem.IsWindows())
        {
            PostMessageW(process.MainWindowHandle, message, (nint)key, 0);
            return;
        }
        lock (sync)
            File.AppendAllText(LogFile, $"{DateTime.UtcNow:HH:mm:ss.fff} {text} {key}{Environment.NewLine}");
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool PostMessageW(nint hWnd, uint msg, nint wParam, nint lParam);
}
