using Core;
using Game;
using Microsoft.Extensions.DependencyInjection;
using SharedLib;
using Tests.Game;

namespace Tests.Leveling;

/// <summary>The leveling page's jobs below the page: the guide's blocks, the route selection, the sale rules.</summary>
[Collection("Static")]
public sealed class GuideTests
{
    /// <summary>
    /// This is the shipped data folder next to the test binaries.
    /// </summary>
    private static readonly WorldMapAreaDB Maps = new(new DataConfig(Path.Join(AppContext.BaseDirectory, DataConfig.DEFAULT_FOLDER)));

    /// <summary>
    /// Guide 102 is for the Horde, and 104 has no group. Only 101 and 103 are expected for a human
    /// warrior. 103 is listed under its subgroup and display name.
    /// </summary>
    private const string SAVED = """
        DataToColorDB = {
        ["guideMetaData"] = {
        [1] = {
        ["guideId"] = 101,
        ["name"] = "1-10 Elwynn Forest",
        ["group"] = "TILT Alliance",
        ["forever"] = true,
        ["enabledFor"] = "Alliance",
        ["steps"] = {
        ["x"] = 1,
        },
        },
        [2] = {
        ["guideId"] = 102,
        ["name"] = "1-10 Durotar",
        ["group"] = "TILT Horde",
        ["forever"] = true,
        ["enabledFor"] = "Horde",
        },
        [3] = {
        ["guideId"] = 103,
        ["name"] = "10-20 Westfall",
        ["subgroup"] = "TILT Alliance 10+",
        ["displayname"] = "10-20 Westfall (Forever)",
        ["forever"] = true,
        },
        [4] = {
        ["guideId"] = 104,
        ["name"] = "Farming",
        ["forever"] = true,
        },
        },
        ["questNameCache"] = {
        [33] = "Wolves Across the Border",
        },
        }
        """;

    [Fact]
    public void Blocks_FromSavedVariables_OfThisFaction()
    {
        using var game = new StandInGame();
        // With the addon title DataToColor, the catalog reads DataToColor.lua from the character's
        // SavedVariables.
        File.WriteAllText(Path.Join(game.Work, AddonConfig.FILENAME), """{"Title":"DataToColor"}""");
        string saved = Path.Join(game.Dir, "WTF", "Account", "TILT", "Realm", "Hero", "SavedVariables");
        Directory.CreateDirectory(saved);
        File.WriteAllText(Path.Join(saved, "DataToColor.lua"), SAVED);

        var player = new PlayerReader(Maps);
        int[] cells = new int[AddonCells.COUNT];
        // Race goes above bit 8 and class in the low byte.
        cells[AddonCells.RACE_CLASS] = (int)UnitRace.Human << 8 | (int)UnitClass.Warrior;
        player.Update(cells);

        var catalog = GuideChapterCatalog.Read(new AddonConfigurator(new WowProcess()), player);

        Assert.Equal([new(101, "Alliance", "1-10 Elwynn Forest", 1), new(103, "Alliance 10+", "10-20 Westfall (Forever)", 10)],
            catalog.Chapters);
        Assert.Equal("Wolves Across the Border", catalog.QuestNames[33]);
    }

    [Fact]
    public void Blocks_WithoutGameOrAddon_EmptyCatalog()
    {
        using var noGame = new StandInGame(start: false);
        var catalog = GuideChapterCatalog.Read(new AddonConfigurator(new WowProcess()), new PlayerReader(Maps));
        Assert.Empty(catalog.Chapters);
    }

    [Fact]
    public void Blocks_FromAddonLines_OnlyForTheLastRequest()
    {
        // Each call hands out a new token, and only lines carrying the latest token are kept.
        int old = GuideStep.BeginBlockList();
        int token = GuideStep.BeginBlockList();
        Assert.NotEqual(old, token);

        Assert.True(GuideStep.Receive($"L {old}|1|Old|Stale block"));
        Assert.True(GuideStep.Receive($"L {token}|2|Alliance|10-20 Westfall"));
        Assert.True(GuideStep.Receive($"L {token}|1|Alliance|1-10 Elwynn Forest"));
        // A repeated index replaces the earlier block rather than adding a second one.
        Assert.True(GuideStep.Receive($"L {token}|2|Alliance|10-20 Westfall (again)"));

        Assert.Equal([new(1, "Alliance", "1-10 Elwynn Forest"), new(2, "Alliance", "10-20 Westfall (again)")],
            GuideStep.ReadBlocks(token).OrderBy(b => b.Index));
        Assert.Empty(GuideStep.ReadBlocks(old));
        // An index that is not a number is refused.
        Assert.False(GuideStep.Receive($"L {token}|x|Alliance|bad index"));
    }

    [Fact]
    public async Task Start_SelectCommandTyped_SelectedRouteLoadsTheGuideProfile()
    {
        using var game = new StandInGame(start: false);
        // A copy of the shipped data folder, with its base profiles, so the started profile is written there.
        Environment.SetEnvironmentVariable(DataConfig.ENV_ROOT, Tests.Data.TestData.ShippedCopy(game.Work));
        try
        {
            await using var sp = StandInGame.Services();
            sp.GetRequiredService<ExecGameCommand>().Run("/run DataToColor:SelectForeverRoute()--");
            // Every key is pressed and released: Enter, the typed command, then Enter again.
            Assert.Equal(["down Enter", "up Enter", "text /run DataToColor:SelectForeverRoute()--", "down Enter", "up Enter"], game.Input());

            DateTime asked = DateTime.UtcNow;
            // The answer is stamped with the time it arrived, never earlier than the request.
            Assert.True(GuideStep.Receive("R selected"));
            Assert.Equal("selected", GuideStep.RouteSelection.Status);
            Assert.True(GuideStep.RouteSelection.At >= asked);

            // The guide's profile is loaded; without a licence the bot stays stopped.
            var bot = sp.GetRequiredService<IBotController>();
            Assert.Equal("Бот не запустился - смотрите журнал.", sp.GetRequiredService<GatherAutoStarter>().StartGuide());
            Assert.Equal(Mode.Guide, bot.ClassConfig!.Mode);
            Assert.False(bot.IsBotActive);
        }
        finally
        {
            Environment.SetEnvironmentVariable(DataConfig.ENV_ROOT, null);
        }
    }

    [Fact]
    public void Step_NewGenerationOnlyForANewStep()
    {
        // The fields are route, step index, quest id, flags (one letter each) and departure quest.
        Assert.True(GuideStep.Receive("G 1-10 Elwynn Forest|4|33|TK|0"));
        int generation = GuideStep.Generation;
        Assert.True(GuideStep.IsFresh && GuideStep.Known);
        Assert.Equal(("1-10 Elwynn Forest", 4, 33), (GuideStep.Route, GuideStep.Index, GuideStep.QuestId));
        Assert.True(GuideStep.Has('T') && GuideStep.Has('K') && !GuideStep.Has('U'));

        // The addon repeats the step: same generation, new flags.
        Assert.True(GuideStep.Receive("G 1-10 Elwynn Forest|4|33|T|7"));
        Assert.Equal(generation, GuideStep.Generation);
        Assert.False(GuideStep.Has('K'));
        Assert.Equal(7, GuideStep.DepartureQuest);

        // A new index counts as a new step and bumps the generation by one.
        Assert.True(GuideStep.Receive("G 1-10 Elwynn Forest|5|0||0"));
        Assert.Equal(generation + 1, GuideStep.Generation);

        // Malformed or foreign lines change nothing.
        Assert.False(GuideStep.Receive("G 1-10 Elwynn Forest|six|0||0"));
        Assert.False(GuideStep.Receive("G only route"));
        Assert.False(GuideStep.Receive("Gx"));
        // A route name holding the replacement character is refused.
        Assert.False(GuideStep.Receive("G 1-10 \uFFFD|6|0||0"));
        Assert.False(GuideStep.Receive("M Young Wolf"));
        // After all the refused lines, the step is still the one from index 5.
        Assert.Equal(5, GuideStep.Index);
    }

    [Fact]
    public void ChapterProgress_QuestsWithStatesAndNames()
    {
        // The line holds the chapter, the total, then one entry per quest: a state letter, an id
        // and an optional name. "A18" has no name and reads as "".
        Assert.True(GuideStep.Receive("P 1-10 Elwynn Forest|5|D33 Wolves Across the Border|R7 Kobold Camp Cleanup|A18|N6 Bounty on Garrick Padfoot"));
        var (chapter, total, quests) = GuideStep.ChapterProgress();
        Assert.Equal("1-10 Elwynn Forest", chapter);
        Assert.Equal(5, total);
        Assert.Equal([new("D", "Wolves Across the Border", 33), new("R", "Kobold Camp Cleanup", 7), new("A", "", 18),
            new("N", "Bounty on Garrick Padfoot", 6)], quests);

        // A bad quest entry drops the whole line, the last good progress stays.
        Assert.False(GuideStep.Receive("P 10-20 Westfall|3|Dxx Name"));
        Assert.False(GuideStep.Receive("P 10-20 Westfall|3|D"));
        Assert.Equal("1-10 Elwynn Forest", GuideStep.ChapterProgress().Chapter);
    }

    [Fact]
    public void SaleRules_SavedAndLoaded()
    {
        // Without a file, Load returns the default Graypoor. Unreadable JSON gives the same
        // default.
        File.Delete(LevelingSaleSettings.FilePath);
        try
        {
            Assert.Equal(SaleCategory.Graypoor, LevelingSaleSettings.Load());

            Assert.True(LevelingSaleSettings.Save(SaleCategory.WhiteEquipment | SaleCategory.ExtraFood));
            Assert.Equal(SaleCategory.WhiteEquipment | SaleCategory.ExtraFood, LevelingSaleSettings.Load());

            // None is saved as a real choice and is not replaced by the default.
            Assert.True(LevelingSaleSettings.Save(SaleCategory.None));
            Assert.Equal(SaleCategory.None, LevelingSaleSettings.Load());

            File.WriteAllText(LevelingSaleSettings.FilePath, "{ not json");
            Assert.Equal(SaleCategory.Graypoor, LevelingSaleSettings.Load());
        }
        finally
        {
            File.Delete(LevelingSaleSettings.FilePath);
        }
    }

    [Fact]
    public void SaleRules_UnwritableFile_SaveFails()
    {
        // A directory at the file's path makes the write fail. Save reports false instead of
        // throwing.
        Directory.CreateDirectory(LevelingSaleSettings.FilePath);
        try
        {
            Assert.False(LevelingSaleSettings.Save(SaleCategory.GreenEquipment));
        }
        finally
        {
            Directory.Delete(LevelingSaleSettings.FilePath);
        }
    }
}
