using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

/// <summary>
/// A Leaflet map of world points (tilt.js <c>tiltMap</c>): pages draw named layers on it with the
/// global <c>setPolyPath</c> and <c>clearPolyPath</c>. With <see cref="Edit"/> the points of a drawn
/// path can be dragged.
/// </summary>
public class LeafletComponent : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime jsRuntime { get; set; } = default!;

    /// <summary>The map's height, a CSS length.</summary>
    [Parameter] public string Size { get; set; } = "400px";
    [Parameter] public bool Edit { get; set; }

    private ElementReference element;
    private bool opened;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tilt-map");
        builder.AddAttribute(2, "style", $"height:{Size};width:100%");
        builder.AddElementReferenceCapture(3, e => element = e);
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        await jsRuntime.InvokeVoidAsync("tiltMap.open", element, Edit);
        opened = true;
    }

    public async ValueTask DisposeAsync()
    {
        // A prerendered copy never opened a map; a closed circuit has none left to close.
        if (!opened) return;
        try { await jsRuntime.InvokeVoidAsync("tiltMap.close"); }
        catch (JSDisconnectedException) { }
    }
}
