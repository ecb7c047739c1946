/*
 * Shows the character's equipped items and bag contents, with the vendor sell value of everything
 * in the bags; StatTile is a separate small icon/value/label tile component. Swag copies the bag
 * items into a local array when it starts, then subscribes to the bag and equipment readers'
 * change events. Bursts of those events are merged into one delayed refresh. That refresh runs on
 * the component's dispatcher, takes a new copy of the bag items and re-renders. The equipment card
 * reads equipmentReader.Items live on each render, while the bag grid reads only the copied array.
 * Dispose removes both subscriptions added in OnInitialized.
 */
using BlazorBootstrap;
using Core;
using Core.Database;
using Frontend.Shared;
using Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using static Core.EquipmentReader;
using static Frontend.Pages.Swag;

namespace Frontend.Pages;

public class StatTile : ComponentBase
{
  [Parameter] public string Icon { get; set; } = "bi-circle";
  [Parameter] public string Tone { get; set; } = "";
  [Parameter] public string Value { get; set; } = "";
  [Parameter] public string Label { get; set; } = "";

  protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
  {
    __builder.OpenElement(0, "div");
    // Tone is appended as an extra CSS class; with the default empty Tone the class string ends in
    // a space, which the browser ignores.
    __builder.AddAttribute(1, "class", "tilt-tile " + Tone);
    __builder.OpenElement(2, "i");
    // Icons named with a "ti-" prefix get the "ti" base class, and all others get "bi", so
    // "bi-circle" becomes "bi bi-circle".
    __builder.AddAttribute(3, "class", (Icon.StartsWith("ti-") ? "ti" : "bi") + " " + Icon);
    __builder.CloseElement();
    __builder.AddMarkupContent(4, "\r\n    ");
    __builder.OpenElement(5, "div");
    __builder.OpenElement(6, "div");
    __builder.AddAttribute(7, "class", "v");
    __builder.AddContent(8, Value);
    __builder.CloseElement();
    __builder.AddMarkupContent(9, "\r\n        ");
    __builder.OpenElement(10, "div");
    __builder.AddAttribute(11, "class", "l");
    __builder.AddContent(12, Label);
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.CloseElement();
  }
}


[Route("/Swag")]
public class Swag : ComponentBase, IDisposable
{
  [Inject] private ItemDB itemDB { get; set; }
  [Inject] private EquipmentReader equipmentReader { get; set; }
  [Inject] private BagReader bagReader { get; set; }
  [Inject] private WApi api { get; set; }
  [Inject] private IJSRuntime JSRuntime { get; set; }
  [Inject] private IBotController botController { get; set; }
  /// <summary>
  /// Recomputed by every Snapshot call and shown in the bag card header.
  /// </summary>
  private Currency TotalVendorMoney { get; set; } = Currency.Empty;

  /// <summary>
  /// Sets the display order of the equipment grid; each value is cast to int and used to index
  /// equipmentReader.Items, so every slot listed here must be a valid index there.
  /// </summary>
  private static readonly InventorySlotId[] EquipSlots =
  [
    InventorySlotId.Head, InventorySlotId.Neck, InventorySlotId.Shoulders, InventorySlotId.Back,
    InventorySlotId.Chest, InventorySlotId.Wrists, InventorySlotId.Hands, InventorySlotId.Waist,
    InventorySlotId.Legs, InventorySlotId.Feet, InventorySlotId.Finger_1, InventorySlotId.Finger_2,
    InventorySlotId.Trinket_1, InventorySlotId.Trinket_2, InventorySlotId.MainHand, InventorySlotId.OffHand,
    InventorySlotId.Ranged, InventorySlotId.Bag_0, InventorySlotId.Bag_1, InventorySlotId.Bag_2, InventorySlotId.Bag_3
  ];

  private static readonly string[] Qualities =
    ["poor", "common", "uncommon", "rare", "epic", "legendary", "artifact", "heirloom"];

  /// <summary>
  /// Maps a quality number to a CSS class by position, e.g. 4 gives "epic"; a negative number or 8
  /// and above gives an empty class instead of throwing.
  /// </summary>
  private static string QualityClass(int q) => q >= 0 && q < Qualities.Length ? Qualities[q] : string.Empty;

  /// <summary>
  /// Any slot not listed, including Bag_0 through Bag_3, falls to the default bag label.
  /// </summary>
  private static string SlotName(InventorySlotId s) => s switch
  {
    InventorySlotId.Head => "Голова",
    InventorySlotId.Neck => "Шея",
    InventorySlotId.Shoulders => "Плечи",
    InventorySlotId.Back => "Спина",
    InventorySlotId.Chest => "Грудь",
    InventorySlotId.Wrists => "Запястья",
    InventorySlotId.Hands => "Кисти рук",
    InventorySlotId.Waist => "Пояс",
    InventorySlotId.Legs => "Ноги",
    InventorySlotId.Feet => "Ступни",
    InventorySlotId.Finger_1 or InventorySlotId.Finger_2 => "Палец",
    InventorySlotId.Trinket_1 or InventorySlotId.Trinket_2 => "Аксессуар",
    InventorySlotId.MainHand => "Правая рука",
    InventorySlotId.OffHand => "Левая рука",
    InventorySlotId.Ranged => "Дальний бой",
    _ => "Сумка"
  };

  /// <summary>
  /// The copy of the bag items that the bag grid renders from; it starts empty and Snapshot
  /// replaces it as a whole.
  /// </summary>
  private BagItem[] items = [];

  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    __builder.OpenElement(0, "div");
    __builder.AddAttribute(1, "class", "container-fluid wf-workspace");
    __builder.OpenComponent<WorkspaceHeader>(2);
    __builder.AddComponentParameter(3, "Section", "Сессия");
    __builder.AddComponentParameter(4, "Title", "Сумки и экипировка");
    __builder.AddComponentParameter(5, "Subtitle", "Что надето и что в сумках");
    __builder.AddComponentParameter(6, "Description", "Новые предметы подсвечиваются на полминуты. Справа - сколько дадут за всё у торговца.");
    __builder.CloseComponent();
    __builder.AddMarkupContent(7, "\r\n\r\n");

    __builder.OpenComponent<Card>(8);
    __builder.AddComponentParameter(9, "Class", "mt-1");
    __builder.AddAttribute(10, "ChildContent", new RenderFragment(__builder2 =>
    {
      __builder2.OpenComponent<CardHeader>(11);
      __builder2.AddAttribute(12, "ChildContent", new RenderFragment(__builder3 =>
      {
        __builder3.AddContent(13, Loc.T("Экипировка"));
      }));
      __builder2.CloseComponent();
      __builder2.AddMarkupContent(14, "\r\n    ");
      __builder2.OpenComponent<CardBody>(15);
      __builder2.AddAttribute(16, "ChildContent", new RenderFragment(__builder3 =>
      {
        __builder3.OpenElement(17, "div");
        __builder3.AddAttribute(18, "class", "tilt-equip");
        foreach (InventorySlotId slotId in EquipSlots)
        {
          // Read at render time rather than copied, so the equipment card always reflects the
          // reader's state at the moment of rendering.
          var item = equipmentReader.Items[(int)slotId];
          // An Entry of 0 marks an empty slot, so no icon lookup is made and a blank placeholder
          // is drawn instead.
          string? iconUrl = item.Entry != 0 ? itemDB.GetItemIconUrl(item.Entry, 36) : null;

          __builder3.OpenElement(19, "div");
          __builder3.AddAttribute(20, "class", "tilt-equip-slot " + (item.Entry == 0 ? "empty" : string.Empty));
          if (iconUrl != null)
          {
            __builder3.OpenElement(21, "img");
            __builder3.AddAttribute(22, "src", iconUrl);
            __builder3.AddAttribute(23, "alt");
            __builder3.AddAttribute(24, "width", "36");
            __builder3.AddAttribute(25, "height", "36");
            __builder3.CloseElement();
          }
          else
          {
            __builder3.AddMarkupContent(26, "<span class=\"tilt-equip-blank\"></span>");
          }
          __builder3.OpenElement(27, "div");
          __builder3.AddAttribute(28, "class", "tilt-equip-text");
          __builder3.OpenElement(29, "div");
          __builder3.AddAttribute(30, "class", "tilt-equip-name " + (item.Entry != 0 ? QualityClass(item.Quality) : string.Empty));
          // Empty slots show the localized empty text; a filled slot with no known name falls back
          // to its entry number, e.g. "#1234".
          __builder3.AddContent(31, item.Entry == 0
            ? Loc.T("пусто")
            : string.IsNullOrEmpty(item.Name) ? $"#{item.Entry}" : item.Name);
          __builder3.CloseElement();
          __builder3.AddMarkupContent(32, "\r\n                        ");
          __builder3.OpenElement(33, "div");
          __builder3.AddAttribute(34, "class", "tilt-equip-label");
          __builder3.AddContent(35, Loc.T(SlotName(slotId)));
          __builder3.CloseElement();
          __builder3.CloseElement();
          __builder3.CloseElement();
        }
        __builder3.CloseElement();
      }));
      __builder2.CloseComponent();
    }));
    __builder.CloseComponent();
    __builder.AddMarkupContent(36, "\r\n\r\n");

    __builder.OpenComponent<Card>(37);
    __builder.AddComponentParameter(38, "Class", "mt-2");
    __builder.AddAttribute(39, "ChildContent", new RenderFragment(__builder2 =>
    {
      __builder2.OpenComponent<CardHeader>(40);
      __builder2.AddAttribute(41, "ChildContent", new RenderFragment(__builder3 =>
      {
        __builder3.OpenElement(42, "div");
        __builder3.AddAttribute(43, "class", "d-flex align-items-center");
        __builder3.OpenElement(44, "div");
        __builder3.AddAttribute(45, "class", "flex-grow-1");
        __builder3.AddContent(46, Loc.T("Сумки"));
        __builder3.CloseElement();
        __builder3.AddMarkupContent(47, "\r\n            ");
        __builder3.OpenElement(48, "div");
        __builder3.AddAttribute(49, "class", "small text-muted me-2");
        __builder3.AddContent(50, Loc.T("у торговца за всё"));
        __builder3.CloseElement();
        __builder3.AddMarkupContent(51, "\r\n            ");
        __builder3.OpenComponent<Money>(52);
        __builder3.AddComponentParameter(53, "Value", TotalVendorMoney);
        __builder3.CloseComponent();
        __builder3.CloseElement();
      }));
      __builder2.CloseComponent();
      __builder2.AddMarkupContent(54, "\r\n\r\n    ");
      __builder2.OpenComponent<CardBody>(55);
      __builder2.AddComponentParameter(56, "Style", "padding-bottom: 0");
      __builder2.AddAttribute(57, "ChildContent", new RenderFragment(__builder3 =>
      {
        __builder3.OpenElement(58, "table");
        __builder3.AddAttribute(59, "class", "table table-sm table-striped table-no-border");
        __builder3.OpenElement(60, "thead");
        __builder3.OpenElement(61, "tr");
        // Bag columns run from the highest index down to 0; the cell loop below uses the same
        // reversed order so that headers and cells line up.
        for (int i = bagReader.Bags.Length - 1; i >= 0; i--)
        {
          var header = bagReader.Bags[i];
          __builder3.OpenElement(62, "th");
          __builder3.OpenComponent<ItemComponent>(63);
          __builder3.AddComponentParameter(64, "Item", header.Item);
          __builder3.CloseComponent();
          __builder3.CloseElement();
        }
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.AddMarkupContent(65, "\r\n            ");
        __builder3.OpenElement(66, "tbody");
        // Rows run from 0 to BagMaxSlot inclusive, so a bag with fewer slots simply leaves the
        // lower cells of its column blank.
        for (int slot = 0; slot <= bagReader.BagMaxSlot(); slot++)
        {
          __builder3.OpenElement(67, "tr");
          for (int bag = bagReader.Bags.Length - 1; bag >= 0; bag--)
          {
            __builder3.OpenElement(68, "td");
            __builder3.AddAttribute(69, "width", "20%");
            // A linear search of the copied array for each cell, so the cost grows with rows times
            // bags times items; a cell with no match stays empty.
            BagItem? bagItem = items.FirstOrDefault(b => b.Bag == bag && b.Slot == slot);
            if (bagItem != null)
            {
              __builder3.OpenComponent<ItemComponent>(70);
              __builder3.AddComponentParameter(71, "Item", bagItem.Item);
              __builder3.AddComponentParameter(72, "Count", bagItem.Count);
              __builder3.AddComponentParameter(73, "LastCount", bagItem.LastCount);
              __builder3.AddComponentParameter(74, "LastChange", bagItem.LastChange);
              __builder3.AddComponentParameter(75, "LastUpdated", bagItem.LastUpdated);
              __builder3.CloseComponent();
            }
            __builder3.CloseElement();
          }
          __builder3.CloseElement();
        }
        __builder3.CloseElement();
        __builder3.CloseElement();
      }));
      __builder2.CloseComponent();
    }));
    __builder.CloseComponent();
    __builder.CloseElement();
    // Emitted after the workspace container closes, as a hidden, absolutely positioned element.
    __builder.AddMarkupContent(76, "\r\n\r\n<div id=\"tooltip\" display=\"none\" style=\"position: absolute; display: none;\"></div>");
  }

  protected override void OnInitialized()
  {
    // The copy is taken before subscribing, so the first render already has bag data and the
    // vendor total.
    Snapshot();
    bagReader.DataChanged += OnBagReaderDataChanged;
    equipmentReader.OnEquipmentChanged += OnEquipmentChanged;
  }

  public void Dispose()
  {
    // Removes the same handlers that OnInitialized added; without this, the readers would keep
    // this component alive and keep queuing refreshes for it.
    bagReader.DataChanged -= OnBagReaderDataChanged;
    equipmentReader.OnEquipmentChanged -= OnEquipmentChanged;
  }

  /// <summary>
  /// Copies BagItems, making up to three attempts. If the copy throws InvalidOperationException or
  /// ArgumentException, the next attempt is made. After three failures, items keeps its previous
  /// contents.
  /// </summary>
  private void Snapshot()
  {
    for (int attempt = 0; attempt < 3; attempt++)
    {
      try { items = [.. bagReader.BagItems]; } catch (InvalidOperationException) { continue; } catch (ArgumentException) { continue; }
      break;
    }
    // Sums SellPrice times Count over the copy, e.g. one stack of 4 at 25 plus one stack of 1 at
    // 10 gives 110, then converts the sum with ItemPrice.ToSellPrice. This runs even when every
    // copy attempt failed, using the old array.
    TotalVendorMoney = ItemPrice.ToSellPrice(items.Sum(s => s.Item.SellPrice * s.Count));
  }

  // Batch rapid bursts of events into one UI refresh.
  private int refreshQueued;
  private const int REFRESH_MS = 250;

  /// <summary>
  /// Exchange sets the flag to 1 and returns the previous value, so only the first event in a
  /// window schedules work. For example, ten events within 250 ms produce one refresh. The delayed
  /// continuation goes through InvokeAsync so that Snapshot and StateHasChanged run on the
  /// renderer's dispatcher.
  /// </summary>
  private void QueueRefresh()
  {
    if (Interlocked.Exchange(ref refreshQueued, 1) == 1) return;
    Task.Delay(REFRESH_MS).ContinueWith(_ => InvokeAsync(() =>
    {
      // The flag is cleared before Snapshot, so an event that arrives while the copy is being
      // taken schedules another refresh and is not lost.
      Volatile.Write(ref refreshQueued, 0);
      Snapshot();
      StateHasChanged();
    }));
  }

  public void OnBagReaderDataChanged() => QueueRefresh();
  /// <summary>
  /// The slot and entry in the tuple are ignored; any equipment change triggers the same full
  /// refresh.
  /// </summary>
  public void OnEquipmentChanged(object s, (int Slot, int Entry) tuple) => QueueRefresh();
}
