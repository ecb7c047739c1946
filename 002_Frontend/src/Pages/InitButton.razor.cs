using Core;
using Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Frontend.Pages;

/// <summary>Asks the addon to send all its data again: the reader forgets what it holds, then the flush key is pressed in the game.</summary>
public class InitButton : ComponentBase
{
  [Inject] private IAddonReader addonReader { get; set; }
  [Inject] private WowProcessInput wowInput { get; set; }

  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    __builder.OpenElement(0, "button");
    __builder.AddAttribute(1, "type", "button");
    __builder.AddAttribute(2, "class", "btn btn-sm btn-outline-secondary ms-2");
    __builder.AddAttribute(3, "title", "Аддон перешлёт все данные заново");
    __builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Resend));
    __builder.OpenElement(5, "i");
    __builder.AddAttribute(6, "class", "bi bi-arrow-repeat");
    __builder.CloseElement();
    __builder.AddContent(7, " Обновить данные");
    __builder.CloseElement();
  }

  private void Resend()
  {
    addonReader.FullReset();
    wowInput.PressFlushKey();
  }
}
