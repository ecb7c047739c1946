using Core.Session;
using Frontend.Shared;

namespace Frontend.Pages;

[Microsoft.AspNetCore.Components.Route("/History")]
public partial class History
{
    private const int PAGE = 30;

    // Фильтры по режиму. «Все» - без сужения (включая старые записи с сырым
    // значением Mode: AutoGather/AttendedGather/AssistFocus, которые сводятся
    // к «Сбор»/«Помощь» тем же правилом, что ModeOf).
    private static readonly (string? key, string label)[] Filters =
    {
        (null, "Все"),
        ("guide", "Прокачка"),
        ("gather", "Сбор"),
        ("fish", "Рыбалка"),
        ("bg", "Поля боя"),
    };

    private string? filter;

    // Запуск короче этого - обычно проверка настроек и первый запуск: в общей
    // статистике они лишний шум. Скрыты, но их число видно.
    public const int SHORT_RUN_MINUTES = 5;

    // 10000 меди = 1 золото, 100 меди = 1 серебро.
    private const int COPPER_PER_GOLD = 10000;
    private const int COPPER_PER_SILVER = 100;
    private bool showShort;

    private IEnumerable<GrindSession> ByMode
        => filter == null ? sessions : sessions.Where(x => Key(x.Mode) == filter);

    private IEnumerable<GrindSession> Shown
        => showShort ? ByMode : ByMode.Where(x => x.TotalTimeInMinutes >= SHORT_RUN_MINUTES);

    /// <summary>
    /// Counted within the current mode, whether or not short runs are shown.
    /// </summary>
    private int HiddenShort => ByMode.Count(x => x.TotalTimeInMinutes < SHORT_RUN_MINUTES);

    private List<GrindSession> sessions = [];

    private int limit = PAGE;

    private void SetFilter(string? key)
    {
        filter = key;
        // Any change of view returns to the first page.
        limit = PAGE;
    }

    private void ToggleShort()
    {
        showShort = !showShort;
        limit = PAGE;
    }

    /// <summary>Сумма nullable-поля по выбранным запускам (они в меди).</summary>
    private long? SumKnown(Func<GrindSession, long?> pick)
    {
        var v = Shown.Select(pick).Where(v => v != null).Select(v => v!.Value).ToArray();
        // Returns null rather than 0 when no run has the value, so the stat shows a dash.
        return v.Length == 0 ? null : v.Sum();
    }

    private long? SumKnown(Func<GrindSession, int?> pick) => SumKnown(x => (long?)pick(x));

    /// <summary>В час - только по запускам, где знаем числитель (иначе деление
    /// на всё время дало бы 0 у Stop ничего-не-делающего бота).</summary>
    private long? RateKnown(Func<GrindSession, long?> pick)
    {
        var withData = Shown.Where(x => pick(x) != null).ToArray();
        var minutes = withData.Sum(x => x.TotalTimeInMinutes);
        // Only runs that have the value count toward the hours. For example, 1200 copper over 30
        // minutes gives 1200 * 60 / 30 = 2400 per hour. With no such minutes the result is null
        // and shows as a dash.
        return minutes <= 0 ? null : (long)(withData.Sum(x => pick(x)!.Value) * 60d / minutes);
    }

    private long? RateKnown(Func<GrindSession, int?> pick) => RateKnown(x => (long?)pick(x));

    // Опыт в час: весь набранный в выбранных запусках опыт на всё их время.
    private string XpRate()
    {
        var minutes = Shown.Sum(x => x.TotalTimeInMinutes);
        if (minutes <= 0)
            return "—";
        var gained = Shown.Sum(x => x.ExpGetInBotSession);
        // Example: 6000 experience over 90 minutes gives 4000 per hour, shown as "4k".
        return gained > 0 ? Short(gained * 60f / minutes) : "—";
    }

    private static string Result(GrindSession x) => Key(x.Mode) switch
    {
        "gather" => x.Gathered is { } n ? $"{n} {Loc.T("собрано")}" : "—",
        "bg" => x.HonorGained is { } h ? $"{h} {Loc.T("чести")}" : "—",
        _ => "—"
    };

    private string Outcome(GrindSession x) => x.Reason switch
    {
        null or "" => "—",
        "Stopped" => Loc.T("Остановлен"),
        "auto save" => ReferenceEquals(
            x, sessions.FirstOrDefault())
            ? Loc.T("Идёт или закрыт")
            : Loc.T("Закрыт без «Стоп»"),
        _ => x.Reason
    };

    private static string NumOrDash(long? v) => v is { } n ? Short(n) : "—";

    /// <summary>Деньги в основных юнитах, как в меню: 5з 20с.</summary>
    private static string CoinOrDash(long? copper)
    {
        if (copper is not { } c)
            return "—";
        // The sign is split off first so the division and remainder work on a non-negative amount.
        // For example, 52000 copper shows as 5 gold 20 silver, and copper is left out once there
        // is gold.
        var sign = c < 0 ? "-" : "";
        c = Math.Abs(c);
        var g = c / COPPER_PER_GOLD;
        var s = c % COPPER_PER_GOLD / COPPER_PER_SILVER;
        var co = c % COPPER_PER_SILVER;
        return g > 0 ? $"{sign}{g}{Loc.T("з")} {s}{Loc.T("с")}" :
            s > 0 ? $"{sign}{s}{Loc.T("с")} {co}{Loc.T("м")}" : $"{sign}{co}{Loc.T("м")}";
    }

    /// <summary>Ключ фильтра по режиму: сырое значение Mode из записи без
    /// миграции старых JSON (AutoGather/AttendedGather -> «Сбор» и т.п.).</summary>
    private static string Key(string mode) => mode switch
    {
        "Guide" => "guide",
        "AutoGather" or "AttendedGather" => "gather",
        "Fish" => "fish",
        "Battleground" => "bg",
        _ => "other"
    };

    /// <summary>Название и иконка режима по сырому значению Mode. Без миграции
    /// истории: маппинг сводит старые значения к режимам, которые пользователь
    /// узнаёт.</summary>
    private static (string Label, string Icon) ModeOf(string mode) => Key(mode) switch
    {
        "guide" => (Loc.T("Прокачка"), "ti-guide"),
        "gather" => (Loc.T("Сбор"), "ti-ore"),
        "fish" => (Loc.T("Рыбалка"), "ti-fish"),
        "bg" => (Loc.T("Поля боя"), "ti-swords"),
        _ => (mode == "AssistFocus" ? Loc.T("Помощь") : Loc.T("Свой профиль"), "ti-custom")
    };

    private static string When(DateTime t)
    {
        var date = t.Date == DateTime.Today ? Loc.T("сегодня") :
            t.Date == DateTime.Today.AddDays(-1) ? Loc.T("вчера") : t.ToString("dd.MM");
        return $"{date}, {t:HH:mm}";
    }

    /// <summary>
    /// 135 minutes shows as 2 h 15 min. Minutes are padded to two digits.
    /// </summary>
    private static string Duration(int minutes) => minutes >= 60
        ? $"{minutes / 60} {Loc.T("ч")} {minutes % 60:00} {Loc.T("мин")}"
        : $"{minutes} {Loc.T("мин")}";

    private static string Levels(GrindSession s)
        => s.LevelTo > s.LevelFrom ? $"{s.LevelFrom} → {s.LevelTo}" : s.LevelFrom.ToString();

    /// <summary>
    /// 1250 shows as "1.3k" and 999 as "999". Fractions below 1000 are rounded away.
    /// </summary>
    private static string Short(float v) => v >= 1000 ? $"{v / 1000:0.#}k" : $"{v:0}";

    /// <summary>Имя маршрута из файла. Современный файл:
    /// "{level}_{Зона}[_{цель}]_{token}.json".</summary>
    private static string RouteName(string path)
    {
        var name = System.IO.Path.GetFileNameWithoutExtension(path);
        var parts = name.Split('_', StringSplitOptions.RemoveEmptyEntries);
        // Only names with a numeric first part and at least three parts are parsed. Any other name
        // is shown as it stands.
        if (parts.Length >= 3 && int.TryParse(parts[0], out _))
        {
            var zone = WowNames.Zone(parts[1]);
            var goal = string.Join(" ", parts.Skip(2).Where(p =>
                p != "gm" && p != "vein" && p != "herb" && p != "both" && p != "pools"));
            return string.IsNullOrEmpty(goal) ? zone : $"{zone} · {goal}";
        }
        return name;
    }

    protected override async Task OnInitializedAsync()
    {
        var loaded = await grindSessionDAO.LoadAsync();
        // Newest first. Outcome treats the first record as the current run, so this order must
        // hold.
        sessions = loaded.OrderByDescending(s => s.SessionStart).ToList();
    }
}
