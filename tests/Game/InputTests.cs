using Core;
using Game;
using GameStandIns;
using Microsoft.Extensions.DependencyInjection;
using SharedLib;
using Xunit;

namespace Tests.Game;

[Collection("Static")]
public sealed class InputTests
{
    /// <summary>Job 2: a chat command is Enter, the text, Enter, in that order, in the input stand-in's file.</summary>
    [Fact]
    public async Task ExecGameCommand_TypesCommandIntoChat()
    {
        using var game = new StandInGame(start: false);
        await using var sp = StandInGame.Services();
        sp.GetRequiredService<ExecGameCommand>().Run("/run Minimap:SetZoom(3)");

        Assert.Equal(["down Enter", "up Enter", "text /run Minimap:SetZoom(3)", "down Enter", "up Enter"], game.Input());
    }

    /// <summary>Job 2: Apply sends the bot settings and marks them kept; Restore sends them back once and clears the mark.</summary>
    [Fact]
    public async Task GameSettingsGuard_AppliesAndRestores()
    {
        using var game = new StandInGame(start: false);
        await using var sp = StandInGame.Services();
        var guard = sp.GetRequiredService<GameSettingsGuard>();
        guard.Apply();
        Assert.True(guard.Applied);
        Assert.Equal(1, guard.Generation);
        Assert.True(GameBindingsFile.HasApplied);

        guard.Restore();
        guard.Restore();
        Assert.False(guard.Applied);
        Assert.False(GameBindingsFile.HasApplied);
        Assert.Equal(["text " + GameSettingsGuard.APPLY_COMMAND, "text " + GameSettingsGuard.ENSURE_COMMAND, "text " + GameSettingsGuard.RESTORE_COMMAND],
            game.Input().Where(l => l.StartsWith("text ")));
    }

    /// <summary>A mark left by an earlier run that ended early: the first Restore sends the settings back.</summary>
    [Fact]
    public async Task GameSettingsGuard_RestoresSettingsLeftByAnEarlierRun()
    {
        using var game = new StandInGame(start: false);
        File.WriteAllText(GameBindingsFile.KEEP_FILE, "earlier run");
        await using var sp = StandInGame.Services();

        sp.GetRequiredService<GameSettingsGuard>().Restore();

        Assert.False(File.Exists(GameBindingsFile.KEEP_FILE));
        Assert.Equal(["text " + GameSettingsGuard.RESTORE_COMMAND], game.Input().Where(l => l.StartsWith("text ")));
    }

    /// <summary>Escape closes the chat only when the addon reported after the closing Enter that the chat stayed open, and never over the game menu.</summary>
    [Theory]
    [InlineData(true, false, true)]
    [InlineData(false, false, false)]
    [InlineData(true, true, false)]
    public void ExecGameCommand_ClosesChatLeftOpen(bool chatVisible, bool menuShown, bool escape)
    {
        using var game = new StandInGame(start: false);
        var bits = new AddonBits();
        int enters = 0;
        var keyboard = new Reporting(new FileKeyboard(game.InputLog), key =>
        {
            // The addon's next frame, after the closing Enter: sample 2 with the chat and menu bits.
            if (key == ConsoleKey.Enter && ++enters == 2)
            {
                int[] data = new int[AddonCells.COUNT];
                data[AddonCells.SAMPLE] = 2;
                data[AddonCells.BITS] = (chatVisible ? 1 << 10 : 0) | (menuShown ? 1 << 11 : 0);
                bits.Update(data);
            }
        });
        var exec = new ExecGameCommand(new Microsoft.Extensions.Logging.Abstractions.NullLogger<ExecGameCommand>(), new CancellationTokenSource(), new WowProcessInput(keyboard), bits);
        exec.Run("/dance");

        Assert.Equal(escape, game.Input().Contains("down Escape"));
    }

    /// <summary>The addon's flush button: PageDown pressed while Shift is held.</summary>
    [Fact]
    public async Task PressFlushKey_PressesShiftPageDown()
    {
        using var game = new StandInGame(start: false);
        await using var sp = StandInGame.Services();
        sp.GetRequiredService<WowProcessInput>().PressFlushKey();

        Assert.Equal(["down Shift", "down PageDown", "up PageDown", "up Shift"], game.Input());
    }

    private sealed class Reporting(IKeyboardInput inner, Action<ConsoleKey> up) : IKeyboardInput
    {
        public void KeyDown(ConsoleKey key) => inner.KeyDown(key);
        public void KeyUp(ConsoleKey key) { inner.KeyUp(key); up(key); }
        public void ModifierDown(ModifierKey modifier) => inner.ModifierDown(modifier);
        public void ModifierUp(ModifierKey modifier) => inner.ModifierUp(modifier);
        public void SendText(string text) => inner.SendText(text);
    }
}
