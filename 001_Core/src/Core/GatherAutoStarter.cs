using Newtonsoft.Json.Linq;

namespace Core;

/// <summary>
/// One-button start (the part the leveling page uses): copies the base profile of the guide from the
/// class folder to <c>class/_auto</c>, loads it and starts the bot.
/// </summary>
public sealed class GatherAutoStarter(BotController bot, DataConfig dataConfig)
{
    public const string AUTO_FOLDER = "_auto";
    public const string GUIDE_PROFILE = "Guide.json";

    /// <summary>What to show after the route was selected in the game: the start or why it failed.</summary>
    public string StartGuide()
    {
        string basePath = Path.Join(dataConfig.Class, GUIDE_PROFILE);
        if (!File.Exists(basePath)) return $"Нет базового профиля {GUIDE_PROFILE}.";

        Directory.CreateDirectory(Path.Join(dataConfig.Class, AUTO_FOLDER));
        string file = Path.Join(AUTO_FOLDER, "guide.json");
        File.WriteAllText(Path.Join(dataConfig.Class, file), JObject.Parse(File.ReadAllText(basePath)).ToString());

        bot.LoadClassProfile(file);
        if (!bot.IsBotActive)
            bot.ToggleBotStatus(false);
        return bot.IsBotActive ? "Маршрут выбран, бот запущен." : "Бот не запустился - смотрите журнал.";
    }
}
