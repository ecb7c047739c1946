using Microsoft.Extensions.Logging;

namespace Core;

/// <summary>
/// The unattended bot's settings (<see cref="AutomationSettings"/>) for the whole program: read
/// once, shared with the Telegram notices, and written back when a page changes them.
/// </summary>
public sealed class AutomationGuard
{
    public AutomationSettings Settings { get; private set; }

    public AutomationGuard(ILogger<AutomationGuard> logger)
    {
        Settings = AutomationSettings.Load(logger);
        TelegramNotifier.Settings = Settings;
    }

    public void Save(AutomationSettings settings)
    {
        settings.Save();
        Settings = settings;
        TelegramNotifier.Settings = settings;
    }
}
