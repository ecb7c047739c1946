using System.Numerics;
using Core;
using Game;
using Microsoft.Extensions.Logging.Abstractions;
using PPather;
using SharedLib;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Tests.Bot;
using Tests.Data;

namespace Tests.Goals;

/// <summary>The game's side of a goal test: keys land in <see cref="Keys"/>, and <see cref="OnKey"/> plays the game's answer.</summary>
internal sealed class GoalKit : IKeyboardInput, IAddonReader
{
    public readonly List<string> Keys = [];
    public Action<string>? OnKey;
    public readonly CancellationTokenSource Cts = new();
    public readonly ManualClock Clock = new();
    public readonly ClassConfiguration Config = new() { Interact = new() { Name = "Interact", Key = "F" } };
    public readonly WorldMapAreaDB Maps = new(TestData.Shipped);
    public readonly PlayerReader Player;
    public readonly AddonBits Bits = new();
    public readonly GossipReader Gossip = new();
    public readonly ConfigurableInput Input;
    public readonly Wait Wait;
    public readonly ExecGameCommand Chat;
    public int[] Data = BotTestKit.Frame();

    public GoalKit()
    {
        Player = new PlayerReader(Maps);
        var wow = new WowProcessInput(this);
        Input = new ConfigurableInput(wow, Config, Cts);
        Wait = new Wait(this, Cts);
        Chat = new ExecGameCommand(NullLogger<ExecGameCommand>.Instance, Cts, wow);
    }

    public Navigation Navigation()
        => new(NullLogger<Navigation>.Instance, Player, Input, new PlayerDirection(Input, Player), new StopMoving(Input),
            new StraightPather(), Cts, Clock);

    /// <summary>A new frame from the addon: the player at <paramref name="world"/> plus the cells <paramref name="edit"/> sets.</summary>
    public void Frame(Vector3 world, float direction = 0, int uiMap = 1411, Action<int[]>? edit = null)
    {
        int[] data = BotTestKit.Frame(world, direction: direction);
        data[AddonCells.UI_MAP_ID] = uiMap;
        data[AddonCells.RACE_CLASS] = (int)UnitRace.Orc << 8 | 1;
        edit?.Invoke(data);
        Data = data;
        Player.Update(data);
        Bits.Update(data);
        Gossip.Update(data);
        AddonDataChanged?.Invoke();
    }

    /// <summary>The current frame with one cell changed.</summary>
    public void Cell(int cell, int value)
    {
        Data[cell] = value;
        Player.Update(Data);
        Bits.Update(Data);
        Gossip.Update(Data);
    }

    public int Count(string key) => Keys.Count(k => k == key);

    public void KeyDown(ConsoleKey key) => Key("down " + key);
    public void KeyUp(ConsoleKey key) => Keys.Add("up " + key);
    public void ModifierDown(ModifierKey modifier) { }
    public void ModifierUp(ModifierKey modifier) { }
    public void SendText(string text) => Key("text " + text);

    private void Key(string key)
    {
        Keys.Add(key);
        OnKey?.Invoke(key);
    }

    public event Action? AddonDataChanged;
    public string TargetName { get; set; } = string.Empty;
    public void FullReset() { }
}

/// <summary>A captured frame holding a minimap of <see cref="WIDTH"/> pixels in its top-right corner.</summary>
internal sealed class MinimapScreen : IScreenImageProvider, IMinimapImageProvider
{
    public const int WIDTH = 100;
    public Image<Bgra32> ScreenImage { get; } = new(200, 120, new Bgra32(20, 60, 20, 255));
    public MinimapSettings MinimapSettings { get; set; } = new(WIDTH, 3, 5, false);

    /// <summary>A yellow node dot of 3x3 pixels centred on (x, y) of the minimap; <paramref name="on"/> false wipes it.</summary>
    public void Dot(int x, int y, bool on = true)
    {
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
                ScreenImage[100 + x + dx, y + dy] = on ? new Bgra32(255, 210, 40, 255) : new Bgra32(20, 60, 20, 255);
    }
}
