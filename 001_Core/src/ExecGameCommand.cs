using Game;
using Microsoft.Extensions.Logging;

namespace Core
{
    /// <summary>
    /// Runs a command in the game's chat: opens the chat with Enter, types the text, closes it with Enter. The chat lock is taken
    /// around the whole sequence.
    /// </summary>
    public sealed class ExecGameCommand
    {
        private readonly ILogger<ExecGameCommand> logger;
        private readonly WowProcessInput input;
        private readonly CancellationToken token;
        private readonly AddonBits bits;

        public ExecGameCommand(ILogger<ExecGameCommand> logger, CancellationTokenSource cts, WowProcessInput input, AddonBits bits = null)
        {
            this.logger = logger;
            token = cts.Token;
            this.input = input;
            this.bits = bits;
        }

        /// <param name="content">The text to type into the chat: a command (`/run SomeFunction()`) or a chat line</param>
        public void Run(string content)
        {
            Run(content, content);
        }

        /// <param name="logMessage">What to write to the log, instead of the text itself (pass null to write nothing)</param>
        public void Run(string content, string logMessage)
        {
            if (string.IsNullOrEmpty(content))
                return;

            // The lock keeps two commands from interleaving keystrokes in the same chat box.
            lock (input.ChatLock)
            {
                RunLocked(content, logMessage);
            }
        }

        private void RunLocked(string content, string logMessage)
        {
            if (logMessage != null)
                logger.LogInformation(logMessage);

            // One random delay is reused for all three pauses of this command.
            var delayMs = Random.Shared.Next(100, 250);

            input.PressRandom(ConsoleKey.Enter, WowProcessInput.DEFAULT_PRESS_MS, token);
            // The wait ends early once the token is cancelled.
            token.WaitHandle.WaitOne(delayMs);

            input.SendText(content);
            token.WaitHandle.WaitOne(delayMs);

            // The sample is taken before the closing Enter, so EnsureChatClosed can tell whether
            // the addon has reported since. Without bits it is 0.
            var windowSampleBeforeClose = bits?.Sample ?? 0;

            input.PressRandom(ConsoleKey.Enter, WowProcessInput.DEFAULT_PRESS_MS, token);
            token.WaitHandle.WaitOne(delayMs);
            EnsureChatClosed(windowSampleBeforeClose);
        }

        /// <summary>
        /// How long to wait for the addon to notice the chat edits and answer with new ones before treating their absence as a closed chat.
        /// </summary>
        public const int CHAT_CLOSE_CHECK_MS = 400;

        /// <summary>
        /// When the addon has published a new sample after the close Enter and the chat input is still visible, the input is cancelled
        /// with Escape. Escape is pressed only when the game-menu window is not shown, so that it never opens it.
        /// </summary>
        private void EnsureChatClosed(long windowSampleBeforeClose)
        {
            if (bits == null)
                return;

            token.WaitHandle.WaitOne(CHAT_CLOSE_CHECK_MS);
            // Nothing is done when no newer sample arrived (the chat state would be stale), when
            // the chat is closed, or when the game menu is shown.
            if (bits.Sample <= windowSampleBeforeClose || !bits.ChatInputIsVisible() || bits.GameMenuWindowShown())
                return;

            logger.LogWarning("После команды поле чата осталось открытым, отменяю ввод");
            input.PressRandom(ConsoleKey.Escape, WowProcessInput.DEFAULT_PRESS_MS, token);
        }
    }
}
