/*
 * Renders one equipment slot as a link that opens an item page in a new tab, with an image inside.
 * The link address joins the API's item prefix with the item entry and carries a data-wowhead
 * attribute. OnParametersSet picks the image each time parameters change. It uses a 36-pixel icon
 * from the item database only when ShowIcon is set and the entry is non-zero. Otherwise, or when
 * no icon URL is found, it falls back to a local empty-slot picture named after the slot.
 */
namespace Frontend.Pages;

using Core;
using Core.Database;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SharedLib;

public class EquipmentComponent : ComponentBase
{
    [Inject] ItemDB itemDB { get; set; }

    [Inject] WApi api { get; set; }

    [Parameter] public Item Item { get; set; }

    [Parameter] public int Slot { get; set; }

    [Parameter] public bool ShowIcon { get; set; }

    string imgLink { get; set; } = string.Empty;

    string localImg => $"_content/Frontend/img/inventoryslot/{EmptyEquipmentResourceName((InventorySlotId)Slot)}.jpg";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "href", $"{api.ItemId}{Item.Entry}");
        builder.AddAttribute(2, "target", "_blank");
        builder.AddAttribute(3, "data-wowhead", "item=" + Item.Entry.ToString());
        builder.AddAttribute(4, "class", "small");
        builder.AddAttribute(5, "style", "text-decoration:none");
        builder.OpenElement(6, "img");
        builder.AddAttribute(7, "src", imgLink);
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The null-coalescing fallback means a missing icon URL still shows the local slot picture
        // rather than an empty src.
        imgLink = !ShowIcon || Item.Entry == 0
            ? localImg
            : itemDB.GetItemIconUrl(Item.Entry, 36) ?? localImg;
    }

    /// <summary>
    /// Both slots of a pair share one picture, Back reuses the chest picture, and the four bag
    /// slots share "bag". Any other slot uses its enum name in lower case as the file name.
    /// </summary>
    private string EmptyEquipmentResourceName(InventorySlotId slot)
    {
        switch (slot)
        {
            case InventorySlotId.Trinket_1:
            case InventorySlotId.Trinket_2:
                return "trinket";
            case InventorySlotId.Finger_1:
            case InventorySlotId.Finger_2:
                return "finger";
            case InventorySlotId.Back:
                return InventorySlotId.Chest.ToString().ToLower();
            case InventorySlotId.Bag_0:
            case InventorySlotId.Bag_1:
            case InventorySlotId.Bag_2:
            case InventorySlotId.Bag_3:
                return "bag";
            default:
                return slot.ToString().ToLower();
        }
    }
}
