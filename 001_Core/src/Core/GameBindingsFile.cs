using System.IO;

namespace Core;

/// <summary>
/// The game's own bindings file (WTF/Account/&lt;account&gt;/bindings-cache.wtf, lines "bind ALT-HOME
/// INTERACTTARGET"), and the mark that the bot's game settings are applied (kept across runs, so
/// settings left over from a run that ended early are restored).
/// </summary>
public static class GameBindingsFile
{
    public const string FILE_NAME = "bindings-cache.wtf";
    public const string KEEP_FILE = "game_settings_applied";

    /// <summary>The game's install folder; the start points it at the running game's.</summary>
    public static Func<string> GameFolder { get; set; } = () => string.Empty;

    private static bool cleared;

    /// <summary>Settings applied and not restored: the mark is there, or the last Keep(false) found one, left by an earlier run.</summary>
    public static bool HasApplied => cleared || File.Exists(KEEP_FILE);

    public static void Keep(bool keep)
    {
        cleared = !keep && File.Exists(KEEP_FILE);
        if (keep) File.WriteAllText(KEEP_FILE, DateTime.UtcNow.ToString("O"));
        else File.Delete(KEEP_FILE);
    }

    /// <summary>Command to key ("INTERACTTARGET" to "ALT-HOME") from the newest account's bindings file; empty when there is none.</summary>
    public static IReadOnlyDictionary<string, string> BoundCommands()
    {
        Dictionary<string, string> commands = new(StringComparer.OrdinalIgnoreCase);
        string accounts = Path.Join(GameFolder(), "WTF", "Account");
        if (GameFolder().Length == 0 || !Directory.Exists(accounts)) return commands;

        string? file = Directory.EnumerateFiles(accounts, FILE_NAME, SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        if (file == null) return commands;

        foreach (string line in File.ReadLines(file))
        {
            string[] f = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 3 && f[0] == "bind")
                commands[f[2].Trim()] = f[1];
        }
        return commands;
    }
}
