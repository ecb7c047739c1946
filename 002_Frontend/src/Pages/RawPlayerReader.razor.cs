using Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages;

/// <summary>Developer page: every reader's values as the addon last sent them, through TableOfComponent; redrawn on each addon frame.</summary>
[Route("/RawPlayerReader")]
public class RawPlayerReader : ComponentBase, IDisposable
{
  [Inject] private IAddonReader addonReader { get; set; }
  [Inject] private PlayerReader playerReader { get; set; }
  [Inject] private AddonBits bits { get; set; }
  [Inject] private BagReader bagReader { get; set; }
  [Inject] private SpellBookReader spellBookReader { get; set; }
  [Inject] private TalentReader talentReader { get; set; }
  [Inject] private ActionBarCostReader costReader { get; set; }
  [Inject] private GossipReader gossipReader { get; set; }
  [Inject] private KeyBindingsReader keyBindingsReader { get; set; }

  /// <summary>At most one redraw this often.</summary>
  private const int REDRAW_MS = 500;
  private DateTime lastRedraw;

  /// <summary>
  /// Detached in Dispose, otherwise the reader keeps redrawing a closed page.
  /// </summary>
  protected override void OnInitialized() => addonReader.AddonDataChanged += OnDataChanged;

  public void Dispose() => addonReader.AddonDataChanged -= OnDataChanged;

  private void OnDataChanged()
  {
    // Frames within 500 ms of the last redraw are dropped, so the last frame of a burst shows only
    // when a later one arrives.
    if ((DateTime.UtcNow - lastRedraw).TotalMilliseconds < REDRAW_MS) return;
    lastRedraw = DateTime.UtcNow;
    InvokeAsync(StateHasChanged);
  }

  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    __builder.OpenComponent<WorkspaceHeader>(0);
    __builder.AddComponentParameter(1, nameof(WorkspaceHeader.Section), "Для разработчика");
    __builder.AddComponentParameter(2, nameof(WorkspaceHeader.Title), "Сырые данные");
    __builder.AddComponentParameter(3, nameof(WorkspaceHeader.Subtitle), "Цель: " + addonReader.TargetName);
    // The init button sits inside the header as its child content.
    __builder.AddAttribute(4, nameof(WorkspaceHeader.ChildContent), (RenderFragment)(b =>
    {
      b.OpenComponent<InitButton>(5);
      b.CloseComponent();
    }));
    __builder.CloseComponent();

    // This order is the section order on the page, and each heading is the reader's type name.
    object[] readers = [playerReader, bits, bagReader, spellBookReader, talentReader, gossipReader, keyBindingsReader, costReader];
    foreach (object reader in readers)
    {
      __builder.OpenElement(6, "h6");
      __builder.AddAttribute(7, "class", "mt-3");
      __builder.AddContent(8, reader.GetType().Name);
      __builder.CloseElement();
      __builder.OpenComponent<TableOfComponent>(9);
      __builder.AddComponentParameter(10, nameof(TableOfComponent.Obj), reader);
      __builder.CloseComponent();
    }
  }
}
