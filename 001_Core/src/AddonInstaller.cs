/*
 * Installs game addons into the game's Interface\AddOns folder. It either copies folders shipped
 * in the program's Addons directory or downloads the latest release zip of each GitHub repo that a
 * package lists. The target folder is worked out again on every access from the game process path,
 * through GameRoot and AddOnsDir. InstallAsync chooses between the network route (InstallRepo,
 * then Extract) and InstallBundled, and the startup routines UpdateBundled and
 * InstallMissingBundled reuse InstallBundled for the AutoUpdated and FirstRun lists. Version
 * checks read the "## Version:" line of .toc files, and the FolderHash markers written after each
 * bundled copy let later runs spot changed content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Game;

namespace Core;

/// <summary>Ставит поддерживаемые аддоны из их GitHub-репозиториев (последний релиз,
/// zip-архив развёрнут в папку аддонов игры) или из папки Addons программы.</summary>
public sealed partial class AddonInstaller
{
    public const string GITHUB_API = "https://api.github.com/repos/";
    public const string USER_AGENT = "WowClassicGrindBot-AddonInstaller";
    public const string GATHERMATE_FOLDER = "GatherMate2";
    public const string GATHERMATE_DATA_FOLDER = "GatherMate2_Data";
    public const string RESTEDXP_FOLDER = "RXPGuides";
    public const string MASTERCRAFT_FOLDER = "Mastercraft";
    public const string MASTERCRAFT_URL = "https://getmastercraft.com";
    /// <summary>
    /// Each package holds a title, a list of repos and the folders that must all exist for it to
    /// count as installed. All three packages here have an empty repo list, so InstallAsync copies
    /// them from the program folder.
    /// </summary>
    public static readonly AddonPackage GatherMate = new("База точек сбора", [],
        [GATHERMATE_FOLDER, GATHERMATE_DATA_FOLDER]);
    public static readonly AddonPackage Mastercraft = new("Mastercraft", [], [MASTERCRAFT_FOLDER]);
    public static readonly AddonPackage RestedXP = new("RestedXP Guides", [], [RESTEDXP_FOLDER]);
    // Аддоны, которые обновляются из папки программы при запуске.
    public static readonly AddonPackage[] AutoUpdated = [GatherMate];

    // Аддоны, которые ставятся из папки программы при запуске, если их нет.
    public static readonly AddonPackage[] FirstRun = [GatherMate];

    private readonly ILogger<AddonInstaller> logger;
    private readonly WowProcess process;

    public AddonInstaller(ILogger<AddonInstaller> logger, WowProcess process)
    {
        this.logger = logger;
        this.process = process;
    }

    /// <summary>Папка, от которой отсчитывается <c>Interface\AddOns</c>: из полного пути
    /// к Wow.exe (<c>C:\Games\_retail_\Wow.exe</c> -> <c>C:\Games\_retail_</c>). Если
    /// такого файла нет, путь возвращается как есть.</summary>
    public static string? GameRoot(WowProcess process)
    {
        var path = process.Path;
        // A null or empty process path means the game location is unknown, and every caller then
        // reports a failure or skips its work.
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        if (!File.Exists(path))
        {
            return path;
        }

        return Path.GetDirectoryName(path);
    }

    public string? AddOnsDir
    {
        get
        {
            var root = GameRoot(process);
            // For example, root C:\Games\_retail_ gives C:\Games\_retail_\Interface\AddOns;
            // nothing is cached, so a changed game path is picked up on the next read.
            return root == null ? null : Path.Join(root, "Interface", "AddOns");
        }
    }

    public bool IsInstalled(AddonPackage package)
    {
        var dir = AddOnsDir;
        // A package with any listed folder missing counts as not installed; a package with no
        // folders at all would count as installed, because All is true on an empty list.
        return dir != null && package.Folders.All(f => Directory.Exists(Path.Join(dir, f)));
    }

    public async Task<(bool Ok, string Message)> InstallAsync(AddonPackage package,
        CancellationToken token = default)
    {
        var addons = AddOnsDir;
        if (addons == null)
        {
            return (false, "Игра не найдена - запустите WoW, чтобы бот узнал папку аддонов.");
        }
        // Exceptions thrown inside InstallBundled are not caught here and reach the caller.
        if (package.Repos.Length == 0)
        {
            return InstallBundled(package, addons);
        }

        try
        {
            Directory.CreateDirectory(addons);
            // A new client is made for each call, and its 120-second timeout applies to each
            // request, including the zip download; GitHub's API rejects requests that have no
            // User-Agent.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(USER_AGENT);

            var versions = new string[package.Repos.Length];
            // Repos are installed one at a time, in order. If one fails, the remaining repos are
            // not tried, while folders already moved in from earlier repos stay in place.
            for (int i = 0; i < package.Repos.Length; i++)
            {
                versions[i] = await InstallRepo(http, package.Repos[i], addons, token);
            }

            var text = string.Join(", ", versions);
            LogInstalled(logger, package.Title, text, addons);
            return (true, $"Установлено: {package.Title} ({text}). Сделайте /reload в игре, " +
                          "чтобы аддон загрузился.");
        }
        catch (UnauthorizedAccessException)
        {
            // This catch is listed before the general one so that a write-permission failure gets
            // its own message.
            return (false, $"Нет прав на запись в {addons}. Запустите бота от имени " +
                           "администратора или поставьте аддон вручную.");
        }
        catch (Exception ex)
        {
            // HTTP errors, checksum or archive errors and cancellation through the token all end
            // up here as a failed result.
            logger.LogError(ex, "{Addon} install failed", package.Title);
            return (false, $"Не удалось установить: {ex.Message}");
        }
    }

    // Аддон, поставляемый вместе с программой в папке Addons.
    private (bool Ok, string Message) InstallBundled(AddonPackage package, string addons)
    {
        // If a source folder is missing, the method returns at once and leaves the folders it has
        // already copied in place.
        var from = Path.Join(AppContext.BaseDirectory, "Addons");
        var versions = new List<string>();
        foreach (var folder in package.Folders)
        {
            var source = Path.Join(from, folder);
            if (!Directory.Exists(source))
            {
                return (false, "В программе нет папки Addons\\" + folder +
                               " - выпуск неполный, обновите TILT.");
            }
            var dir = Path.Join(addons, folder);
            Directory.CreateDirectory(dir);
            // Files are overwritten but never deleted, so files in the installed folder that the
            // shipped copy lacks are kept.
            CopyDirectory(source, dir);
            // Метка для сравнения - по исходной папке.
            FolderHash.WriteMarker(dir, FolderHash.Source(source));
            versions.Add(TocVersion(Path.Join(dir, folder + ".toc")));
        }
        var text = string.Join(", ", versions);
        LogInstalled(logger, package.Title, text, addons);
        return (true, $"Установлено: {package.Title} ({text}). Сделайте /reload в игре, " +
                      "чтобы аддон загрузился.");
    }

    private static void CopyDirectory(string from, string to)
    {
        // Directories are created first, so each file's parent exists before the copy and empty
        // subfolders are reproduced too; for example, from\a\b.lua lands at to\a\b.lua.
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Join(to, Path.GetRelativePath(from, dir)));
        }
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Join(to, Path.GetRelativePath(from, file)), overwrite: true);
        }
    }

    /// <summary>Обновляет из папки программы уже установленные аддоны из списка
    /// <see cref="AutoUpdated"/>, если поставляемая версия новее или содержимое отличается.
    /// <para>Возвращает имена обновлённых.</para></summary>
    public List<string> UpdateBundled()
    {
        var done = new List<string>();
        var addons = AddOnsDir;
        if (addons == null) return done;

        var source = Path.Join(AppContext.BaseDirectory, "Addons");
        foreach (var package in AutoUpdated)
        {
            // Не установленные не трогаем.
            if (!IsInstalled(package))
            {
                continue;
            }

            // Сравнение - по версии и по контрольной сумме.
            var needs = package.Folders.Any(f =>
                Directory.Exists(Path.Join(source, f)) &&
                (IsNewer(FolderVersion(Path.Join(source, f)),
                    FolderVersion(Path.Join(addons, f))) ||
                 FolderHash.Differs(Path.Join(source, f), Path.Join(addons, f))));
            if (!needs)
            {
                continue;
            }
            // Only IO and access errors are caught. They are logged as warnings, so one failing
            // package does not stop the rest.
            try
            {
                if (InstallBundled(package, addons).Ok)
                {
                    done.Add(package.Title);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning("{Addon}: обновить не удалось - {Message}", package.Title, ex.Message);
            }
        }
        return done;
    }

    /// <summary>Ставит отсутствующие аддоны из списка <see cref="FirstRun"/>. Уже
    /// установленные не трогает - это задача <see cref="UpdateBundled"/>.
    /// <para>Возвращает имена поставленных.</para></summary>
    public List<string> InstallMissingBundled()
    {
        var done = new List<string>();
        var addons = AddOnsDir;
        if (addons == null) return done;

        var source = Path.Join(AppContext.BaseDirectory, "Addons");
        foreach (var package in FirstRun)
        {
            if (IsInstalled(package)) continue;
            // The package is installed only when every folder is shipped, so InstallBundled cannot
            // fail on a missing source folder here.
            if (!package.Folders.All(f => Directory.Exists(Path.Join(source, f)))) continue;

            try
            {
                // This creates AddOns itself when the game does not have that folder yet.
                Directory.CreateDirectory(addons);
                if (InstallBundled(package, addons).Ok) done.Add(package.Title);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning("{Addon}: установить не удалось - {Message}", package.Title, ex.Message);
            }
        }
        return done;
    }

    // Версия из собственного .toc папки, а если его нет - из первого по имени .toc в ней.
    internal static string FolderVersion(string dir)
    {
        // For example, dir Foo looks for Foo\Foo.toc first. Sorting ordinally makes the fallback
        // choice stable, and the result is "?" when the folder or any .toc is missing.
        var ownToc = Path.Join(dir, Path.GetFileName(dir) + ".toc");
        if (File.Exists(ownToc)) return TocVersion(ownToc);
        var anyToc = Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "*.toc").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault()
            : null;
        return anyToc != null ? TocVersion(anyToc) : "?";
    }

    // Поставляемая версия новее установленной. Неизвестная поставляемая - не новее,
    // неизвестная установленная - старее любой известной.
    internal static bool IsNewer(string bundled, string installed)
    {
        // Example: ("v1.10", "1.9") trims the v, both parse, and 1.10 > 1.9 gives true. With
        // ("1.10-beta", "1.9") the parse fails, and the ordinal compare hits '1' < '9', which
        // gives false.
        if (bundled == "?") return false;
        if (installed == "?") return true;
        var a = bundled.TrimStart('v', 'V');
        var b = installed.TrimStart('v', 'V');
        return Version.TryParse(a, out var va) && Version.TryParse(b, out var vb)
            ? va > vb
            : string.CompareOrdinal(a, b) > 0;
    }

    // Значение строки "## Version:" из .toc, или "?".
    internal static string TocVersion(string tocPath)
    {
        if (!File.Exists(tocPath))
        {
            return "?";
        }
        // The first matching line wins, the prefix is matched without regard to case, and the rest
        // is trimmed; "## Version: 1.4.2 " gives "1.4.2".
        foreach (var line in File.ReadLines(tocPath))
        {
            if (line.StartsWith("## Version:", StringComparison.OrdinalIgnoreCase))
            {
                return line["## Version:".Length..].Trim();
            }
        }
        return "?";
    }

    private static async Task<string> InstallRepo(HttpClient http, string repo, string addons,
        CancellationToken token)
    {
        // GetStringAsync throws on a non-success status, for example a repo with no releases; the
        // release's tag name becomes the reported version.
        var release = JObject.Parse(await http.GetStringAsync(
            GITHUB_API + repo + "/releases/latest", token));
        var version = release.Value<string>("tag_name") ?? "?";

        // The first asset whose name ends in .zip, in any case, is used. A release with no assets
        // or no zip throws, and InstallAsync reports that as a failure.
        var asset = release["assets"]?.OfType<JObject>()
            .FirstOrDefault(a => a.Value<string>("name")?.EndsWith(".zip",
                StringComparison.OrdinalIgnoreCase) ?? false);
        if (asset == null)
        {
            throw new InvalidOperationException($"в релизе {repo} {version} нет zip-архива");
        }
        var url = asset.Value<string>("browser_download_url")!;
        var zip = await http.GetByteArrayAsync(url, token);

        // GitHub отдаёт контрольную сумму ассета в поле digest. Ассет без digest
        // не проверяется.
        var digest = asset.Value<string>("digest");
        // The digest has the form "sha256:<hex>", and [7..] skips that seven-character prefix.
        // Digests naming another algorithm are also not checked.
        if (digest?.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) == true &&
            !Convert.ToHexStringLower(SHA256.HashData(zip))
                .Equals(digest[7..], StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"контрольная сумма {repo} не совпала");
        }

        Extract(zip, addons);
        return version;
    }

    private static void Extract(byte[] zip, string addons)
    {
        // Разворачиваем в отдельную папку и переносим папки аддонов целиком.
        var staging = Path.Join(addons, ".install_" + Guid.NewGuid().ToString("N"));
        // The trailing separator keeps the prefix check from accepting a sibling such as
        // ".install_abc2" for staging ".install_abc".
        var stagingPath = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        try
        {
            using (var stream = new MemoryStream(zip))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // Ни один элемент архива не должен лечь за пределы staging.
                foreach (var entry in archive.Entries)
                {
                    // GetFullPath resolves "..", so an entry like "../x" lands outside staging and
                    // aborts the whole extraction. The finally block then removes whatever was
                    // already written.
                    var target = Path.GetFullPath(Path.Join(staging, entry.FullName));
                    if (!target.StartsWith(stagingPath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            $"архив содержит недопустимый путь: {entry.FullName}");
                    }

                    // An entry with an empty Name is a directory entry, since its full name ends
                    // in a separator.
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                }
            }

            // Only top-level directories are moved, so loose files at the archive root are dropped
            // with staging. An existing folder of the same name is deleted entirely first, which
            // removes any extra files inside it.
            foreach (var dir in Directory.EnumerateDirectories(staging))
            {
                var dest = Path.Join(addons, Path.GetFileName(dir));
                if (Directory.Exists(dest))
                {
                    Directory.Delete(dest, recursive: true);
                }
                Directory.Move(dir, dest);
            }
        }
        finally
        {
            // Временная папка удаляется в любом случае.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }
    }

    /// <summary>
    /// The body of this partial method is generated from the attribute, which is why the class is
    /// declared partial.
    /// </summary>
    [LoggerMessage(EventId = 355, Level = LogLevel.Information,
        Message = "{Addon} ({Versions}) установлен в {Dir}")]
    private static partial void LogInstalled(ILogger logger, string addon, string versions, string dir);
}
