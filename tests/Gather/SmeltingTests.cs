using Core;
using Game;
using Microsoft.Extensions.Logging.Abstractions;
using SharedLib;
using Tests.Data;

namespace Tests.Gather;

public sealed class SmeltingTests
{
    /// <summary>Keeps every key, modifier and chat line in order, as the input stand-in writes them.</summary>
    private sealed class Keys : IKeyboardInput
    {
        public readonly List<string> Lines = [];
        public Action<string>? OnText;
        /// <summary>
        /// The list is locked because the smelt runs asynchronously and may type from another
        /// thread.
        /// </summary>
        public void KeyDown(ConsoleKey key) { lock (Lines) Lines.Add("down " + key); }
        /// <summary>
        /// Key-ups are not recorded, so the expected sequences list only "down" lines and text.
        /// </summary>
        public void KeyUp(ConsoleKey key) { }
        public void ModifierDown(ModifierKey modifier) { lock (Lines) Lines.Add("down " + modifier); }
        public void ModifierUp(ModifierKey modifier) { }
        public void SendText(string text) { lock (Lines) Lines.Add("text " + text); OnText?.Invoke(text); }
    }

    private readonly Keys keys = new();
    private readonly PlayerReader player = new(new WorldMapAreaDB(TestData.Shipped));
    private readonly AddonBits bits = new();
    private readonly ActionBarTextureReader textures = new();
    private readonly AddonConfigurator addon = new(new WowProcess());
    private readonly IBotController bot;
    private readonly BotDouble botState;
    private readonly SmeltingService smelter;

    public SmeltingTests()
    {
        var data = new DataConfig(TestData.Scratch());
        (bot, botState) = BotDouble.Create(data);
        // The addon title becomes the prefix of every /run command, as in "Tilt:SmeltAll()".
        addon.Config.Title = "Tilt";
        var input = new WowProcessInput(keys);
        smelter = new SmeltingService(NullLogger<SmeltingService>.Instance, bot,
            new ExecGameCommand(NullLogger<ExecGameCommand>.Instance, new CancellationTokenSource(), input, bits),
            input, textures, addon, player, bits);
        // Slot 1 is taken, so the macro goes to slot 2: MakeSmeltMacro(2) and the D2 press.
        Slot(1, 1234);
    }

    private void Slot(int slot, int texture)
    {
        var data = new int[AddonCells.COUNT];
        data[AddonCells.ACTION_SLOT] = slot;
        data[AddonCells.ACTION_TEXTURE] = texture;
        textures.Update(data);
    }

    private void Cast(int spell)
    {
        var data = new int[AddonCells.COUNT];
        data[AddonCells.CAST_SPELL] = spell;
        player.Update(data);
    }

    [Fact]
    public async Task Smelting_makes_the_macro_presses_it_and_runs_batches_while_casting()
    {
        // The game casts the first batch for 3.5 s; the second batch finds nothing left to smelt.
        int batches = 0;
        keys.OnText = text =>
        {
            // Only the first SmeltAll starts a cast. The cast is cleared after 3.5 s, which ends
            // that batch, and the second batch casts nothing.
            if (text.EndsWith("SmeltAll()") && ++batches == 1)
            {
                Cast(2657);
                _ = Task.Delay(3500).ContinueWith(_ => Cast(0));
            }
        };

        Assert.Null(await smelter.SmeltAsync());

        // Each chat command is Enter, text, Enter. D2 presses the macro, and Escape closes the
        // window last.
        Assert.Equal([
            "down Enter", "text /run Tilt:MakeSmeltMacro(2)", "down Enter",
            "down D2",
            "down Enter", "text /run Tilt:SmeltAll()", "down Enter",
            "down Enter", "text /run Tilt:SmeltAll()", "down Enter",
            "down Escape"], keys.Lines);
        Assert.False(smelter.Running);
    }

    [Fact]
    public async Task Without_a_forge_one_batch_casts_nothing_and_the_window_is_closed()
    {
        Assert.Null(await smelter.SmeltAsync());

        // No cast follows the first SmeltAll, so exactly one batch runs.
        Assert.Equal(["text /run Tilt:MakeSmeltMacro(2)", "text /run Tilt:SmeltAll()"], keys.Lines.Where(l => l.StartsWith("text")));
        Assert.Equal("down Escape", keys.Lines[^1]);
    }

    [Fact]
    public async Task Busy_bot_combat_missing_addon_or_full_bars_refuse_before_any_key()
    {
        botState.Active = true;
        Assert.Equal("Сначала остановите бота.", await smelter.SmeltAsync());
        botState.Active = false;

        var data = new int[AddonCells.COUNT];
        // A BITS value of 1 reads as combat here. It is reset afterwards so the later checks reach
        // their own refusals.
        data[AddonCells.BITS] = 1;
        bits.Update(data);
        Assert.Equal("Персонаж в бою.", await smelter.SmeltAsync());
        bits.Reset();

        addon.Config.Title = "";
        Assert.Equal("Аддон не настроен.", await smelter.SmeltAsync());
        addon.Config.Title = "Tilt";

        // Filling every slot from 1 to SLOTS leaves no room for the macro.
        for (int slot = 1; slot <= ActionBarTextureReader.SLOTS; slot++)
            Slot(slot, 99);
        Assert.Equal("Нет свободного слота на панелях для макроса плавки.", await smelter.SmeltAsync());

        // Every refusal comes before a single key is typed.
        Assert.Empty(keys.Lines);
    }
}
