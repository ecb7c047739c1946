using Core;
using Xunit;

namespace Tests.Addon;

[Collection("Static")]
public sealed class AddonTextTests
{
    [Fact]
    public void LineInPartsOverFramesReachesItsReceiverOnce()
    {
        using AddonFixture f = new();
        // GuideMobs is static, so names left by earlier tests are cleared.
        GuideMobs.Clear();
        // 30 bytes a part: the Cyrillic names take two parts, painted over three frames.
        string line = "M Медведь|Кабан|Волк";
        byte[] b = System.Text.Encoding.UTF8.GetBytes(line);
        Assert.InRange(b.Length, 31, 60);
        string first = System.Text.Encoding.UTF8.GetString(b, 0, 30);

        // TEXT_PART carries 7 in its third byte, then the part index and the part count: here part
        // 0 of 2. One part alone delivers nothing.
        f.Next().Paint(AddonCells.TEXT_PART, 7 << 16 | 0 << 8 | 2).PaintText(AddonCells.TEXT, AddonCells.TEXT_CELLS, first);
        f.Reader.Update();
        Assert.False(GuideMobs.Known);

        f.Next().Paint(AddonCells.TEXT_PART, 7 << 16 | 1 << 8 | 2)
            .PaintText(AddonCells.TEXT, AddonCells.TEXT_CELLS, System.Text.Encoding.UTF8.GetString(b, 30, b.Length - 30));
        f.Reader.Update();

        // The names come back sorted, not in line order.
        Assert.Equal(["Волк", "Кабан", "Медведь"], GuideMobs.Names);

        // The addon keeps painting the last part: the finished line is not taken again.
        GuideMobs.Clear();
        // The new frame still shows part 1 of the line already delivered. It is not dispatched a
        // second time.
        f.Next();
        f.Reader.Update();
        Assert.False(GuideMobs.Known);
    }

    [Fact]
    public void EachKindOfLineReachesItsReceiver()
    {
        Assert.True(AddonText.Dispatch("U0;3;0;0;0;0"));
        // Dispatch stamps the receipt time. Five seconds leaves room for a slow run.
        Assert.True(DateTime.UtcNow - BuffBarLayout.Received < TimeSpan.FromSeconds(5));

        Assert.True(AddonText.Dispatch("F 4|R"));
        Assert.Equal(4, ForeCastCue.PressNow);

        Assert.True(AddonText.Dispatch("B queued|0|0"));
        Assert.Equal(BattlegroundState.Status.Queued, BattlegroundState.Current);

        GuideMobs.Clear();
        Assert.True(AddonText.Dispatch("M Wolf"));
        Assert.True(AddonText.Dispatch("N Boar"));
        Assert.True(GuideMobs.Known);
        Assert.Equal("Boar", GuideMobs.Near);

        Assert.True(AddonText.Dispatch("G 10-20 Elwynn Forest|34|33|TK|0"));
        Assert.Equal(34, GuideStep.Index);

        // A line whose leading letter has no receiver gives false.
        Assert.False(AddonText.Dispatch("Z nothing"));
    }
}
