using Core;
using Core.Goals;
using Core.GOAP;
using Game;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Tests.Data;
using Tests.Game;

namespace Tests.Gather;

/// <summary>
/// The Gather page's starter writes the profile, and the bot builds that run's goals over the program's
/// services and a copy of the shipped data; the licence refuses the start itself.
/// </summary>
[Collection("Static")]
public sealed class StartedRunTests
{
    private static void Feed(ServiceProvider sp, int uiMapId, float x, float y, int profession, int rank)
    {
        int[] data = new int[AddonCells.COUNT];
        data[AddonCells.UI_MAP_ID] = uiMapId;
        data[AddonCells.MAP_X] = 45_000;
        data[AddonCells.MAP_Y] = 75_000;
        data[AddonCells.WORLD_X] = (int)(x * 100) + AddonCells.WORLD_OFFSET;
        data[AddonCells.WORLD_Y] = (int)(y * 100) + AddonCells.WORLD_OFFSET;
        data[AddonCells.WORLD_Z] = AddonCells.WORLD_OFFSET;
        data[AddonCells.SKILL] = profession << 16 | rank;
        sp.GetRequiredService<PlayerReader>().Update(data);
        sp.GetRequiredService<EquipmentReader>().Update(data);
    }

    private static void Run(StandInGame game, Action<ServiceProvider, BotController> test)
    {
        // The data root points at a copy of the shipped data inside the game's work folder. It is
        // cleared in finally so other tests see the default folder again.
        Environment.SetEnvironmentVariable(DataConfig.ENV_ROOT, TestData.ShippedCopy(game.Work));
        try
        {
            using var sp = StandInGame.Services();
            // The cast gives access to NewRun, which builds the goals for a class config.
            test(sp, (BotController)sp.GetRequiredService<IBotController>());
        }
        finally
        {
            Environment.SetEnvironmentVariable(DataConfig.ENV_ROOT, null);
        }
    }

    [Fact]
    public void A_gather_run_walks_the_route_the_plan_built_from_GatherMate_data()
    {
        using var game = new StandInGame();
        File.WriteAllText(Path.Join(game.Dir, "WTF", "Account", "TILT", "SavedVariables", GatherMateRoutes.SAVED_VARIABLES_FILE),
            GatherMateRoutes.MINE_DB + " = {\n[1429] = {\n[4000600000] = 201,\n[4500620000] = 201,\n[5000580000] = 201,\n[4200700000] = 201,\n}\n}\n");
        Run(game, (sp, bot) =>
        {
            var wow = sp.GetRequiredService<WowProcess>();
            for (int i = 0; i < 100 && wow.Path != game.Dir; i++) Thread.Sleep(20);
            Feed(sp, 1429, 0, 0, 1, 80);

            var plan = sp.GetRequiredService<GatherAutoStarter>().Start(GatherChoice.Ore);

            // A route built from GatherMate data lands in the _gm folder with a _gm suffix.
            Assert.Equal(@"_gm\12_Elwynn_vein_gm.json", plan.Route);
            Assert.True(bot.ClassConfig!.Gather!.Ore);
            Assert.True(bot.NewRun(bot.ClassConfig).Goals.OfType<AutoGatherGoal>().Single().CanRun());
        });
    }

    [Fact]
    public void Pool_fishing_walks_the_pool_route_and_fishes_at_each_pool()
    {
        // No game is started, so the start itself fails. The fishing profile is still loaded and
        // its goals can be built.
        using var game = new StandInGame(start: false);
        Run(game, (sp, bot) =>
        {
            Feed(sp, 1436, -10500, 2300, 3, 50);
            var starter = sp.GetRequiredService<GatherAutoStarter>();
            starter.FishMapId = 1436;
            starter.FishPools = true;

            Assert.Equal("Бот не запустился - смотрите журнал.", starter.StartFish());
            Assert.StartsWith(@"_fish\", bot.ClassConfig!.Paths[0].PathFilename);

            var (goals, wait) = bot.NewRun(bot.ClassConfig);
            using (wait)
            {
                var state = new GoapWorldState(sp.GetRequiredService<AddonBits>(), sp.GetRequiredService<PlayerReader>());
                var agent = new GoapAgent(NullLogger.Instance, goals, state.Read);
                // Away from any pool, the route goal is the one chosen.
                Assert.Equal("Идёт по маршруту", Assert.IsType<AutoGatherGoal>(agent.Choose(state.Read(), DateTime.UtcNow)).DisplayName);

                // Ten yards from a Westfall pool the fishing goal takes over.
                Feed(sp, 1436, -10673, 2050, 3, 50);
                Assert.IsType<FishingGoal>(agent.Choose(state.Read(), DateTime.UtcNow));
            }
        });
    }
}
