using Core;
using Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Frontend.Pages;

/// <summary>
/// The game's minimap, cut out of the latest frame twice a second, and how many gathering nodes it
/// shows (<see cref="MinimapNodes"/>): <see cref="OnNodeFound"/> gets the count each time.
/// </summary>
public class MiniMapComponent : ComponentBase, IDisposable
{
    public const int REFRESH_MS = 500;

    [Inject] private IScreenImageProvider screen { get; set; }
    [Inject] private IMinimapImageProvider minimap { get; set; }

    /// <summary>Shown width and height, pixels.</summary>
    [Parameter] public int Size { get; set; } = 200;

    /// <summary>Scale of the picture and of the node search (0.5: every second pixel).</summary>
    [Parameter] public float DownScale { get; set; } = 1f;

    [Parameter] public EventCallback<int> OnNodeFound { get; set; }

    private Timer timer;
    private string image;
    private int nodes;

    /// <summary>
    /// Timer callbacks run on a pool thread, and InvokeAsync moves Refresh onto the renderer's
    /// context. The first tick comes after 500 ms.
    /// </summary>
    protected override void OnInitialized() => timer = new Timer(_ => InvokeAsync(Refresh), null, REFRESH_MS, REFRESH_MS);

    private async Task Refresh()
    {
        var settings = minimap.MinimapSettings;
        // Invalid settings or no frame keep the last picture. Until the first success, the "no
        // data" text is shown.
        if (!settings.IsValid || screen.ScreenImage is not { } frame) return;

        var area = MinimapNodes.Area(frame, settings.Width);
        // An empty area is skipped, so nothing is cropped from an empty rectangle.
        if (area.Width <= 0 || area.Height <= 0) return;
        nodes = MinimapNodes.Count(frame, area, DownScale);
        // At least 1 px each way. A 140×140 area at DownScale 0.5 gives 70×70.
        int width = Math.Max(1, (int)(area.Width * DownScale)), height = Math.Max(1, (int)(area.Height * DownScale));
        // Clone leaves the frame untouched. The part and the stream are disposed once the PNG is
        // encoded.
        using (Image<Bgra32> part = frame.Clone(x => x.Crop(area).Resize(width, height)))
        using (var png = new MemoryStream())
        {
            part.SaveAsPng(png);
            image = "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
        }
        // Redraws first, then reports the count. The parent gets it on every tick, even when
        // unchanged.
        StateHasChanged();
        await OnNodeFound.InvokeAsync(nodes);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wf-minimap");
        if (image == null)
            builder.AddMarkupContent(2, "<div class=\"wf-desc\">нет данных от аддона</div>");
        else
        {
            builder.OpenElement(3, "img");
            builder.AddAttribute(4, "src", image);
            // Shown at Size whatever the encoded size, so DownScale changes detail, not the shown
            // size.
            builder.AddAttribute(5, "width", Size);
            builder.AddAttribute(6, "height", Size);
            builder.AddAttribute(7, "alt", "minimap");
            builder.CloseElement();
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "wf-desc");
            builder.AddContent(10, $"Узлов на миникарте: {nodes}");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    public void Dispose() => timer?.Dispose();
}
