using Frontend.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages;

/// <summary>The bot's recent log lines (<see cref="RecentLog"/>), newest at the bottom, redrawn as lines come.</summary>
public class ActivityLog : ComponentBase, IDisposable
{
    /// <summary>How many of the latest lines to show.</summary>
    [Parameter] public int Lines { get; set; } = 100;

    /// <summary>Height in pixels beyond which the list scrolls.</summary>
    [Parameter] public int MaxHeight { get; set; } = 400;

    private int pending;

    protected override void OnInitialized() => RecentLog.Shared.Changed += OnChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        Volatile.Write(ref pending, 0);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wf-log font-monospace small");
        builder.AddAttribute(2, "style", $"max-height:{MaxHeight}px;overflow-y:auto;display:flex;flex-direction:column-reverse");
        builder.OpenElement(3, "div");
        string[] lines = RecentLog.Shared.Last(Lines);
        if (lines.Length == 0)
            builder.AddMarkupContent(4, $"<div class=\"wf-desc\">{Loc.T("Журнал пуст")}</div>");
        foreach (string line in lines)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", line.Contains("[ERR]") ? "text-danger" : line.Contains("[WRN]") ? "text-warning" : null);
            builder.AddContent(7, line);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>One redraw at a time, however fast lines come.</summary>
    private void OnChanged()
    {
        if (Interlocked.Exchange(ref pending, 1) == 0)
            InvokeAsync(StateHasChanged);
    }

    public void Dispose() => RecentLog.Shared.Changed -= OnChanged;
}
