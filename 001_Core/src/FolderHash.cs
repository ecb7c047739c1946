using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Core;

/// <summary>
/// Отпечаток распакованного комплекта аддонов/плагинов для детекции «в боте обновились
/// скрипты, а установленные устарели»: маркер с хешем лежит в установленной папке, хеш
/// берётся из источника.
/// </summary>
public static class FolderHash
{
    public const string MARKER = ".tilt-source";

    /// <summary>Хеш папки: файл маркера и CLAUDE.md исключены.</summary>
    public static string? Compute(string dir)
    {
        if (!Directory.Exists(dir))
            return null;
        using var all = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Sorting by ordinal '/'-normalised relative path makes the hash independent of OS and
        // enumeration order.
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                     .Where(f => !Path.GetFileName(f).Equals(MARKER, StringComparison.Ordinal)
                                 && !Path.GetFileName(f).Equals("CLAUDE.md", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(f => Path.GetRelativePath(dir, f).Replace('\\', '/'), StringComparer.Ordinal))
        {
            // The path goes in before the contents, so renaming or moving a file changes the hash.
            all.AppendData(Encoding.UTF8.GetBytes(Path.GetRelativePath(dir, f).Replace('\\', '/') + "\n"));
            all.AppendData(File.ReadAllBytes(f));
        }

        return Convert.ToHexString(all.GetHashAndReset());
    }

    public static string? ReadMarker(string installedDir)
    {
        var path = Path.Join(installedDir, MARKER);
        try
        {
            // Only IOException is caught. Null here makes Differs report a mismatch.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public static void WriteMarker(string installedDir, string? sourceHash)
    {
        // A null hash or a missing folder writes nothing.
        if (sourceHash == null || !Directory.Exists(installedDir))
            return;
        File.WriteAllText(Path.Join(installedDir, MARKER), sourceHash);
    }

    /// <summary>
    /// The key is the full path, case-insensitive. Null results are cached too, so a source missing
    /// at its first lookup stays null for the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string?> sources = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Хеш источника по полному пути с кешем на процесс.</summary>
    public static string? Source(string sourceDir) => sources.GetOrAdd(Path.GetFullPath(sourceDir), Compute);

    /// <summary>True — источник доступен, установленная папка есть, а её маркер не совпадает с хешем источника.</summary>
    public static bool Differs(string sourceDir, string installedDir)
    {
        var src = Source(sourceDir);
        // A missing marker counts as different once both folders exist.
        return src != null && Directory.Exists(installedDir) && ReadMarker(installedDir) != src;
    }
}
