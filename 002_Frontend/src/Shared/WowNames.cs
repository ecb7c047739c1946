using Core;

namespace Frontend.Shared
{
    /// <summary>Game names as the interface shows them, in the chosen language.</summary>
    public static class WowNames
    {
        /// <summary>A zone name from the map data or a route file name, in Russian unless English is chosen.</summary>
        public static string Zone(string raw) => Loc.IsEnglish ? raw : ZoneNamesRu.Ru(raw);
    }
}
