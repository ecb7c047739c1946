/*
 * Builds the list of key bindings the bot's macro relies on and reports which of them the WoW
 * client lacks. Required assembles Need records: fixed target, interact and follow bindings, four
 * bot-button clicks, optional pet bindings, twelve F-key slots on bar 1 and ten numpad slots on
 * bar 2. KeyNames turns the configured interact key into a UI label and a bindings-file key.
 * Missing checks each Need against the reader's primary and secondary bindings and against the
 * commands in the bindings file, with a stricter key-exact rule for the interact binding.
 */
using SharedLib;

namespace Core;

/// <summary>
/// Проверка, что в клиенте WoW есть все бинды, которые BG-бот генерирует в своём макросе.
/// Чтение — KeyBindingsReader; эта часть — какие команды (BindingID) должны быть заняты
/// в режиме BG-ботов и как их обозначить в WoW.
/// </summary>
public static class BindingCheck
{
    // Кнопка интеракта по умолчанию: ALT-HOME.
    public const string DEFAULT_INTERACT_SHOWN = "Alt+Home";
    public const string DEFAULT_INTERACT_WOW = "ALT-HOME";

    public static string MacroButton(string addonTitle) => addonTitle + "Macro";

    /// <summary>
    /// Бинды, нужные бот-окружению. Альтернативный BindingID (Alt) считается покрытием.
    /// </summary>
    public static List<Need> Required(string interactKey, string addonTitle, bool petClass = true)
    {
        // With addonTitle "X", this prefix is "CLICK XMacro:", so the stop-attack entry's command
        // becomes "CLICK XMacro:stopattack".
        var btn = "CLICK " + MacroButton(addonTitle) + ":";
        // A blank or whitespace interact key falls back to the Alt+Home / ALT-HOME pair; any other
        // value goes through KeyNames.
        var (shown, wow) = string.IsNullOrWhiteSpace(interactKey)
            ? (DEFAULT_INTERACT_SHOWN, DEFAULT_INTERACT_WOW)
            : KeyNames(interactKey);
        // The TARGETPARTYMEMBER1 entry names TARGETFOCUS as its Alt, so in Missing a binding for
        // either ID satisfies it.
        var needs = new List<Need>
        {
            new(BindingID.INTERACTTARGET, shown, wow, "INTERACTTARGET", "Взаимодействие с целью", "Interact with target"),
            new(BindingID.INTERACTMOUSEOVER, "Alt+End", "ALT-END", "INTERACTMOUSEOVER", "Взаимодействие с объектом под курсором", "Interact with mouseover"),
            new(BindingID.TARGETNEARESTENEMY, "Tab", "TAB", "TARGETNEARESTENEMY", "Ближайший противник", "Target nearest enemy"),
            new(BindingID.TARGETLASTTARGET, "G", "G", "TARGETLASTTARGET", "Предыдущая цель", "Target last target"),
            new(BindingID.FOLLOWTARGET, "Alt+PageDown", "ALT-PAGEDOWN", "FOLLOWTARGET", "Следовать за целью", "Follow target"),
            new(BindingID.TARGETPARTYMEMBER1, "Alt+PageUp", "ALT-PAGEUP", "TARGETPARTYMEMBER1", "Выбрать участника группы 1", "Target party member 1", BindingID.TARGETFOCUS),
            new(BindingID.CUSTOM_STOPATTACK, "Alt+Delete", "ALT-DELETE", btn + "stopattack", "Кнопка бота: стоп атаки", "Bot button: stop attack"),
            new(BindingID.CUSTOM_CLEARTARGET, "Alt+Insert", "ALT-INSERT", btn + "cleartarget", "Кнопка бота: сброс цели", "Bot button: clear target"),
            new(BindingID.CUSTOM_CONFIG, "Shift+PageUp", "SHIFT-PAGEUP", btn + "config", "Кнопка бота: настройка", "Bot button: setup"),
            new(BindingID.CUSTOM_FLUSH, "Shift+PageDown", "SHIFT-PAGEDOWN", btn + "flush", "Кнопка бота: сброс данных", "Bot button: flush"),
        };
        if (petClass)
        {
            needs.Add(new Need(BindingID.TARGETPET, "Num *", "NUMPADMULTIPLY", "TARGETPET", "Выбрать питомца", "Target pet"));
            needs.Add(new Need(BindingID.PETATTACK, "Num -", "NUMPADMINUS", "PETATTACK", "Атака питомца", "Pet attack"));
        }
        // This relies on the bar-1 BindingID values being consecutive: i = 3 gives
        // MULTIACTIONBAR1BUTTON1 + 2 with key F3.
        for (var i = 1; i <= 12; i++)
            needs.Add(new Need(BindingID.MULTIACTIONBAR1BUTTON1 + (i - 1), $"F{i}", $"F{i}", $"MULTIACTIONBAR1BUTTON{i}", $"Нижняя левая панель, кнопка {i}", $"Bottom left bar, button {i}"));
        // i % 10 turns button 10 into the zero key: i = 10 gives "Num 0" / "NUMPAD0", while i =
        // 1..9 give the matching digits.
        for (var i = 1; i <= 10; i++)
            needs.Add(new Need(BindingID.MULTIACTIONBAR2BUTTON1 + (i - 1), $"Num {i % 10}", $"NUMPAD{i % 10}", $"MULTIACTIONBAR2BUTTON{i}", $"Нижняя правая панель, кнопка {i}", $"Bottom right bar, button {i}"));
        return needs;
    }

    /// <summary>
    /// Кнопка интеракта бота → (показ в UI "Alt+Home", запись в файле биндов "ALT-HOME").
    /// Таблица имён кнопок — KeyReader.ConsoleKeyToWoWKey.
    /// </summary>
    public static (string Shown, string Wow) KeyNames(string key)
    {
        var (name, mod) = key.Trim().ParseKeyString();
        var wow = name.Trim().ToUpperInvariant();
        // The name is parsed as a ConsoleKey, ignoring case; when the table has a WoW name for
        // that key, it replaces the upper-cased name.
        if (Enum.TryParse<ConsoleKey>(name, true, out var ck) && KeyReader.ConsoleKeyToWoWKey.TryGetValue(ck, out var ws))
            wow = ws;
        // An empty name, or one with any character that is not an ASCII letter or digit, becomes
        // "F".
        if (wow.Length == 0 || !wow.All(char.IsAsciiLetterOrDigit))
            wow = "F";
        // Only single Shift, Ctrl or Alt values get a file prefix; any other modifier value leaves
        // the file key without one.
        var prefix = mod switch
        {
            ModifierKey.Shift => "SHIFT-",
            ModifierKey.Ctrl => "CTRL-",
            ModifierKey.Alt => "ALT-",
            _ => ""
        };
        // The UI label joins ToPrefix (trailing dashes trimmed) to the key with "+". With no
        // modifier, both forms are the bare key name.
        return (mod == ModifierKey.None ? wow : mod.ToPrefix().TrimEnd('-') + "+" + wow, prefix + wow);
    }

    public static bool HasPet(UnitClass c) => c is UnitClass.Hunter or UnitClass.Warlock;

    /// <summary>
    /// Бинды из Required, которых нет ни в UI-конфиге клиента (KeyBindingsReader), ни в
    /// файле биндов (GameBindingsFile). null — конфиг не прочитан, проверять нечего.
    /// </summary>
    public static List<Need>? Missing(KeyBindingsReader? reader, string interactKey, string addonTitle, bool petClass = true)
    {
        // null means "nothing to check", which differs from an empty list meaning nothing is
        // missing.
        if (reader == null || !reader.IsInitialized)
            return null;

        // Файл биндов — то, что реально освобождает клавишу.
        var inFile = GameBindingsFile.BoundCommands();
        bool interactOk;
        if (string.IsNullOrWhiteSpace(interactKey))
        {
            // With no configured key, any binding of INTERACTTARGET counts.
            interactOk = IsBound(BindingID.INTERACTTARGET);
        }
        else
        {
            // The file form is parsed back into name and modifier. The enum fallback skips names
            // that start with a digit, because Enum.TryParse also accepts numeric strings. If
            // neither lookup succeeds, key stays null and interactOk is false.
            var (name, mod) = KeyNames(interactKey).Wow.ParseKeyString();
            ConsoleKey? key = KeyBindingDefaults.GetByKeyName(name) is { } def
                ? def.ConsoleKey
                : Enum.TryParse<ConsoleKey>(name, true, out var ck) && !char.IsDigit(name[0]) ? ck : null;
            interactOk = key is { } k && (Matches(reader.Bindings, k, mod) || Matches(reader.SecondaryBindings, k, mod));
        }

        bool IsBound(BindingID id)
            => id != BindingID.None && (reader.Bindings.ContainsKey(id) || reader.SecondaryBindings.ContainsKey(id));

        // The interact need is reported only when the client lacks it on the exact key and the
        // file does not bind its command to the same WowKey. Other needs are reported when neither
        // Id nor Alt is bound and the file lacks the command. IsBound rejects None, so a default
        // Alt never counts.
        return [.. Required(interactKey, addonTitle, petClass).Where(n =>
            n.Id == BindingID.INTERACTTARGET
                ? !interactOk && (!inFile.TryGetValue(n.Command, out var s) || s != n.WowKey)
                : !IsBound(n.Id) && !IsBound(n.Alt) && !inFile.ContainsKey(n.Command))];
    }

    private static bool Matches(IReadOnlyDictionary<BindingID, (ConsoleKey Key, ModifierKey Modifiers)> map, ConsoleKey key, ModifierKey mod)
        => map.TryGetValue(BindingID.INTERACTTARGET, out var bound) && bound.Key == key && bound.Modifiers == mod;

    public sealed record Need(BindingID Id, string Key, string WowKey, string Command, string Ru, string En, BindingID Alt = BindingID.None)
    {
        /// <summary>
        /// The range assumes that enum order puts every bar-1 and bar-2 button between these two
        /// bounds.
        /// </summary>
        public bool ActionBar => Id is >= BindingID.MULTIACTIONBAR1BUTTON1 and <= BindingID.MULTIACTIONBAR2BUTTON12;
    }
}
