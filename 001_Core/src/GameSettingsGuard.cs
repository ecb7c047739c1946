using Game;
using Microsoft.Extensions.Logging;

namespace Core
{
    /// <summary>
    /// Makes the game keep the rendering settings the addon data must not depend on: the command `/run DataToColor:BotSettingsOn()`
    /// switches them to fixed values, and `/console autoInteract 1` is run next to it. Each switching also moves the
    /// calibration generation (`Generation`).
    /// </summary>
    public sealed class GameSettingsGuard(ILogger<GameSettingsGuard> logger, ExecGameCommand exec)
    {
        public const string APPLY_COMMAND = "/run DataToColor:BotSettingsOn()";
        public const string RESTORE_COMMAND = "/run DataToColor:BotSettingsOff()";
        public const string ENSURE_COMMAND = "/console autoInteract 1";

        /// <summary>
        /// Whether the bot's game settings are applied.
        /// </summary>
        public bool Applied { get; private set; }
        /// <summary>
        /// Starts at 0 and only ever increases, once per Apply, even for repeated calls.
        /// </summary>
        public int Generation { get; private set; }

        /// <summary>
        /// Marks the settings applied (even when the command could not reach the game: the game may have already applied them).
        /// </summary>
        public void Apply()
        {
            // The bindings file is marked before any command runs, so a throwing command cannot
            // skip the mark.
            GameBindingsFile.Keep(true);
            try
            {
                exec.Run(APPLY_COMMAND);
                exec.Run(ENSURE_COMMAND);
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Could not apply game settings");
            }
            // Applied and Generation change even when the commands threw.
            Applied = true;
            Generation++;
        }

        public void Restore()
        {
            // The mark is cleared on every Restore, even when there is nothing to restore.
            GameBindingsFile.Keep(false);
            // game settings go back to defaults not only when the bot applied them, but also when they are left over from an earlier run.
            var wereApplied = Applied || GameBindingsFile.HasApplied;
            // Applied is cleared before the command runs, so a restore that throws still leaves it
            // off.
            Applied = false;
            if (!wereApplied)
                return;

            try
            {
                exec.Run(RESTORE_COMMAND, "Возвращаю настройки игры, которые бот менял на время работы");
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Could not restore game settings");
            }
        }
    }
}
