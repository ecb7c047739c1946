/*
 * Renders a labelled progress bar. The head shows Label and either Text or Value with a percent
 * sign, and the track's inner span is sized to Value clamped to 0–100 percent. Kind is appended to
 * the root class list to select the bar's styling.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages;

/// <summary>
/// Полоски-индикаторы в стиле «свитка информации»: ХП/ресурс/опыт.
/// Kind: hp | mana | energy | rage | focus | xp | rest.
/// </summary>
public class TiltBar : ComponentBase
{
    [Microsoft.AspNetCore.Components.Parameter] public int Value { get; set; }
    [Microsoft.AspNetCore.Components.Parameter] public string Text { get; set; }
    [Microsoft.AspNetCore.Components.Parameter] public string Kind { get; set; } = "xp";
    [Microsoft.AspNetCore.Components.Parameter] public string Label { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Kind is added unchecked, so any string becomes a class name.
        builder.AddAttribute(1, "class", "tilt-bar " + Kind);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tilt-bar-head");
        builder.OpenElement(4, "span");
        builder.AddContent(5, Label);
        builder.CloseElement();
        builder.OpenElement(7, "span");
        // Only a null Text falls back, e.g. Value 73 shows "73%"; an empty Text shows nothing.
        builder.AddContent(8, Text ?? $"{Value}%");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "tilt-bar-track");
        builder.OpenElement(12, "span");
        // Value 140 gives width:100% and -5 gives width:0%, while the head still prints the raw
        // number.
        builder.AddAttribute(13, "style", "width:" + Math.Clamp(Value, 0, 100).ToString() + "%");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
