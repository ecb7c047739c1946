/*
 * Routable page at /ChangeTheme whose only content is the BlazorBootstrap ThemeSwitcher component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages
{
    [Route("/ChangeTheme")]
    public class ChangeTheme : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<BlazorBootstrap.ThemeSwitcher>(0);
            __builder.CloseComponent();
        }
    }
}
