using System.IO.Compression;
using Game;
using Microsoft.Extensions.Logging;

namespace Core;

/// <summary>
/// Упаковывает журнал Core в один архив рядом с exe: свежие out-логи, файлы настроек,
/// маршруты и ошибки аддонов.
/// </summary>
public sealed partial class LogCollector(ILogger<LogCollector> logger, WowProcess process, DataConfig dataConfig)
{
    public const string ARCHIVE_PREFIX = "bot_logs_";
    private const string BUG_GRABBER_FILE  = "!BugGrabber.lua";

    public const int LOG_FILES = 2;

    private static readonly string[] SettingsFiles =
    [
        "appsettings.json", AutomationSettings.FILE_NAME, "frame_config.json",
        "map_bounds.json", "obstacles.txt", "doors.txt", "data_config.json",
    ];

    private readonly ILogger<LogCollector> logger = logger;
    private readonly WowProcess process = process;
    private readonly DataConfig dataConfig = dataConfig;

    public string Collect()
    {
        var dir = AppContext.BaseDirectory;
        // The name has one-second resolution; a second call within the same second targets an
        // existing file, and Create mode then throws.
        var path = Path.Join(dir, $"{ARCHIVE_PREFIX}{DateTime.Now:yyyyMMdd_HHmmss}.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // Журнал сессий пишется в TiltLogFiles.LogsDirectory() (оттуда же его берёт отправка), а не рядом с exe.
            foreach (var file in Directory.CreateDirectory(TiltLogFiles.LogsDirectory()).GetFiles("out*.log")
                                                       .OrderByDescending(f => f.LastWriteTimeUtc)
                                                       .Take(LOG_FILES)
                                                       .Select(f => f.FullName))
                Add(zip, file, Path.Join("logs", Path.GetFileName(file)));

            foreach (var name in SettingsFiles)
                Add(zip, Path.Join(dir, name), Path.Join("settings", name));

            // Маршруты автоприложения: без них разбор держится на догадках о карте.
            var autoPath = Path.Join(dataConfig.Class, "_auto");
            if (Directory.Exists(autoPath))
                foreach (var file in Directory.GetFiles(autoPath, "*.json"))
                    Add(zip, file, Path.Join("profiles", Path.GetFileName(file)));

            foreach (var (file, entry) in BugGrabberFiles())
                Add(zip, file, entry);
        }

        LogCollected(logger, path);
        return path;
    }

    private IEnumerable<(string path, string entry)> BugGrabberFiles()
    {
        // With no game root found, no addon errors are collected.
        string? game = AddonInstaller.GameRoot(process);
        var accountDir = game == null ? string.Empty : Path.Join(game, "WTF", "Account");
        if (game == null || !Directory.Exists(accountDir)) yield break;
        // Accounts are numbered instead of named, so entries from several account folders never
        // collide and folder names stay out of the archive.
        var n = 0;
        foreach (var dir in Directory.GetDirectories(accountDir))
        {
            var file = Path.Join(dir, "SavedVariables", BUG_GRABBER_FILE);
            if (File.Exists(file))
                yield return (file, Path.Join("addon_errors", $"account{++n}_{BUG_GRABBER_FILE}"));
        }
    }

    // Логи могут быть открыты на запись самой программой: FileShare.ReadWrite.
    private void Add(ZipArchive zip, string file, string entry)
    {
        // Absent files are skipped silently, since every settings file is optional.
        if (!File.Exists(file)) return;
        // A failure on one file is logged and skipped, and the archive continues with the rest.
        try
        {
            // Delete sharing also lets a log be rotated or removed while it is being copied.
            using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Path.Join gives backslashes on Windows, and zip entry names need forward slashes.
            using var dst = zip.CreateEntry(entry.Replace('\\', '/'), CompressionLevel.Optimal).Open();
            src.CopyTo(dst);
        }
        catch (Exception ex) { LogSkipped(logger, file, ex.Message); }
    }

    [LoggerMessage(EventId = 395, Level = LogLevel.Information, Message = "Журнал собран: {path}")]
    private static partial void LogCollected(ILogger logger, string path);

    [LoggerMessage(EventId = 396, Level = LogLevel.Warning, Message = "Сбор журнала: пропущен {file} ({reason})")]
    private static partial void LogSkipped(ILogger logger, string file, string reason);
}
