using Core;
using Core.Goals;
using Game;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Tests.Game;

namespace Tests.Fishing;

/// <summary>
/// The fishing goal built as the bot builds it, over the program's services with the screen and input
/// stand-ins: frames are image files the kit writes, keys land in the input file, the addon's bits
/// and readers are fed the cells the addon would paint.
/// </summary>
internal sealed class FishingKit : IDisposable
{
    /// <summary>
    /// Bobber sits far enough inside the frame for WithSplash's 16 px radius.
    /// </summary>
    public const int W = 200, H = 150;
    public static readonly Point Bobber = new(100, 56);

    public readonly StandInGame Game = new(start: false);
    public readonly ServiceProvider Services;
    public readonly List<string> Log = [];
    public readonly CancellationTokenSource Cts = new();
    public readonly FishingGoal Goal;
    private readonly string frame;
    private int frames;

    public FishingKit(string fishingKey = "1", bool pole = true, bool pools = false)
    {
        frame = Path.Join(Game.Work, "frame.png");
        // Set before the services are built. Dispose clears it again.
        Environment.SetEnvironmentVariable("TILT_SCREEN_IMAGE", frame);
        Services = StandInGame.Services();
        Show(Water());
        if (pole) Equip(6256);
        // Static, so every kit sets it rather than inheriting another test's value.
        KeyReader.OwnMacroSlot = 0;

        ClassConfiguration config = new()
        {
            Mode = Mode.Fish,
            PoolFishing = pools,
            Interact = new KeyAction { Name = "Interact", Key = "F" },
            Fish = new KeyActions { Sequence = [new KeyAction { Name = "Fishing", Key = fishingKey, Slot = 1 }] },
        };
        // As BotController.Fishing builds it.
        ConfigurableInput input = new(Services.GetRequiredService<WowProcessInput>(), config, Cts);
        Wait wait = new(Services.GetRequiredService<IAddonReader>(), Cts);
        PlayerDirection direction = new(input, Services.GetRequiredService<PlayerReader>());
        Navigation navigation = ActivatorUtilities.CreateInstance<Navigation>(Services, input, direction, new StopMoving(input), Cts, TimeProvider.System);
        // The goal logs into Log through ListLogger, so tests can assert on its messages.
        Goal = ActivatorUtilities.CreateInstance<FishingGoal>(Services, input, wait, config, direction, Cts, navigation,
            Services.GetRequiredService<IBotController>(), (ILogger<FishingGoal>)new ListLogger(Log));
    }

    public string[] Input() => Game.Input();

    /// <summary>The next frame of the screen stand-in, taken as the addon reader takes it.</summary>
    public void Show(Image<Bgra32> image)
    {
        // The image is disposed once saved: callers hand it over.
        using (image) image.SaveAsPng(frame);
        // Each save is stamped one second after the previous one, so every frame reads as a newer
        // file.
        File.SetLastWriteTimeUtc(frame, DateTime.UtcNow.AddSeconds(++frames));
        Services.GetRequiredService<IWowScreen>().Update();
    }

    /// <summary>Dark rippled water.</summary>
    public static Image<Bgra32> Water()
    {
        Image<Bgra32> img = new(W, H);
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // Offsets of 0, 4 or 8 in a diagonal pattern: ripple texture that stays dark blue.
                byte r = (byte)((x / 3 + y / 2) % 3 * 4);
                img[x, y] = new Bgra32((byte)(20 + r), (byte)(60 + r), (byte)(120 + r), 255);
            }
        return img;
    }

    public static Image<Bgra32> WithBobber()
    {
        Image<Bgra32> img = Water();
        Fill(img, Bobber.X - 5, Bobber.Y - 5, 10, 10, new Bgra32(200, 30, 30, 255));
        // A white band over the top three rows of the red 10 × 10 bobber.
        Fill(img, Bobber.X - 5, Bobber.Y - 5, 10, 3, new Bgra32(240, 240, 240, 255));
        return img;
    }

    public static Image<Bgra32> WithSplash()
    {
        Image<Bgra32> img = WithBobber();
        for (int y = -16; y <= 16; y++)
            for (int x = -16; x <= 16; x++)
                if (x * x + y * y <= 256) img[Bobber.X + x, Bobber.Y + y] = new Bgra32(235, 245, 250, 255);
        return img;
    }

    public static void Fill(Image<Bgra32> img, int x0, int y0, int w, int h, Bgra32 c)
    {
        for (int y = y0; y < y0 + h; y++)
            for (int x = x0; x < x0 + w; x++)
                img[x, y] = c;
    }

    /// <summary>The addon's flags: bit 6 is channeling, bit 4 swimming.</summary>
    public void Bits(bool channeling, bool swimming = false)
    {
        int[] data = new int[AddonCells.COUNT];
        data[AddonCells.BITS] = (channeling ? 1 << 6 : 0) | (swimming ? 1 << 4 : 0);
        Services.GetRequiredService<AddonBits>().Update(data);
    }

    /// <summary>The player stands at world point (<paramref name="x"/>, <paramref name="y"/>) of zone <paramref name="uiMapId"/>.</summary>
    public void At(int uiMapId, float x, float y)
    {
        int[] data = new int[AddonCells.COUNT];
        data[AddonCells.UI_MAP_ID] = uiMapId;
        // Positions go out in hundredths plus WORLD_OFFSET: x = 12.34 becomes 1234 + WORLD_OFFSET.
        // The cast truncates toward zero.
        data[AddonCells.WORLD_X] = (int)(x * 100) + AddonCells.WORLD_OFFSET;
        data[AddonCells.WORLD_Y] = (int)(y * 100) + AddonCells.WORLD_OFFSET;
        // Z is always 0.
        data[AddonCells.WORLD_Z] = AddonCells.WORLD_OFFSET;
        Services.GetRequiredService<PlayerReader>().Update(data);
    }

    public void Equip(int item)
    {
        int[] data = new int[AddonCells.COUNT];
        data[AddonCells.EQUIP_SLOT] = FishingGoal.MAIN_HAND_SLOT;
        data[AddonCells.EQUIP_ITEM] = item;
        Services.GetRequiredService<EquipmentReader>().Update(data);
    }

    /// <summary>Backpack of <paramref name="slots"/> slots holding <paramref name="items"/>, one per slot.</summary>
    public void Bag(int slots, params int[] items)
    {
        BagReader bags = Services.GetRequiredService<BagReader>();
        int[] data = new int[AddonCells.COUNT];
        // The slot count sits above the low byte: 16 slots is 4096.
        data[AddonCells.BAG] = slots << 8;
        bags.Update(data);
        for (int i = 0; i < items.Length; i++)
        {
            // Slot numbers start at 1, shifted above a low byte of 1: slot 1 is 257, slot 2 is
            // 513.
            data[AddonCells.BAG_SLOT] = (i + 1) << 8 | 1;
            data[AddonCells.BAG_SLOT_ITEM] = items[i];
            bags.Update(data);
        }
    }

    /// <summary>Runs the goal's steps for <paramref name="ms"/>.</summary>
    public void Run(int ms)
    {
        // Runs on the wall clock, so the number of Update calls varies with machine speed.
        DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end) Goal.Update();
    }

    public void Dispose()
    {
        // Cancelled before the services are disposed.
        Cts.Cancel();
        Services.Dispose();
        Environment.SetEnvironmentVariable("TILT_SCREEN_IMAGE", null);
        Game.Dispose();
    }

    private sealed class ListLogger(List<string> lines) : ILogger<FishingGoal>
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Locked so concurrent log calls do not corrupt the list.
            lock (lines) lines.Add(formatter(state, exception));
        }
    }
}
