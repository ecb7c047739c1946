using System.Globalization;
using System.Numerics;
using Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Newtonsoft.Json.Linq;

namespace Frontend.Pages;

/// <summary>
/// The loaded profile's first route (map percents from its path file) and the player's place on
/// it, drawn once a second.
/// </summary>
public class RouteComponent : ComponentBase, IDisposable
{
    /// <summary>
    /// Also the timer's first delay, so the first timed redraw comes one second after start.
    /// </summary>
    public const int REFRESH_MS = 1000;

    [Inject] private IBotController botController { get; set; }
    [Inject] private PlayerReader playerReader { get; set; }
    [Inject] private DataConfig dataConfig { get; set; }

    /// <summary>Width and height, pixels.</summary>
    [Parameter] public int Size { get; set; } = 300;

    private Timer timer;
    private string loaded;
    private Vector2[] route = [];

    /// <summary>
    /// The timer fires on a thread-pool thread, so the redraw goes through InvokeAsync to reach the
    /// component's dispatcher.
    /// </summary>
    protected override void OnInitialized() => timer = new Timer(_ => InvokeAsync(StateHasChanged), null, REFRESH_MS, REFRESH_MS);

    private void Load()
    {
        var paths = botController.ClassConfig?.Paths;
        string file = paths is { Length: > 0 } ? paths[0].PathFilename : null;
        // The file is read again only when the first path's name changes, so edits to the same
        // file on disk are not seen. Two null names count as unchanged.
        if (file == loaded) return;
        loaded = file;
        string path = file == null ? null : dataConfig.RouteFile(file);
        // No profile, no path or a missing file all give an empty route. Each point must carry X
        // and Y.
        route = path != null && File.Exists(path)
            ? JArray.Parse(File.ReadAllText(path)).Select(p => new Vector2((float)p["X"], (float)p["Y"])).ToArray()
            : [];
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        Load();
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "wf-route");
        builder.AddAttribute(2, "width", Size);
        builder.AddAttribute(3, "height", Size);
        builder.AddAttribute(4, "viewBox", Box());
        builder.OpenElement(5, "polyline");
        builder.AddAttribute(6, "points", string.Join(" ", route.Select(p => F(p.X) + "," + F(p.Y))));
        builder.AddAttribute(7, "fill", "none");
        builder.AddAttribute(8, "stroke", "currentColor");
        builder.AddAttribute(9, "stroke-width", "0.3");
        builder.CloseElement();
        Vector3 me = playerReader.MapPos;
        // A position of (0,0) counts as unknown, so no marker is drawn.
        if (me.X > 0 || me.Y > 0)
        {
            builder.OpenElement(10, "circle");
            builder.AddAttribute(11, "cx", F(me.X));
            builder.AddAttribute(12, "cy", F(me.Y));
            builder.AddAttribute(13, "r", "0.8");
            builder.AddAttribute(14, "fill", "red");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>The route's bounds with a margin, square; the whole map without a route.</summary>
    private string Box()
    {
        if (route.Length == 0) return "0 0 100 100";
        float minX = route.Min(p => p.X), minY = route.Min(p => p.Y);
        // For example, X from 10 to 30 and Y from 40 to 50 give side 20 + 4 = 24 and the box "8 38
        // 24 24": a margin of 2 on each side, square so the route is not stretched.
        float side = Math.Max(route.Max(p => p.X) - minX, route.Max(p => p.Y) - minY) + 4;
        return $"{F(minX - 2)} {F(minY - 2)} {F(side)} {F(side)}";
    }

    /// <summary>
    /// The invariant culture keeps the dot as decimal separator in the SVG numbers. For example,
    /// 45.5 gives "45.5" and 3.14159 gives "3.14".
    /// </summary>
    private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    public void Dispose() => timer?.Dispose();
}
