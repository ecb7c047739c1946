using Core;
using Core.Database;
using Microsoft.Extensions.Configuration;

namespace Tests.Data;

/// <summary>The data folder the build copies beside the tests, and scratch folders removed at exit.</summary>
internal static class TestData
{
    public static DataConfig Shipped => new(Path.Join(AppContext.BaseDirectory, DataConfig.DEFAULT_FOLDER));

    public static IConfiguration Settings(string? iconHost = null) => new ConfigurationBuilder()
        .AddInMemoryCollection(iconHost is null ? [] : new Dictionary<string, string?> { [IconDB.HOST_SETTING] = iconHost })
        .Build();

    /// <summary>A copy of the shipped data folder under <paramref name="dir"/>, so what a start writes goes there.</summary>
    public static string ShippedCopy(string dir)
    {
        string data = Path.Join(dir, "data");
        foreach (string file in Directory.EnumerateFiles(Shipped.Root, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Join(data, Path.GetRelativePath(Shipped.Root, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        return data;
    }

    public static string Scratch()
    {
        var dir = Path.Join(Path.GetTempPath(), "tilt-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(dir, true);
        return dir;
    }
}
