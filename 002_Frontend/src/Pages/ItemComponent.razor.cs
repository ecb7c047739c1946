using Core;
using Core.Database;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SharedLib;

namespace Frontend.Pages;

/// <summary>
/// An item with its icon, a link to the item database, its stack size and, for a minute after its
/// stack changed, the change ("+3"). A null item or Entry 0 renders nothing.
/// </summary>
public class ItemComponent : ComponentBase
{
  /// <summary>How long a stack's change stays shown.</summary>
  private const int CHANGE_SHOWN_S = 60;

  [Inject] private ItemDB itemDB { get; set; }
  [Inject] private WApi api { get; set; }

  [Parameter] public Item? Item { get; set; }
  [Parameter] public int Count { get; set; }
  [Parameter] public int LastCount { get; set; }
  [Parameter] public int LastChange { get; set; }
  [Parameter] public DateTime LastUpdated { get; set; }

  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    if (Item == null || Item.Entry == 0)
      return;

    __builder.OpenElement(0, "a");
    // The link is api.ItemId with the entry number appended.
    __builder.AddAttribute(1, "href", api.ItemId + Item.Entry);
    __builder.AddAttribute(2, "target", "_blank");
    __builder.AddAttribute(3, "data-wowhead", "item=" + Item.Entry);
    // ?? binds looser than +, so an unnamed item shows "#" plus its entry, e.g. "#2589".
    __builder.AddAttribute(4, "title", Item.Name ?? "#" + Item.Entry);
    // Requested at 18 px to match the size set below. Without an icon, only the text is shown.
    string? icon = itemDB.GetItemIconUrl(Item.Entry, 18);
    if (!string.IsNullOrEmpty(icon))
    {
      __builder.OpenElement(5, "img");
      __builder.AddAttribute(6, "src", icon);
      __builder.AddAttribute(7, "width", "18");
      __builder.AddAttribute(8, "height", "18");
      __builder.AddAttribute(9, "class", "me-1");
      __builder.CloseElement();
    }
    __builder.AddContent(10, Item.Name ?? "#" + Item.Entry);
    __builder.CloseElement();

    // A single item shows no count badge.
    if (Count > 1)
    {
      __builder.OpenElement(11, "span");
      __builder.AddAttribute(12, "class", "badge bg-secondary ms-1");
      __builder.AddContent(13, Count);
      __builder.CloseElement();
    }

    // LastUpdated is compared with UtcNow, so it must be UTC. The component never redraws itself,
    // so the change disappears at the first render after 60 s.
    if (LastChange != 0 && (DateTime.UtcNow - LastUpdated).TotalSeconds < CHANGE_SHOWN_S)
    {
      __builder.OpenElement(14, "span");
      __builder.AddAttribute(15, "class", "ms-1 small " + (LastChange > 0 ? "text-success" : "text-danger"));
      __builder.AddAttribute(16, "title", $"было {LastCount}");
      // A gain shows as "+3". A loss already carries its sign, e.g. "-2".
      __builder.AddContent(17, LastChange > 0 ? "+" + LastChange : LastChange.ToString());
      __builder.CloseElement();
    }
  }
}
