using Xunit;
using System.IO.Compression;
using Core;
using Game;
using Microsoft.Extensions.Logging.Abstractions;

namespace Tests.Licence;

/// <summary>
/// The "Static" collection keeps these tests from running in parallel with each other, because they
/// change process-wide state such as environment variables, the current directory and static
/// properties.
/// </summary>
[Collection("Static")]
public sealed class CollectLogsTests
{
    [Fact]
    public void Collect_ZipsNewestLogs_Settings_AutoRoutes()
    {
        var dir = Directory.CreateTempSubdirectory("tilt-collect-").FullName;
        // The old value is kept so it can be restored afterwards, since every other test in the
        // process reads the same variable.
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);    // TiltLogFiles.LogsDirectory() under it
        var settings = Path.Combine(AppContext.BaseDirectory, "obstacles.txt");
        // obstacles.txt sits beside the test binaries and may already exist, so only a file this
        // test created is deleted afterwards.
        var hadSettings = File.Exists(settings);
        string? zip = null;
        try
        {
            var logs = Directory.CreateDirectory(TiltLogFiles.LogsDirectory()).FullName;
            Assert.StartsWith(dir, logs);
            for (var day = 11; day <= 13; day++)
            {
                var log = Path.Combine(logs, $"out202612{day}.log");
                File.WriteAllText(log, "day " + day);
                // The write times make the three logs consecutive days, and only the two newest
                // are expected in the archive.
                File.SetLastWriteTimeUtc(log, new DateTime(2026, 12, day, 0, 0, 0, DateTimeKind.Utc));
            }
            if (!hadSettings) File.WriteAllText(settings, "1,2,3");
            var data = new DataConfig(Path.Combine(dir, "data"));
            Directory.CreateDirectory(Path.Combine(data.Class, "_auto"));
            File.WriteAllText(Path.Combine(data.Class, "_auto", "route1.json"), "[]");
            // Hunter.json is outside _auto, so it must not appear under profiles/.
            File.WriteAllText(Path.Combine(data.Class, "Hunter.json"), "{}");

            zip = new LogCollector(NullLogger<LogCollector>.Instance, new WowProcess(), data).Collect();

            Assert.StartsWith(Path.Combine(AppContext.BaseDirectory, LogCollector.ARCHIVE_PREFIX), zip);
            using var archive = ZipFile.OpenRead(zip);
            var names = archive.Entries.Select(e => e.FullName).ToHashSet();
            // A HashSet has no defined order, so the names are sorted before comparing.
            Assert.Equal(["logs/out20261212.log", "logs/out20261213.log"], names.Where(n => n.StartsWith("logs/")).Order());
            Assert.Equal(["profiles/route1.json"], names.Where(n => n.StartsWith("profiles/")));
            Assert.Contains("settings/obstacles.txt", names);
            Assert.DoesNotContain(names, n => n.StartsWith("addon_errors/"));   // no game running
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
            if (!hadSettings) File.Delete(settings);
            if (zip != null) File.Delete(zip);
            Directory.Delete(dir, true);
        }
    }
}
