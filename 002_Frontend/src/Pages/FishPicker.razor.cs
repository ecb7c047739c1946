using Core;
using Frontend.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages;

/// <summary>
/// Where to fish: where the character stands or a zone with known fishing spots; in a zone, at its
/// nearest spot or round its pools for one fish. Writes <see cref="GatherAutoStarter"/>'s fishing
/// choice and tells the page.
/// </summary>
public class FishPicker : ComponentBase
{
    [Inject] private GatherAutoStarter starter { get; set; }
    [Inject] private FishingPools pools { get; set; }

    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>Eastern Kingdoms and Kalimdor.</summary>
    private static readonly int[] Continents = [0, 1];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "class", "form-select form-select-sm");
        // The selected option follows FishMapId, and 0 selects the "here" option.
        builder.AddAttribute(2, "value", starter.FishMapId.ToString());
        builder.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnZone));
        builder.OpenElement(4, "option");
        builder.AddAttribute(5, "value", "0");
        builder.AddContent(6, Loc.T("Здесь, у ближайшей воды"));
        builder.CloseElement();
        // The zone list is filtered by the chosen fish kind, so it changes when OnKind stores
        // another kind.
        foreach (var zone in Continents.SelectMany(c => pools.ZonesFor(starter.FishKind, c)))
        {
            builder.OpenElement(7, "option");
            // Keyed by UiMapId so options keep their identity when the list changes. Two zones
            // with the same UiMapId would be duplicate sibling keys.
            builder.SetKey(zone.UiMapId);
            builder.AddAttribute(8, "value", zone.UiMapId.ToString());
            builder.AddContent(9, $"{ZoneNamesRu.Ru(zone.Zone)} ({zone.MinLevel}-{zone.MaxLevel}), {zone.Nodes}");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Zero or below means fishing where the character stands, which has no pools switch and no
        // fish choice.
        if (starter.FishMapId <= 0) return;

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "form-check form-switch mt-2");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "class", "form-check-input");
        builder.AddAttribute(14, "type", "checkbox");
        builder.AddAttribute(15, "id", "fishpools");
        builder.AddAttribute(16, "checked", starter.FishPools);
        builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPools));
        builder.CloseElement();
        builder.OpenElement(18, "label");
        builder.AddAttribute(19, "class", "form-check-label");
        builder.AddAttribute(20, "for", "fishpools");
        builder.AddContent(21, Loc.T("Обходить рыбные лунки зоны"));
        builder.CloseElement();
        builder.CloseElement();

        // The fish kind only matters while walking the zone's pools.
        if (!starter.FishPools) return;

        builder.OpenElement(22, "select");
        builder.AddAttribute(23, "class", "form-select form-select-sm mt-2");
        // A null kind selects the empty "any fish" option.
        builder.AddAttribute(24, "value", starter.FishKind ?? string.Empty);
        builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnKind));
        builder.OpenElement(26, "option");
        builder.AddAttribute(27, "value", string.Empty);
        builder.AddContent(28, Loc.T("Любая рыба"));
        builder.CloseElement();
        foreach (var kind in FishingPools.Kinds)
        {
            builder.OpenElement(29, "option");
            builder.SetKey(kind.Key);
            builder.AddAttribute(30, "value", kind.Key);
            builder.AddContent(31, kind.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private Task OnZone(ChangeEventArgs e)
    {
        // A missing or unparsable value becomes 0, meaning fishing where the character stands.
        starter.FishMapId = int.TryParse(e.Value?.ToString(), out int id) ? id : 0;
        // Pools belong to a chosen zone.
        if (starter.FishMapId <= 0) starter.FishPools = false;
        return Changed.InvokeAsync();
    }

    private Task OnPools(ChangeEventArgs e)
    {
        // The checkbox value may arrive as a bool or as the string "true". Anything else switches
        // pools off.
        starter.FishPools = e.Value is true || e.Value?.ToString() == "true";
        return Changed.InvokeAsync();
    }

    private Task OnKind(ChangeEventArgs e)
    {
        // The empty value of "any fish" is stored as null, not as an empty string.
        starter.FishKind = string.IsNullOrEmpty(e.Value?.ToString()) ? null : e.Value.ToString();
        return Changed.InvokeAsync();
    }
}
