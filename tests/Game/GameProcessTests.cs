using BlazorServer;
using Core;
using Game;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Tests.Game;

[Collection("Static")]
public sealed class GameProcessTests
{
    /// <summary>Job 1: the start finds the stand-in game and puts the bundled GatherMate into its AddOns; once the game ends it is no longer found.</summary>
    [Fact]
    public async Task Start_FindsGame_PlacesBundledAddons()
    {
        using var game = new StandInGame();
        await using var sp = StandInGame.Services();
        var process = sp.GetRequiredService<WowProcess>();
        Assert.True(process.IsRunning);
        Assert.Equal(game.Dir, process.Path);

        foreach (var hosted in sp.GetServices<IHostedService>().OfType<BundledAddons>())
            await hosted.StartAsync(default);

        var installer = sp.GetRequiredService<AddonInstaller>();
        Assert.True(installer.IsInstalled(AddonInstaller.GatherMate));
        Assert.True(File.Exists(Path.Join(game.Dir, "Interface", "AddOns", "GatherMate2_Data", "Classic", "MiningData.lua")));

        game.Stop();
        Assert.False(process.IsRunning);
        Assert.Null(installer.AddOnsDir);
    }

    /// <summary>A bundled addon installed from an older release is brought up to date; one from this release is left alone.</summary>
    [Fact]
    public async Task Start_UpdatesChangedInstalledAddon_Only()
    {
        using var game = new StandInGame();
        await using var sp = StandInGame.Services();
        var installer = sp.GetRequiredService<AddonInstaller>();
        Assert.Equal([AddonInstaller.GatherMate.Title], installer.InstallMissingBundled());
        Assert.Empty(installer.UpdateBundled());

        string dir = Path.Join(installer.AddOnsDir, "GatherMate2");
        File.WriteAllText(Path.Join(dir, "GatherMate2.lua"), "-- older release");
        File.WriteAllText(Path.Join(dir, FolderHash.MARKER), "older release");
        Assert.Equal([AddonInstaller.GatherMate.Title], installer.UpdateBundled());
        Assert.NotEqual("-- older release", File.ReadAllText(Path.Join(dir, "GatherMate2.lua")));
    }
}
