using Core;
using Frontend.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages;

/// <summary>What to gather: herbs, ore or both; writes <see cref="GatherAutoStarter.Choice"/> and tells the page.</summary>
public class GatherPicker : ComponentBase
{
    [Inject] private GatherAutoStarter starter { get; set; }

    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>
    /// Array order is button order. Both uses the ore icon. Texts are keys for Loc.T.
    /// </summary>
    private static readonly (GatherChoice Choice, string Text, string Icon)[] Options =
    [
        (GatherChoice.Herbs, "Травы", "ti-herb"),
        (GatherChoice.Ore, "Руда", "ti-ore"),
        (GatherChoice.Both, "Травы и руда", "ti-ore"),
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "btn-group");
        builder.AddAttribute(2, "role", "group");
        foreach (var (choice, text, icon) in Options)
        {
            builder.OpenElement(3, "button");
            // Keyed by choice, so each button element stays bound to its own option across
            // redraws.
            builder.SetKey(choice);
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", "btn btn-sm " + (starter.Choice == choice ? "btn-primary" : "btn-outline-primary"));
            // choice is a fresh variable on each iteration, so each lambda picks its own option.
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create(this, () => Pick(choice)));
            // Raw markup, but the icon comes only from the fixed table above.
            builder.AddMarkupContent(7, $"<i class=\"ti {icon}\"></i> ");
            builder.AddContent(8, Loc.T(text));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private Task Pick(GatherChoice choice)
    {
        starter.Choice = choice;
        return Changed.InvokeAsync();
    }
}
