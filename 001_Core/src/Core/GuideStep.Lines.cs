namespace Core;

/// <summary>
/// The guide's state from the addon's text lines, one receiver for four first letters:
/// <list type="bullet">
/// <item>"G route|index|questId|flags|departureQuest": the current step, e.g. "G 10-20 Elwynn Forest|34|33|TK|0";
/// flags are one letter each (<see cref="Has"/>).</item>
/// <item>"P chapter|total|Sid name|...": the quests of the active block, S one of R, A, N, S, D.</item>
/// <item>"L token|index|group|name": one block of the list asked for with <see cref="BeginBlockList"/>.</item>
/// <item>"R status": the answer to a route or block selection ("selected", "no-match", "legacy-active", ...).</item>
/// </list>
/// Each line replaces one immutable snapshot, so readers on other threads see whole values.
/// </summary>
public static partial class GuideStep
{
    public const char STEP = 'G', PROGRESS = 'P', BLOCK = 'L', SELECTION = 'R';
    /// <summary>The addon repeats the step every few seconds; older than this and the page stops showing it.</summary>
    public const int FRESH_MS = 15_000;
    /// <summary>After this long without a step line the goals stop acting on it.</summary>
    public const int STALE_MS = 60_000;

    public readonly record struct Quest(string State, string Name, int Id);
    public readonly record struct Block(int Index, string Group, string Name);
    public readonly record struct Selection(DateTime At, string Status);

    private sealed record Step(string Route, int Index, int QuestId, string Flags, int DepartureQuest, DateTime At);

    private static volatile Step? step;
    private static volatile Tuple<string, int, Quest[]> progress = new("", 0, []);
    private static volatile Tuple<int, Block[]> blocks = new(0, []);
    private static Selection selection;
    private static int generation, lastToken;
    private static readonly Lock sync = new();

    /// <summary>Moves on every new step (another route or index), so goals can drop what they kept for the old one.</summary>
    public static int Generation => Volatile.Read(ref generation);

    public static bool IsFresh => Age < FRESH_MS;
    public static bool Known => Age < STALE_MS;
    private static double Age => step is { } s ? (DateTime.UtcNow - s.At).TotalMilliseconds : double.MaxValue;

    public static string Route => step?.Route ?? "";
    public static int Index => step?.Index ?? 0;
    public static int QuestId => step?.QuestId ?? 0;
    public static int DepartureQuest => step?.DepartureQuest ?? 0;
    public static bool Has(char flag) => step?.Flags.Contains(flag) ?? false;

    public static Selection RouteSelection { get { lock (sync) return selection; } }

    /// <summary>The active block's name, its quest count and the quests received so far; an empty name before the first report.</summary>
    public static (string Chapter, int Total, Quest[] Quests) ChapterProgress()
    {
        var p = progress;
        return (p.Item1, p.Item2, p.Item3);
    }

    /// <summary>Starts a new block list request: the token to send, whose answers <see cref="ReadBlocks"/> returns.</summary>
    public static int BeginBlockList()
    {
        lock (sync)
        {
            // Tick count keeps tokens of two program runs apart, so an old answer still in the addon's queue is not taken.
            int token = Math.Max(lastToken + 1, Environment.TickCount & 0x7FFFFFF);
            lastToken = token;
            blocks = new(token, []);
            return token;
        }
    }

    public static IEnumerable<Block> ReadBlocks(int token)
    {
        var b = blocks;
        return b.Item1 == token ? b.Item2 : [];
    }

    /// <summary>Takes one text line; false when it is not the guide's or does not parse.</summary>
    public static bool Receive(string line)
    {
        if (line.Length < 2 || line[1] != ' ' || line.Contains('\uFFFD')) return false;
        string[] f = line[2..].Split('|');
        switch (line[0])
        {
            case STEP when f.Length >= 5 && int.TryParse(f[1], out int index) && int.TryParse(f[2], out int quest)
                && int.TryParse(f[4], out int departure):
                var old = step;
                if (old is null || old.Route != f[0] || old.Index != index) Interlocked.Increment(ref generation);
                step = new Step(f[0], index, quest, f[3], departure, DateTime.UtcNow);
                return true;
            case PROGRESS when f.Length >= 2 && int.TryParse(f[1], out int total):
                List<Quest> quests = [];
                foreach (string q in f.Skip(2))
                {
                    int space = q.IndexOf(' ');
                    if (q.Length < 2 || !int.TryParse(space < 1 ? q[1..] : q[1..space], out int questId)) return false;
                    quests.Add(new Quest(q[..1], space < 0 ? "" : q[(space + 1)..], questId));
                }
                progress = new(f[0], total, [.. quests]);
                return true;
            case BLOCK when f.Length >= 4 && int.TryParse(f[0], out int token) && int.TryParse(f[1], out int block):
                lock (sync)
                {
                    // Answers to an earlier request are dropped; a repeated block replaces its first copy.
                    if (blocks.Item1 != token) return true;
                    blocks = new(token, [.. blocks.Item2.Where(b => b.Index != block), new Block(block, f[2], f[3])]);
                }
                return true;
            case SELECTION:
                lock (sync) selection = new Selection(DateTime.UtcNow, line[2..].Trim());
                return true;
            default:
                return false;
        }
    }
}
