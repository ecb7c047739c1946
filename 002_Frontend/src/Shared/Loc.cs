using System.Collections.Frozen;
using System.Text.Json;

namespace Frontend.Shared
{
    /// <summary>
    /// The interface language. Texts are written in Russian; <see cref="T"/> looks the English
    /// text up in Loc.en.json while English is chosen and falls back to the Russian text.
    /// </summary>
    public static class Loc
    {
        private static readonly Lazy<FrozenDictionary<string, string>> english = new(ReadEnglish);

        public static event Action? Changed;

        /// <summary>True once a language has been picked; until then the picker replaces the UI.</summary>
        public static bool Chosen => UiPrefs.Load().Language is "ru" or "en";

        public static bool IsEnglish => UiPrefs.Load().Language == "en";

        public static void Set(string lang)
        {
            UiPrefs.Save(UiPrefs.Load() with { Language = lang });
            Changed?.Invoke();
        }

        public static string T(string ruText)
            => IsEnglish && english.Value.TryGetValue(ruText, out var en) ? en : ruText;

        private static FrozenDictionary<string, string> ReadEnglish()
        {
            using var stream = typeof(Loc).Assembly.GetManifestResourceStream("Frontend.Shared.Loc.en.json");
            return stream == null
                ? FrozenDictionary<string, string>.Empty
                : (JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? []).ToFrozenDictionary();
        }
    }
}
