using Core;
using Frontend.Shared;
using Serilog;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Tests.Gather;

public sealed class GatherViewTests
{
    [Fact]
    public void Minimap_counts_each_yellow_dot_inside_the_minimap_once()
    {
        using var frame = new Image<Bgra32>(300, 200, new Bgra32(30, 60, 40, 255));
        var yellow = new Bgra32(240, 220, 40, 255);
        void Dot(int x, int y)
        {
            for (int dy = 0; dy < 4; dy++)
                for (int dx = 0; dx < 4; dx++)
                    frame[x + dx, y + dy] = yellow;
        }
        Dot(220, 20);
        Dot(280, 90);
        Dot(100, 20);   // outside the minimap's corner
        frame[250, 60] = new Bgra32(90, 220, 40, 255);   // green, not a node

        // For a 300 px wide frame and size 120, the minimap is the top-right square from x = 300 -
        // 120 = 180.
        var area = MinimapNodes.Area(frame, 120);

        Assert.Equal(new Rectangle(180, 0, 120, 120), area);
        // Each 4×4 dot counts as one node at either value of the last argument.
        Assert.Equal(2, MinimapNodes.Count(frame, area, 0.5f));
        Assert.Equal(2, MinimapNodes.Count(frame, area, 1f));
    }

    [Fact]
    public void Activity_log_keeps_the_latest_lines_in_order()
    {
        var recent = new RecentLog();
        using var log = new LoggerConfiguration().WriteTo.Sink(recent).CreateLogger();

        // CAPACITY + 2 info lines plus one warning make CAPACITY + 3 lines. The oldest three drop
        // out, so the first line kept is "Шаг 4".
        for (int i = 1; i <= RecentLog.CAPACITY + 2; i++)
            log.Information("Шаг {N}", i);
        log.Warning("Внимание");

        string[] last = recent.Last(2);
        Assert.EndsWith($"[INF] Шаг {RecentLog.CAPACITY + 2}", last[0]);
        Assert.EndsWith("[WRN] Внимание", last[1]);
        Assert.Equal(RecentLog.CAPACITY, recent.Last(1000).Length);
        Assert.EndsWith("Шаг 4", recent.Last(1000)[0]);
    }
}
