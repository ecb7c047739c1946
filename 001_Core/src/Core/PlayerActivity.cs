namespace Core;

/// <summary>What the character is doing, in one line for the status cards.</summary>
public static class PlayerActivity
{
    public static string Describe(IBotController bot)
    {
        if (!bot.IsBotActive) return "Бот остановлен";
        Mode? mode = bot.ClassConfig?.Mode;
        // The guide's own step says more than the mode while the addon keeps reporting it.
        if (mode == Mode.Guide && GuideStep.IsFresh)
            return GuideStep.QuestId > 0
                ? $"Идёт по гайду: шаг {GuideStep.Index}, задание #{GuideStep.QuestId}"
                : $"Идёт по гайду: шаг {GuideStep.Index}";
        return mode switch
        {
            Mode.Guide => "Прокачка по гайду: ждёт шаг от аддона",
            Mode.AutoGather => "Собирает руду и травы",
            Mode.AttendedGather => "Ведёт по маршруту сбора",
            Mode.Fish => "Рыбачит",
            Mode.Battleground => "Поле боя",
            Mode.AssistFocus => "Помогает фокусу",
            Mode.MillAndSell or Mode.MillAndSellBuyNewMaterials => "Толчёт травы и продаёт",
            Mode.Disenchant => "Распыляет вещи",
            _ => "Работает",
        };
    }
}
