using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using JsonFormatting = Newtonsoft.Json.Formatting;

namespace Core;

/// <summary>
/// Настройки пакетного бота: всё, что нужно, чтобы Core крутился без человека за монитором.
/// Живёт рядом с exe в automation_settings.json.
/// </summary>
public sealed class AutomationSettings
{
    /// <summary>
    /// LogCollector lists this name among the settings it archives, so renaming the file changes
    /// what a collected journal contains.
    /// </summary>
    public const string FILE_NAME = "automation_settings.json";

    /// <summary>
    /// Resolved against the executable's folder, not the working directory, so the file is found
    /// whatever folder the program is started from.
    /// </summary>
    public static string FilePath => Path.Join(AppContext.BaseDirectory, FILE_NAME);

    // Значения по умолчанию живут у свойств ниже: отсутствующие в файле ключи
    // берут инициализатор.
    public static AutomationSettings Load(ILogger logger)
    {
        // Any read or parse failure, including malformed JSON, only logs a warning and falls back
        // to defaults, so a broken file never blocks start-up.
        try
        {
            // A file holding just the JSON literal null deserializes to null, hence the fallback.
            if (File.Exists(FilePath))
                return JsonConvert.DeserializeObject<AutomationSettings>(File.ReadAllText(FilePath))
                    ?? new AutomationSettings();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not read {File}, using defaults", FILE_NAME);
        }

        return new AutomationSettings();
    }

    /// <summary>
    /// Rewrites the whole file as indented UTF-8 without a byte order mark.
    /// </summary>
    public void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, JsonFormatting.Indented), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

    /// <summary>Время как в поле окна: '2:30' и '02:30' обе читаемы.</summary>
    public static bool TryParseTime(string text, out TimeSpan time)
        => TimeSpan.TryParseExact(text, @"hh\:mm", null, out time)
            || TimeSpan.TryParseExact(text, @"h\:mm", null, out time);

    /// <summary>
    /// Свой бот Telegram: токен и чат. Заполнены оба — оповещения идут через него,
    /// иначе через общий релей.
    /// </summary>
    public string TelegramToken { get; set; } = string.Empty;

    /// <summary>Чат владельца, куда бот шлёт оповещения.</summary>
    public string TelegramChatId { get; set; } = string.Empty;

    public bool TgStop { get; set; } = true;

    public bool TgDeath { get; set; } = true;

    public bool TgWhisper { get; set; } = true;

    public bool TgLevel { get; set; } = true;

    public bool TgBattleground { get; set; } = true;

    public string WhisperReply { get; set; } = ")";

    public int NoProgressMinutes { get; set; } = 10;

    public bool SkinMobs { get; set; } = true;

    public bool LootMobsWhileGathering { get; set; } = true;

    public int MaxDeaths { get; set; } = 5;

    public int MicroPauseEveryMinutes { get; set; } = 20;

    public int MicroPauseMinSeconds { get; set; } = 15;

    public int MicroPauseMaxSeconds { get; set; } = 60;

    public int BreakMinMinutes { get; set; } = 5;

    public int BreakMaxMinutes { get; set; } = 15;

    /// Ник получателя общей почты.
    public string MailRecipient { get; set; } = string.Empty;

    /// <summary>Ник получателя материала грайнда.</summary>
    public string LevelingMaterialRecipient { get; set; } = string.Empty;

    public int LevelingMailQuality { get; set; } = 1;

    /// <summary>
    /// Starts as an empty array, so a file that lacks this key leaves it non-null.
    /// </summary>
    public int[] LevelingMailExcludedItems { get; set; } = [];

    public bool AutoLevelingMaterialMail { get; set; } = true;

    public int MailKeepCopper { get; set; } = 10000;

    public int StopAfterNodes { get; set; }

    public int StopAtLevel { get; set; }

    public int SellFreeSlots { get; set; }

    public int RepairDurability { get; set; }

    public int FoodHealth { get; set; }

    public int DrinkMana { get; set; }

    public int BgQueue { get; set; }

    public bool StopOnWhisper { get; set; }

    public int FleeHealth { get; set; }

    public int MaxSessionMinutes { get; set; }

    public bool BankWhenBagsFull { get; set; }

    public bool AuctionSell { get; set; }

    /// <summary>
    /// Auction selling applies only in the two gathering modes and fishing, even when AuctionSell
    /// is on.
    /// </summary>
    public bool AuctionEnabledFor(Mode mode)
        => AuctionSell && mode is Mode.AttendedGather or Mode.AutoGather or Mode.Fish;

    public int BreakEveryMinutes { get; set; }

    public bool LogoutOnStop { get; set; }

    public bool MailSend { get; set; }

    public bool ScheduleEnabled { get; set; }

    public AutoStartKind ScheduleKind { get; set; }

    public GatherChoice ScheduleGatherChoice { get; set; }

    /// <summary>
    /// Kept as text; TryParseTime accepts both "10:00" and "9:00".
    /// </summary>
    public string ScheduleStart { get; set; } = "10:00";

    public string ScheduleStop { get; set; } = "14:00";

    public int ScheduleDays { get; set; } = 127;

    public int ScheduleRandomMinutes { get; set; } = 30;
}
