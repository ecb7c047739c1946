using System.Text;

namespace Core;

/// <summary>
/// Joins the addon's text lines from their parts (one part per frame) and hands each whole line to
/// its receiver by the first letter.
/// </summary>
public sealed class AddonText
{
    private readonly byte[][] parts = new byte[256][];
    private int lineId = -1;
    private int received;
    private bool done;

    /// <summary>Takes this frame's part; returns the line once all its parts are in, else null.</summary>
    public string? Update(int[] data)
    {
        int head = data[AddonCells.TEXT_PART];
        int id = head >> 16, part = (head >> 8) & 0xFF, count = head & 0xFF;
        if (count == 0 || part >= count) return null;

        if (id != lineId)
        {
            lineId = id;
            received = 0;
            done = false;
            Array.Clear(parts);
        }
        // The addon paints a part for several frames: each part counts once, a finished line never again.
        if (done || parts[part] != null) return null;

        parts[part] = Cells(data, AddonCells.TEXT, AddonCells.TEXT_CELLS);
        if (++received < count) return null;

        done = true;
        return Encoding.UTF8.GetString(parts.Take(count).SelectMany(p => p).ToArray());
    }

    /// <summary>The bytes of <paramref name="cells"/> cells from <paramref name="first"/>, up to the first zero byte.</summary>
    public static byte[] Cells(int[] data, int first, int cells)
    {
        List<byte> bytes = new(cells * 3);
        for (int i = first; i < first + cells; i++)
        {
            foreach (int shift in (int[])[16, 8, 0])
            {
                byte b = (byte)(data[i] >> shift);
                if (b == 0) return [.. bytes];
                bytes.Add(b);
            }
        }
        return [.. bytes];
    }

    /// <summary>Gives a whole line to the receiver its first letter names; false when none takes it.</summary>
    public static bool Dispatch(string line)
    {
        if (line.Length == 0) return false;
        switch (line[0])
        {
            case BuffBarLayout.LINE:
                return BuffBarLayout.Receive(line[1..]);
            case 'F':
                ForeCastCue.Receive(line);
                return true;
            case 'B':
                return BattlegroundState.Receive(line);
            case 'M':
            case 'N':
                GuideMobs.Receive(line);
                return true;
            case GuideStep.STEP:
            case GuideStep.PROGRESS:
            case GuideStep.BLOCK:
            case GuideStep.SELECTION:
                return GuideStep.Receive(line);
            default:
                return false;
        }
    }
}
