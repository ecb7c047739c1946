namespace Core;

// The ForeCast add-on states which action-bar button the rotation advises pressing next. The decision arrives either on the public
// ForeCast channel or as a body piggybacked on the hidden TILTRotation chat message, whichever arrives first for the same decision.
public static class ForeCastCue
{
    public const string PREFIX = "F ";
    public const int STALE_MS = 3000;     // add-on republishes once per second
    public const int PRESENT_MS = 120_000; // add-on heartbeat; confirms install/online state without implying fresh decision

    static int button;                  // action-bar slot 1..12, 0 = no decision
    static bool press;                  // ability is ready now; press the button now
    static bool embedded;               // decision arrived embedded in chat instead of on the public channel
    static DateTime updated, lastSeen, waitingSince;
    public static bool KeyBound { get; private set; } // the add-on knows the ability's key binding
    // A pressable signal, not a request: the controller gates and fires it only while Ctrl is held. Reading the same cached
    // decision every cycle while Ctrl is held makes the press repeat back to back, firing as fast as the client accepts input.
    public static bool HasTimelyDecision => HasTimelyDecisionAt(DateTime.UtcNow);

    // Testable freshness rule: live means the current decision is fresh and either pressable now or waiting for less than STALE_MS.
    internal static bool HasTimelyDecisionAt(DateTime now) => button > 0 && (now - updated).TotalMilliseconds < STALE_MS
        && (press || (now - waitingSince).TotalMilliseconds < STALE_MS);
    public static bool Present => (DateTime.UtcNow - lastSeen).TotalMilliseconds < PRESENT_MS;
    // Add-on installed and announced itself in this session (informational status; requires the add-on to support the heartbeat).
    public static bool Installed => lastSeen != default;
    public static int PressNow => press && button > 0 && (DateTime.UtcNow - updated).TotalMilliseconds < STALE_MS ? button : 0;
    // "ForeCastClick1" on the public channel, "TILTRotationClick1" when the decision arrived embedded in chat.
    public static string ClickCommand(int index) => $"/click {(embedded ? "TILTRotationClick" : "ForeCastClick")}{index} LeftButton 1";

    // Decoding of F payloads shared by the public channel and the piggyback.
    public static void Receive(string text)
    {
        if (!text.StartsWith(PREFIX, StringComparison.Ordinal)) return;

        string body = text.Substring(PREFIX.Length);
        // Set before validation, so a malformed record still counts as an update; with button
        // cleared it never reads as timely.
        updated = DateTime.UtcNow;
        // Cleared up front so that any rejected record also drops the binding flag.
        KeyBound = false;
        int sep = body.IndexOf('|');

        // A missing or leading '|' fails here, so "F |R" or "F 3" clears the decision.
        if (sep <= 0 || !int.TryParse(body.AsSpan(0, sep), out int b))
        {
            button = 0;
            waitingSince = default;
            press = false;
            return;
        }

        ReadOnlySpan<char> tail = body.AsSpan(sep + 1);
        // Only "R|K" and "W|K" mark the binding as known, and only for slots 1..12.
        bool keyBound = b is >= 1 and <= 12 && (tail.SequenceEqual("R|K".AsSpan()) || tail.SequenceEqual("W|K".AsSpan()));
        bool wellFormed = b >= 1 && (keyBound || tail.SequenceEqual("R".AsSpan()) || tail.SequenceEqual("W".AsSpan())
            || tail.SequenceEqual("R|T".AsSpan()) || tail.SequenceEqual("W|T".AsSpan()));

        if (!wellFormed)
        {
            button = 0;
            waitingSince = default;
            press = false;
            return;
        }

        button = b;
        KeyBound = keyBound;
        // "|K" and "|T" forms arrive embedded, so ClickCommand switches to the TILTRotationClick
        // buttons.
        embedded = keyBound || tail.SequenceEqual("R|T".AsSpan()) || tail.SequenceEqual("W|T".AsSpan());
        // Only the R forms press now. The W forms wait.
        press = tail.SequenceEqual("R|K".AsSpan()) || tail.SequenceEqual("R".AsSpan()) || tail.SequenceEqual("R|T".AsSpan());

        // waitingSince keeps the first W of an unbroken run. With W records at 0, 1, 2 and 3 s,
        // the decision stops being timely at 3 s even though updated is fresh.
        if (press)
            waitingSince = default;
        else if (waitingSince == default)
            waitingSince = updated;

        // Only well-formed records count toward Present. Rejected ones returned earlier.
        lastSeen = updated;
    }
}
