/*
 * Static page at /error that shows a fixed error heading and message, and points the user to the
 * bot's log page; it has no state or parameters.
 */
namespace Frontend.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

[Route("/error")]
public class Error : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h1 class=\"text-danger\">Ошибка.</h1>\r\n");
        builder.AddMarkupContent(1, "<h2 class=\"text-danger\">Не удалось выполнить запрос.</h2>\r\n\r\n");
        builder.AddMarkupContent(2, "<p>Подробности - в журнале бота (страница «Лог»).</p>");
    }
}
