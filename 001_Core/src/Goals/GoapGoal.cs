/*
 * Base for goals: it holds precondition and effect maps, a cost, bound keys and an event, and it
 * counts repeated failures so that a goal can be held back for a minute. The constructor turns the
 * class name into a spaced English name and then into a Russian display name. Names starting with
 * Follow get a title built from a guide file name by RouteTitle. Subclasses override CanRun,
 * OnEnter, Update, OnExit and IsFinished, and register conditions through AddPrecondition and
 * AddEffect.
 */
using System.Text.RegularExpressions;
using Core.GOAP;

namespace Core.Goals;

public abstract partial class GoapGoal
{
    private int consecutiveFailures;
    public Dictionary<GoapKey, bool> Preconditions { get; } = [];
    public Dictionary<GoapKey, bool> Effects { get; } = [];
    public abstract float Cost { get; }

    /// <summary>
    /// Setting exactly one key replaces DisplayName with the key's name and bound key, as in Name
    /// [Key]; any other length leaves the name as it is.
    /// </summary>
    public KeyAction[] Keys
    {
        get => keys;
        protected set
        {
            keys = value;

            if (keys.Length == 1)
            {
                DisplayName = keys[0].Name + " [" + keys[0].Key + "]";
            }
        }
    }
    private KeyAction[] keys = Array.Empty<KeyAction>();

    public event Action<GoapEventArgs>? GoapEvent;

    public string Name { get; }
    public string DisplayName { get; protected set; }
    public virtual bool IsFinished => false;
    internal DateTime RetryAfter { get; set; }

    /// <summary>
    /// Each third consecutive failure resets the counter and sets RetryAfter to one minute after
    /// now. RecordSuccessfulUpdate clears the count, so only failures with no success between them
    /// add up.
    /// </summary>
    internal void RecordFailure(DateTime now)
    {
        if (++consecutiveFailures >= 3)
        {
            consecutiveFailures = 0;
            RetryAfter = now.AddMinutes(1);
        }
    }

    internal void RecordSuccessfulUpdate()
    {
        consecutiveFailures = 0;
    }

    /// <summary>
    /// Example: AdhocNPCGoal becomes AdhocNPC, then " Adhoc N P C" with a space before each
    /// capital. Name keeps that leading space, so it is trimmed before the lookup. A name that is
    /// empty once Goal is removed throws at friendly[0].
    /// </summary>
    protected GoapGoal(string name)
    {
        string withoutGoal = name.Replace("Goal", "");
        string friendly = RegexGoalName().Replace(withoutGoal, m => $" {m.Value.ToUpperInvariant()}");
        Name = friendly[0].ToString().ToUpper() + friendly[1..];
        DisplayName = RussianName(Name.Trim());
    }

    /// <summary>
    /// Имена целей — чтобы было видно, что бот делает. Неизвестное имя цели остаётся английским.
    /// </summary>
    static string RussianName(string name)
    {
        // The rest of a Follow name is treated as a guide file name.
        if (name.StartsWith(FOLLOW_PREFIX, StringComparison.Ordinal))
        {
            return "Маршрут: " + RouteTitle(name[FOLLOW_PREFIX.Length..]);
        }

        // Unlisted names pass through unchanged; "Adhoc N P C" is the constructor's spaced form of
        // AdhocNPC.
        return name switch
        {
            "Combat" => "Бой",
            "Find Threat" => "Ищет, кто бьёт",
            "Approach Target" => "Подходит к цели",
            "Pull Target" => "Нападает",
            "Loot" => "Лутает",
            "Skinning" => "Снимает шкуру",
            "Consume Corpse" => "Обыскивает труп",
            "Corpse Consumed" => "Труп обыскан",
            "Walk To Corpse" => "Бежит к телу",
            "Flee" => "Убегает",
            "Wait" or "Conditional Wait" => "Ждёт",
            "Wait For Gathering" => "Ждёт сбора",
            "Mail" => "Почта",
            "Follow Guide" => "Идёт по гайду",
            "Wrong Zone" => "Не та зона",
            "Blacklist Target" => "Цель пропущена",
            "Dismount Sub" => "Спешивается",
            "Adhoc N P C" or "Adhoc NPC" => "Идёт к NPC",
            "Adhoc" => "Баффы и лечение",
            "Parallel" => "Ест и пьёт",
            "Fishing" => "Рыбачит",
            "Battleground" => "Поле боя",
            "Target Pet Target" => "Берёт цель питомца",
            "Target Focus Target" => "Берёт цель фокуса",
            "Null" => "Думает",
            "Assist Focus" => "Помогает фокусу",
            "Follow Focus" => "Идёт за фокусом",
            _ => name
        };
    }

    const string FOLLOW_PREFIX = "Follow ";

    /// <summary>
    /// Маршрут гайда: номер, зона и флаги, раскодированные в человеческий вид, иначе
    /// оператор видит имя файла целиком.
    /// </summary>
    public static string RouteTitle(string file)
    {
        // Collapses whitespace runs, joins "_ " into "_", trims, then splits on underscores,
        // dropping empty parts: "12_ Zone_vein_gm" gives [12, Zone, vein, gm].
        var parts = RegexSpaces().Replace(file, " ").Replace("_ ", "_").Trim()
            .Split(['_'], StringSplitOptions.RemoveEmptyEntries);

        // Without a numeric first part followed by a zone, the input is returned only trimmed,
        // with its inner whitespace kept.
        if (parts.Length < 2 || !int.TryParse(parts[0], out _))
        {
            return file.Trim();
        }

        var zone = ZoneNamesRu.Ru(parts[1]);
        var flags = new List<string>();
        // The codes gm and sel are dropped, the four known codes are translated, and any other
        // part is kept verbatim.
        foreach (var f in parts[2..])
        {
            switch (f)
            {
                case "gm":
                    continue;
                case "sel":
                    continue;
                case "vein":
                    flags.Add("руда");
                    continue;
                case "herb":
                    flags.Add("травы");
                    continue;
                case "both":
                    flags.Add("руда и травы");
                    continue;
                case "pools":
                    flags.Add("лунки");
                    continue;
            }

            flags.Add(f);
        }

        // [12, Zone, vein, x] gives the translated zone, then " · руда, x"; with no flags only the
        // zone is returned, and the number is never shown.
        return flags.Count == 0 ? zone : $"{zone} · {string.Join(", ", flags)}";
    }

    public void SendGoapEvent(GoapEventArgs e) => GoapEvent?.Invoke(e);

    public virtual bool CanRun()
    {
        return true;
    }
    public virtual void OnEnter()
    { }
    public virtual void OnExit()
    { }
    public virtual void Update()
    { }

    protected void AddPrecondition(GoapKey key, bool value)
    {
        Preconditions[key] = value;
    }
    protected void AddEffect(GoapKey key, bool value)
    {
        Effects[key] = value;
    }

    [GeneratedRegex(@"\p{Lu}")]
    private static partial Regex RegexGoalName();

    [GeneratedRegex(@"\s+")]
    private static partial Regex RegexSpaces();
}
