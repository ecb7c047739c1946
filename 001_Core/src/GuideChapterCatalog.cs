using System.IO;
using System.Text.RegularExpressions;

namespace Core;

// Guides catalog cached by the add-on. It supplies chapter identity and type without relying on mutable order numbers.
public sealed partial class GuideChapterCatalog
{
    public sealed record Chapter(uint Id, string Group, string Name, int Level);

    public List<Chapter> Chapters { get; } = [];
    public Dictionary<int, string> QuestNames { get; } = [];

    // Guides caches in every character's SavedVariables are merged, newest first.
    public static GuideChapterCatalog Read(AddonConfigurator addon, PlayerReader player)
    {
        var catalog = new GuideChapterCatalog();
        // Three levels above FinalAddonPath is taken as the game root.
        // Without a game FinalAddonPath is empty: that is no game folder, as GetParent("") would throw.
        var wow = string.IsNullOrEmpty(addon.FinalAddonPath) ? null : Directory.GetParent(addon.FinalAddonPath)?.Parent?.Parent;
        if (wow is null) return catalog;

        var accounts = Path.Combine(wow.FullName, "WTF", "Account");
        if (!Directory.Exists(accounts)) return catalog;

        // An IO or access failure partway through keeps the chapters and quest names merged so
        // far.
        try
        {
            var seen = new HashSet<uint>();
            // Newest file first, so seen and TryAdd let the newest cache win duplicate chapter ids
            // and quest ids.
            foreach (var file in Directory.EnumerateFiles(accounts, addon.Config.Title + ".lua", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc))
            {
                if (Path.GetRelativePath(accounts, file).Split(Path.DirectorySeparatorChar).Length == 5) // ACCOUNT/REALM/CHAR/SavedVariables/file yields five parts.
                    catalog.ReadCache(file, player.Faction.ToString(), player.Class.ToString(), seen);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        return catalog;
    }

    void ReadCache(string file, string faction, string playerClass, HashSet<uint> seen)
    {
        string section = "";
        int skipped = 0;
        Dictionary<string, string>? row = null;

        foreach (string raw in File.ReadLines(file))
        {
            string line = raw.Trim();

            if (line == "[\"guideMetaData\"] = {")
            {
                section = "guides";
                continue;
            }

            if (line == "[\"questNameCache\"] = {")
            {
                section = "quests";
                continue;
            }

            if (section.Length == 0) continue;

            // Inside an open row, each nested table raises the skip depth. Each following "},"
            // lowers it until the row's own fields resume.
            if (section == "guides" && row is not null && line.EndsWith(" = {", StringComparison.Ordinal))
            {
                skipped++; // Nested guide data must not be mistaken for a catalog row.
                continue;
            }

            if (skipped > 0)
            {
                if (line == "},") skipped--;
                continue;
            }

            // A "}," with no open row ends the section. Any later lines are ignored until another
            // section header appears.
            if (line == "},")
            {
                if (row is null)
                    section = ""; // Section closed.
                else
                {
                    AddChapter(row, faction, playerClass, seen);
                    row = null;
                }
                continue;
            }

            if (section == "quests")
            {
                var match = QuestEntry().Match(line);
                if (match.Success && int.TryParse(match.Groups[1].Value, out int questId))
                    QuestNames.TryAdd(questId, match.Groups[2].Value);
                continue;
            }

            // Outside a row, an opening table starts a new chapter row.
            if (line.EndsWith(" = {", StringComparison.Ordinal))
            {
                row = [];
                continue;
            }

            if (row is null) continue;

            var field = Field().Match(line);
            if (field.Success)
                row[field.Groups[1].Value] = field.Groups[2].Value.Trim('"'); // Numbers stay bare, strings are quoted.
        }
    }

    void AddChapter(Dictionary<string, string> row, string faction, string playerClass, HashSet<uint> seen)
    {
        string name = row.GetValueOrDefault("name", "");
        var range = Range().Match(name);
        string enabled = row.GetValueOrDefault("enabledFor", "");

        // seen.Add comes last, so a row rejected by the other filters does not claim its id.
        if (!range.Success || !row.ContainsKey("forever") || row.ContainsKey("farm") || // Only leveling story chapters.
            (enabled.Contains("Horde") && faction == "Alliance") || (enabled.Contains("Alliance") && faction == "Horde") ||
            (enabled.Contains("Mage") && playerClass != "Mage") || // Class-restricted sections apply only to their class.
            !uint.TryParse(row.GetValueOrDefault("guideId"), out uint id) || !seen.Add(id))
            return;

        // The add-on's TILT prefix is dropped for display.
        string group = row.GetValueOrDefault("subgroup", row.GetValueOrDefault("group", "")).Replace("TILT ", "");
        // Level is the lower bound of the name's range. "10-20 Elwynn" gives 10.
        Chapters.Add(new Chapter(id, group, row.GetValueOrDefault("displayname", name), int.Parse(range.Groups[1].Value)));
    }

    [GeneratedRegex(@"^\[(\d+)\] = ""(.*)"",$")] private static partial Regex QuestEntry();

    // Fields are `["name"] = value`.
    [GeneratedRegex(@"^\[""(\w+)""\] = (.*),$")] private static partial Regex Field();

    /// <summary>
    /// Accepts a hyphen or an en dash, with optional spaces, at the very start of the name.
    /// </summary>
    [GeneratedRegex(@"^(\d+)\s*[-–]\s*\d+")] private static partial Regex Range();
}
