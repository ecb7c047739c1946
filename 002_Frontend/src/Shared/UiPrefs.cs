using System.IO;
using System.Text.Json;

namespace Frontend.Shared
{
    /// <summary>
    /// Interface preferences kept beside the program in ui_prefs.json: the chosen language
    /// (read through <see cref="Loc"/>) and the developer menu.
    /// </summary>
    public static class UiPrefs
    {
        public const string FILE_NAME = "ui_prefs.json";

        public static string FilePath { get; set; } = Path.Join(AppContext.BaseDirectory, FILE_NAME);

        public static event Action? Changed;

        /// <summary>
        /// Read from the file on every access; nothing is cached.
        /// </summary>
        public static bool DevMode => Load().DevMode;

        public static void SetDevMode(bool on)
        {
            var prefs = Load();
            // An unchanged value causes no write and raises no Changed.
            if (prefs.DevMode == on) return;
            // Keeps the language exactly as read.
            Save(prefs with { DevMode = on });
            Changed?.Invoke();
        }

        internal sealed record Prefs(string? Language, bool DevMode);

        internal static Prefs Load()
        {
            // A missing, unreadable or malformed file, or the JSON null, gives the defaults: no
            // language and the developer menu off. Other exceptions still propagate.
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<Prefs>(File.ReadAllText(FilePath)) ?? new(null, false);
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }
            return new(null, false);
        }

        internal static void Save(Prefs prefs) => File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
    }
}
