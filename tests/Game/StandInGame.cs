using System.Diagnostics;
using BlazorServer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Tests.Game;

/// <summary>The stand-in game (stubs/WowClassic/start.sh) in a fresh folder, run from the test's own working folder; stopped and removed at the end.</summary>
public sealed class StandInGame : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("tilt-game-").FullName;
    public string Work { get; } = Directory.CreateTempSubdirectory("tilt-work-").FullName;
    public string InputLog => Path.Join(Work, "input.log");
    private readonly string cwd = Environment.CurrentDirectory;
    private readonly int pid;

    public StandInGame(bool start = true)
    {
        Environment.CurrentDirectory = Work;
        Environment.SetEnvironmentVariable("TILT_INPUT_LOG", InputLog);
        if (!start) return;
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Join(root, "TILT.sln"))) root = Path.GetDirectoryName(root)!;
        using Process script = Process.Start(new ProcessStartInfo("bash", [Path.Join(root, "stubs", "WowClassic", "start.sh"), Dir]) { RedirectStandardOutput = true })!;
        pid = int.Parse(script.StandardOutput.ReadToEnd().Trim());
        script.WaitForExit();
    }

    /// <summary>The program's own services, as the start registers them.</summary>
    public static ServiceProvider Services()
    {
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        Program.AddServices(services);
        return services.BuildServiceProvider();
    }

    /// <summary>The input stand-in's lines without their times.</summary>
    public string[] Input() => File.Exists(InputLog) ? File.ReadAllLines(InputLog).Select(l => l[(l.IndexOf(' ') + 1)..]).ToArray() : [];

    public void Stop()
    {
        if (pid == 0) return;
        using Process p = Process.GetProcessById(pid);
        p.Kill();
        p.WaitForExit();
        // Until the system reaps it, the killed game is still listed by name and WowProcess would find it.
        for (int i = 0; i < 100 && Directory.Exists("/proc/" + pid); i++) Thread.Sleep(100);
    }

    public void Dispose()
    {
        try { Stop(); } catch (ArgumentException) { } // already gone
        Environment.CurrentDirectory = cwd;
        Environment.SetEnvironmentVariable("TILT_INPUT_LOG", null);
        Directory.Delete(Dir, true);
        Directory.Delete(Work, true);
    }
}
