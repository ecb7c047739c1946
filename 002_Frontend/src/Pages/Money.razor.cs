using Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages;

/// <summary>An amount of money as gold, silver and copper ("12з 5с 3м"); the leading empty parts are left out.</summary>
public class Money : ComponentBase
{
  [Parameter] public Currency Value { get; set; }

  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    __builder.OpenElement(0, "span");
    __builder.AddAttribute(1, "class", "tilt-money text-nowrap");
    __builder.AddContent(2, Text(Value));
    __builder.CloseElement();
  }

  public static string Text(Currency c)
    => c.Gold > 0 ? $"{c.Gold}з {c.Silver}с {c.Copper}м"
      : c.Silver > 0 ? $"{c.Silver}с {c.Copper}м"
      : $"{c.Copper}м";
}
