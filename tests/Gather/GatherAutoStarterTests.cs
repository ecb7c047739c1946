using Core;

namespace Tests.Gather;

public sealed class GatherAutoStarterTests
{
    /// <summary>
    /// This puts the player in zone 1429 with mining at 80 and herbalism at 60. The flags drop a
    /// skill so the tests can check the refusals that follow from it.
    /// </summary>
    private static GatherKit Elwynn(bool mining = true, bool herbalism = true)
    {
        var kit = new GatherKit();
        kit.At(1429);
        if (mining) kit.Skill(1, 80);
        if (herbalism) kit.Skill(2, 60);
        return kit;
    }

    [Theory]
    [InlineData(GatherChoice.Herbs, true, false, "12_Elwynn_herb")]
    [InlineData(GatherChoice.Ore, false, true, "12_Elwynn_vein")]
    [InlineData(GatherChoice.Both, true, true, "12_Elwynn_both")]
    public void Plan_follows_the_choice(GatherChoice choice, bool herbs, bool ore, string route)
    {
        var plan = Elwynn().Starter.Resolve(choice);

        Assert.True(plan.Ok, plan.Error);
        // The whole plan is checked in one tuple so a failure shows every field at once. Herbs and
        // Ore follow the choice, and Both sets the two together.
        Assert.Equal((GatherAutoStarter.GATHER_PROFILE, herbs, ore, "Элвиннский лес"), (plan.BaseProfile, plan.Herbs, plan.Ore, plan.Zone));
        // The zone's ready route, or the one built from a running game's GatherMate2 data (..._gm.json).
        Assert.StartsWith(route, Path.GetFileName(plan.Route.Replace('\\', '/')));
        // The summary names the zone that the plan was resolved in.
        Assert.Contains("Элвиннский лес", plan.Summary);
    }

    [Fact]
    public void Impossible_choice_shows_its_error()
    {
        var starter = Elwynn(mining: false).Starter;

        // Ore and Both each need mining, so both refuse with the same error. Herbs alone still
        // resolves.
        Assert.Contains("горного дела", starter.Resolve(GatherChoice.Ore).Error);
        Assert.Contains("горного дела", starter.Resolve(GatherChoice.Both).Error);
        Assert.True(starter.Resolve(GatherChoice.Herbs).Ok);
    }

    [Fact]
    public void Start_loads_the_made_profile_and_starts_the_bot()
    {
        var kit = Elwynn();

        var plan = kit.Starter.Start(GatherChoice.Ore);

        Assert.True(plan.Ok, plan.Error);
        Assert.True(kit.Bot.IsBotActive);
        // The made profile is written into AUTO_FOLDER under a name taken from the choice.
        Assert.Equal(Path.Join(GatherAutoStarter.AUTO_FOLDER, "gather_ore.json"), kit.Bot.SelectedClassFilename);
        var config = kit.Bot.ClassConfig!;
        Assert.Equal(Mode.AutoGather, config.Mode);
        // Choosing Ore turns herbs off and ore on, and leaves tracking to the gather mode.
        Assert.Equal((false, true, true), (config.Gather!.Herbs, config.Gather.Ore, config.Gather.ManagesTracking));
        Assert.Equal(plan.Route, Assert.Single(config.Paths).PathFilename);
    }

    [Fact]
    public void A_start_the_bot_refuses_is_an_error()
    {
        var kit = Elwynn();
        kit.BotState.Starts = false;

        Assert.Equal("Бот не запустился - смотрите журнал.", kit.Starter.Start(GatherChoice.Both).Error);
        Assert.NotNull(kit.Bot.ClassConfig);
    }

    [Fact]
    public void Fishing_by_the_zone_pools_builds_a_route_and_starts()
    {
        var kit = Elwynn();
        kit.Skill(3, 50);
        // Pool fishing builds its own route file under Data.Path. The next lines check that the
        // file exists.
        kit.Starter.FishMapId = 1436;
        kit.Starter.FishPools = true;

        Assert.Null(kit.Starter.StartFish());

        var config = kit.Bot.ClassConfig!;
        Assert.Equal(Mode.Fish, config.Mode);
        Assert.True(config.PoolFishing);
        Assert.True(File.Exists(Path.Join(kit.Data.Path, Assert.Single(config.Paths).PathFilename.Replace('\\', '/'))));
        Assert.True(kit.Bot.IsBotActive);
    }

    [Fact]
    public void Fishing_in_a_chosen_zone_goes_to_its_spot_nearest_the_player()
    {
        var kit = Elwynn();
        kit.Skill(3, 50);
        // The player stands at world (-10650, 2060). The expected spot (-10683, 2050) on map 0 is
        // the zone's spot nearest to that point.
        kit.At(1436, -10650, 2060);
        kit.Starter.FishMapId = 1436;

        Assert.Null(kit.Starter.StartFish());

        var config = kit.Bot.ClassConfig!;
        Assert.False(config.PoolFishing);
        Assert.Equal((0, -10683f, 2050f), (config.FishSpotMap, config.FishSpot.X, config.FishSpot.Y));
    }

    [Fact]
    public void Guide_start_answers_with_its_message()
    {
        var kit = Elwynn();

        Assert.Equal("Маршрут выбран, бот запущен.", kit.Starter.StartGuide());
        Assert.Equal(Mode.Guide, kit.Bot.ClassConfig!.Mode);
    }

    [Fact]
    public void Nothing_starts_without_skill_zone_route_or_base_profile()
    {
        var kit = Elwynn();
        // The kit has no profession 3, so fishing refuses before anything else is checked.
        Assert.Equal("Нет навыка рыбной ловли.", kit.Starter.StartFish());

        // Zone 0 is unknown, and Start reports that error before any route lookup.
        kit.At(0);
        Assert.Contains("Зона персонажа неизвестна", kit.Starter.Start(GatherChoice.Both).Error);

        // The scratch folder holds only the 12_Elwynn_* routes, so zone 1411 has no route.
        kit.At(1411);
        Assert.Contains("нет маршрута", kit.Starter.Resolve(GatherChoice.Both).Error);

        kit.At(1429);
        // Deleting the copied base profile is the last thing that can be missing.
        File.Delete(Path.Join(kit.Data.Class, GatherAutoStarter.GATHER_PROFILE));
        Assert.Contains("Нет базового профиля", kit.Starter.Resolve(GatherChoice.Both).Error);
        // None of these refusals started the bot.
        Assert.False(kit.Bot.IsBotActive);
    }
}
