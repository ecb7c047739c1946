/*
 * Serves the /SpellBook route by rendering SpellBookComponent with no parameters and no
 * surrounding layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Frontend.Shared;

namespace Frontend.Pages
{
    [Route("/SpellBook")]
    public class SpellBook : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SpellBookComponent>(0);
            builder.CloseComponent();
        }
    }
}
