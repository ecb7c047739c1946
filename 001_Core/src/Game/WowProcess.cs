using System.Diagnostics;
using System.IO;

namespace Game;

/// <summary>
/// The game's process: found by its executable name, re-checked on each read so a restarted
/// client is picked up. <see cref="Path"/> is the folder that holds the executable (the install
/// folder with Interface/AddOns and WTF).
/// </summary>
public sealed class WowProcess
{
    public static readonly string[] PROCESS_NAMES = ["WowClassic", "WowClassicT", "WowClassicB", "Wow", "WowT", "WowB"];

    private readonly Lock sync = new();
    private Process? process;

    public bool IsRunning => Current() != null;

    public int Id => Current()?.Id ?? 0;

    public nint MainWindowHandle => Current()?.MainWindowHandle ?? nint.Zero;

    public string ProcessName => Current()?.ProcessName ?? string.Empty;

    public string Path
    {
        get
        {
            try
            {
                string? file = Current()?.MainModule?.FileName;
                return string.IsNullOrEmpty(file) ? string.Empty : System.IO.Path.GetDirectoryName(file) ?? string.Empty;
            }
            catch (Exception) // access denied or the process just ended
            {
                return string.Empty;
            }
        }
    }

    private Process? Current()
    {
        lock (sync)
        {
            if (process != null)
            {
                process.Refresh();
                if (!process.HasExited)
                    return process;
                process.Dispose();
                process = null;
            }
            process = Find();
            return process;
        }
    }

    private static Process? Find()
    {
        foreach (string name in PROCESS_NAMES)
        {
            Process[] found = Process.GetProcessesByName(name);
            if (found.Length > 0)
            {
                for (int i = 1; i < found.Length; i++)
                    found[i].Dispose();
                return found[0];
            }
        }
        return null;
    }
}
