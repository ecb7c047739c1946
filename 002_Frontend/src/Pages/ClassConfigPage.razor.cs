/*
 * Routable page at /ClassConfigPage that only hosts ClassConfigurationComponent, adding no
 * parameters or markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages
{

    [Route("/ClassConfigPage")]
    public class ClassConfigPage : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<ClassConfigurationComponent>(0);
            __builder.CloseComponent();
        }
    }
}
