namespace Frontend.Pages;

using Frontend.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Hosting;

/// <summary>
/// Developer menu «Перезапуск»: stops the host without asking the program to exit, so the start
/// builds it again. The browser goes to the start page first, so its reconnect doesn't restart again.
/// </summary>
[Route("/RestartServer")]
public class RestartServer : ComponentBase
{
    [Inject] private IHostApplicationLifetime lifetime { get; set; } = default!;
    [Inject] private NavigationManager navigation { get; set; } = default!;

    protected override void OnAfterRender(bool firstRender)
    {
        if (!firstRender) return;
        navigation.NavigateTo("/");
        lifetime.StopApplication();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "m-3");
        builder.AddContent(2, Loc.T("Перезапуск сервера…"));
        builder.CloseElement();
    }
}
