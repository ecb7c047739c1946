namespace Core;

// Guide handoff from the add-on: "M Name|Name|..." level-appropriate creature names and "N Name" the current interaction target.
public static class GuideMobs
{
    public const string PREFIX = "M ";
    public const int STALE_MS = 5 * 60 * 1000; // add-on republishes on level/socket/event, so a long-lived window is correct
    public const string NEAR_PREFIX = "N ";
    public const int NEAR_STALE_MS = 7000; // the add-on publishes on ~1 s ticks; this rides out a couple of missed ones
    static string[] names = [];
    static DateTime updated;
    static string? nearName;
    static DateTime nearUpdated;

    /// <summary>
    /// Clear resets updated to default, which makes Known false until the next M record.
    /// </summary>
    public static bool Known => (DateTime.UtcNow - updated).TotalMilliseconds < STALE_MS;

    /// <summary>
    /// NearSupported is left set, since it describes the add-on build rather than the data.
    /// </summary>
    public static void Clear()
    {
        names = [];
        updated = default;
        nearName = null;
        nearUpdated = default;
    }

    /// <summary>
    /// Distinct runs after translation, so two raw names with the same translation collapse to one.
    /// </summary>
    public static string[] Names => Known
        ? [.. names.Select(n => LocalizedCreatureNames.Translate(n) ?? n).Distinct()] // localize on read: covers old add-on payloads and locale switches
        : [];

    // Creature names delimited `|`; entries with corrupted encoding, `;` or digits are skipped as malformed.
    public static void Receive(string text)
    {
        if (text.StartsWith(NEAR_PREFIX, StringComparison.Ordinal))
        {
            ReceiveNear(text[NEAR_PREFIX.Length..]);
            return;
        }

        if (!text.StartsWith(PREFIX, StringComparison.Ordinal)) return;

        // A clean but empty "M " record still replaces the list and refreshes Known.
        var parsed = text[PREFIX.Length..].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(n => !n.Contains('�') && !n.Contains(';') && !n.Any(char.IsDigit)).ToArray();

        // A corrupted record that leaves nothing usable must not replace the good data kept so far.
        if (parsed.Length == 0 && text.Contains('�')) return;

        Array.Reverse(parsed); // SavedVariables order is oldest first; the add-on builds the list farthest-first
        names = parsed;
        updated = DateTime.UtcNow;
    }

    // An empty N record clears the target.
    static void ReceiveNear(string body)
    {
        // Set even for a corrupted record, because any N record proves support.
        NearSupported = true;

        if (body.Contains('�')) return; // corrupted encoding, keep the last value

        int sep = body.IndexOf('|');
        // Only text before the first '|' is used. "N Wolf|x" yields "Wolf".
        string name = (sep >= 0 ? body[..sep] : body).Trim();
        nearName = name.Length > 0 ? name : null;
        nearUpdated = DateTime.UtcNow;
    }

    // true once this session received an N record: the add-on build is current enough to name the guide's live target.
    public static bool NearSupported { get; private set; }

    // Current target's name announced by the local add-on, or null when none is fresh.
    public static string? Near => nearName is not null && (DateTime.UtcNow - nearUpdated).TotalMilliseconds < NEAR_STALE_MS ? nearName : null;
}
