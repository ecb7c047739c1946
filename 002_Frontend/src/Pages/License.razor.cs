using Frontend.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages
{
    /// <summary>
    /// Licence key and updates. The menu and the update banner link here, and MainLayout lets this
    /// page through its licence gate.
    /// </summary>
    [Route("/License")]
    public class License : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<LicensePanel>(0);
            __builder.CloseComponent();
        }
    }
}
