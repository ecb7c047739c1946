using Core;
using Core.Goals;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Tests.Fishing;

/// <summary>Tests of one rule start in the goal's first state (Cast), without OnEnter's client setup.</summary>
[Collection("Static")]
public sealed class FishingGoalTests
{
    /// <summary>Job 1: set up, cast on the water, find the bobber once the channel runs, see the splash and hook.</summary>
    [Fact]
    public void CastsFindsTheBobberAndHooksOnTheSplash()
    {
        using var kit = new FishingKit();
        kit.Goal.OnEnter();
        kit.Goal.Update();
        Assert.Equal(["text " + FishingGoal.SETUP_COMMAND, "text /run DataToColor:EnableFishingSettings(\"F\")", "text " + FishingGoal.GUILD_NOTIFY_COMMAND, "down D1", "up D1"],
            kit.Input().Where(l => l.StartsWith("text ") || l.EndsWith(" D1")));

        kit.Show(FishingKit.WithBobber());
        kit.Bits(channeling: true);
        kit.Run(FishingGoal.SETTLE_MS + 400);
        Assert.Contains(kit.Log, l => l.Contains("поплавок у 100,"));
        Assert.DoesNotContain("down F", kit.Input());

        kit.Show(FishingKit.WithSplash());
        kit.Goal.Update();
        Assert.Equal(["down F", "up F"], kit.Input()[^2..]);
        Assert.Contains(kit.Log, l => l.Contains("подсечка") && l.Contains("поклёвок 1 из 1"));
    }

    /// <summary>Job 1: no pole anywhere is reported once and nothing is cast; a pole in the bags is put on, the dearest first.</summary>
    [Theory]
    [InlineData(new[] { 2589 }, null)]
    [InlineData(new[] { 6256, 6365, 2589 }, "text /equip item:6365")]
    public void WithoutAPoleInHandNothingIsCast(int[] bag, string? equip)
    {
        using var kit = new FishingKit(pole: false);
        kit.Bag(16, bag);
        kit.Run(600);

        Assert.DoesNotContain(kit.Input(), l => l.EndsWith(" D1"));
        Assert.Equal(equip == null ? 1 : 0, kit.Log.Count(l => l.Contains("удочки нет ни в руках, ни в сумках")));
        if (equip != null) Assert.Contains(equip, kit.Input());
    }

    /// <summary>
    /// Job 1: a cast that never channels (no water) fails after 2.5 s; after two the water search finds no
    /// known spot and the cast goes by /click; after six the goal stops and sends nothing more.
    /// </summary>
    [Fact]
    public void WithoutWaterItGivesUpAfterSixFailedCasts()
    {
        using var kit = new FishingKit();
        for (int i = 0; i < 25 && !kit.Log.Any(l => l.Contains("останавливаюсь")); i++)
            kit.Run(1000);

        Assert.Equal(6, kit.Log.Count(l => l.Contains("заброс не начался")));
        Assert.Contains(kit.Log, l => l.Contains("известных мест рыбы ближе 2000 ярдов нет"));
        string[] casts = kit.Input().Where(l => l == "down D1" || l.StartsWith("text /click")).ToArray();
        Assert.Equal(["down D1", "down D1", .. Enumerable.Repeat("text /click ActionButton1", 4)], casts);

        int sent = kit.Input().Length;
        kit.Run(600);
        Assert.Equal(sent, kit.Input().Length);
    }

    /// <summary>Pool mode takes a known pool within 24 yards; two casts that do not start leave it, and a left pool is not taken again.</summary>
    [Fact]
    public void APoolWhereCastsFailIsLeftAndCooledDown()
    {
        using var kit = new FishingKit(pools: true);
        kit.At(1439, 7252, 700); // 10 yards from a Darkshore pool
        Assert.True(kit.Goal.CanRun());
        Assert.Equal(19f, kit.Goal.Cost);
        Assert.Contains(kit.Log, l => l.Contains("место лунки (blackmouth/firefin) в 10 ярдах"));

        kit.Goal.OnEnter();
        for (int i = 0; i < 12 && !kit.Log.Any(l => l.Contains("ухожу")); i++)
            kit.Run(1000);

        Assert.Contains(kit.Log, l => l.Contains("ухожу - заброс не начинается - не та вода"));
        Assert.Equal(2, kit.Input().Count(l => l == "down D1"));
        Assert.False(kit.Goal.CanRun());
    }

    /// <summary>Moved off the cast spot and swimming: the walk back is given up once and the goal casts from here.</summary>
    [Fact]
    public void AWalkBackThatCannotBeMadeCastsFromHere()
    {
        using var kit = new FishingKit();
        kit.At(1439, 7252, 700);
        kit.Goal.Update();
        kit.Bits(channeling: true);
        kit.Goal.Update();

        kit.At(1439, 7258, 700);
        kit.Bits(channeling: false, swimming: true);
        kit.Goal.OnEnter();
        kit.Run(600);

        Assert.Single(kit.Log, l => l.Contains("до места заброса не дошёл (6 ярдов)"));
        Assert.Equal(2, kit.Input().Count(l => l == "down D1"));
    }

    /// <summary>Full bags stop the goal before any cast.</summary>
    [Fact]
    public void FullBagsStop()
    {
        using var kit = new FishingKit();
        kit.Bag(1, 2589);
        kit.Run(600);

        Assert.Contains(kit.Log, l => l.Contains("сумки полны"));
        Assert.DoesNotContain(kit.Input(), l => l.EndsWith(" D1"));
    }

    /// <summary>A Fishing action without a key asks the bot once to place its own macro, then casts with that slot's key.</summary>
    [Fact]
    public void WithoutAKeyTheBotsOwnMacroIsPlacedAndUsed()
    {
        using var kit = new FishingKit(fishingKey: "");
        kit.Goal.Update();
        kit.Goal.Update();

        string[] input = kit.Input();
        int placed = Array.FindIndex(input, l => l.StartsWith("text /run") && l.Contains("CreateMacro(\"dcFishing\"") && l.Contains("PlaceAction(1)"));
        Assert.True(placed > 0);
        Assert.Equal(1, input.Count(l => l.Contains("dcFishing")));
        Assert.Contains("down D1", input[placed..]);
        Assert.True(FishingGoal.MacroWanted);
    }
}

public sealed class BiteRulesTests
{
    /// <summary>The bobber under a window over the game is not looked for; a resized frame drops what was learned.</summary>
    [Fact]
    public void MaskedOrResizedFramesAreNotJudged()
    {
        using Image<Bgra32> water = FishingKit.Water(), bobber = FishingKit.WithBobber(), splash = FishingKit.WithSplash();
        Rectangle rect = water.Bounds();
        BobberDetector d = new();
        d.SetMask([new Rectangle(90, 48, 20, 14)]);
        d.Baseline(water, rect);
        Assert.False(d.Locate(bobber, rect));
        d.Learn(bobber, rect);
        Assert.False(d.Detect(bobber, rect));
        Assert.True(d.Detect(splash, rect)); // the whole area is watched: the splash reaches past the mask

        d.SetMask([]);
        d.Baseline(water, rect);
        Assert.True(d.Locate(bobber, rect));
        using Image<Bgra32> wider = new(FishingKit.W + 40, FishingKit.H);
        Assert.False(d.Detect(wider, wider.Bounds()));
        Assert.False(d.Located);
        Assert.Equal(1, d.Frames);
    }

    /// <summary>Sound counts only armed, above the learned background, once per splash; a silent game gives no signal.</summary>
    [Fact]
    public void ABiteIsALoudBucketWhileArmed()
    {
        AudioBiteListener a = new();
        for (int i = 0; i < AudioBiteListener.MIN_BUCKETS; i++) a.Feed(0.02f + i % 3 * 0.002f);
        Assert.True(a.HasSignal);
        a.Feed(0.5f);
        Assert.False(a.TakeBite());

        a.Armed = true;
        a.Feed(0.03f);
        Assert.False(a.TakeBite());
        a.Feed(0.4f);
        Assert.True(a.TakeBite());
        Assert.False(a.TakeBite());
        Assert.Equal(0.4f, a.LastPeak);
        Assert.InRange(a.Threshold, 0.06f, 0.1f);

        AudioBiteListener silent = new();
        for (int i = 0; i < AudioBiteListener.MIN_BUCKETS; i++) silent.Feed(0f);
        Assert.False(silent.HasSignal);
    }
}
