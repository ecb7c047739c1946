using BlazorServer;
using Frontend.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Tests.Shell;

/// <summary>The program as its start joins it, on a free port, in a folder of its own.</summary>
[Collection("Static")]
public sealed class ShellTests : IAsyncLifetime
{
    private readonly string folder = Directory.CreateTempSubdirectory("tilt-shell-").FullName;
    private readonly string cwd = Environment.CurrentDirectory;
    private readonly string prefs = UiPrefs.FilePath;
    private WebApplication app = default!;
    private HttpClient http = default!;

    public async Task InitializeAsync()
    {
        // Config files are written into this folder and the menu reacts to them, so the program
        // resolves them from the current directory.
        Environment.CurrentDirectory = folder;
        UiPrefs.FilePath = Path.Combine(folder, UiPrefs.FILE_NAME);
        // Port 0 lets the system pick a free port, and the bound address is read back once the
        // server has started.
        app = Program.Build(["--urls", "http://127.0.0.1:0"], desktop: false);
        await app.StartAsync();
        string address = app.Services.GetRequiredService<IServer>().Features.GetRequiredFeature<IServerAddressesFeature>().Addresses.First();
        http = new HttpClient { BaseAddress = new Uri(address) };
    }

    public async Task DisposeAsync()
    {
        http.Dispose();
        await app.StopAsync();
        await app.DisposeAsync();
        Environment.CurrentDirectory = cwd;
        UiPrefs.FilePath = prefs;
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>The prerendered page, with the renderer's character references decoded.</summary>
    private async Task<string> Page(string path) => System.Net.WebUtility.HtmlDecode(await http.GetStringAsync(path));

    [Fact]
    public async Task FirstStartAsksForTheLanguage()
    {
        // The prefs file is fresh and no language is chosen, so the language prompt replaces the
        // menu.
        string html = await Page("/Settings");
        Assert.Contains("<title>TILT</title>", html);
        Assert.Contains("Выберите язык", html);
        Assert.DoesNotContain("Язык бота: меню", html);
    }

    [Fact]
    public async Task MenuShowsSetupStepsUntilBothConfigsExist()
    {
        Loc.Set("ru");
        string html = await Page("/Settings");
        Assert.Contains("Процесс не запущен", html);
        // Gather stays hidden until both config files exist.
        Assert.DoesNotContain("href=\"/Gather\"", html);

        File.WriteAllText(Path.Combine(folder, Core.AddonConfig.FILENAME), "{\"Title\":\"DataToColor\"}");
        File.WriteAllText(Path.Combine(folder, Core.FrameConfig.FILENAME), "{}");
        html = await Page("/Settings");
        Assert.DoesNotContain("Процесс не запущен", html);
        Assert.Contains("href=\"/Gather\"", html);
        Assert.Contains("href=\"/License\"", html);
        // Developer items stay hidden until the developer menu is switched on.
        Assert.DoesNotContain("href=\"/RestartServer\"", html);
        UiPrefs.SetDevMode(true);
        // The developer setting takes effect on the next request, without a restart.
        Assert.Contains("href=\"/RestartServer\"", await Page("/Settings"));
    }

    [Fact]
    public async Task EveryPageButLicenseShowsTheLicencePanel()
    {
        // English is chosen so that the missing English settings label shows the page body was
        // replaced.
        Loc.Set("en");
        string html = await Page("/Settings");
        // The panel replaces the page body while no licence is valid.
        Assert.DoesNotContain("Interface language", html);
        Assert.Contains("TILT license", html);
    }
}
