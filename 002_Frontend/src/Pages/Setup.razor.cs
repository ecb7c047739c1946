/*
 * Serves the /Setup page: a workspace header with the bot status pill, then a single full-width
 * card that hosts ReadinessPanel. The page keeps no state and handles no events itself; all
 * readiness checks and fix buttons belong to ReadinessPanel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BlazorBootstrap;
using Frontend.Shared;

namespace Frontend.Pages
{
    [Route("/Setup")]
    public class Setup : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container-fluid wf-workspace");

            builder.OpenComponent<WorkspaceHeader>(2);
            builder.AddComponentParameter(3, "Section", "Начало работы");
            builder.AddComponentParameter(4, "Title", "Готовность");
            builder.AddComponentParameter(5, "Subtitle", "Что нужно боту и что уже на месте");
            builder.AddComponentParameter(6, "Description", "TILT сам скачивает карты и ставит аддоны при первом запуске. Зелёное - готово; у остального есть кнопка, которая это исправит.");
            // The status pill is passed as the header's ChildContent, the same way as on the other
            // workspace pages.
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<BotStatusPill>(8);
                header.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "wf-grid");
            builder.OpenComponent<Card>(12);
            // "wf-span-12" is meant to make the card span the full width of the "wf-grid"
            // container.
            builder.AddComponentParameter(13, "Class", "wf-span-12");
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardBody>(15);
                card.AddAttribute(16, "ChildContent", (RenderFragment)(body =>
                {
                    // ReadinessPanel gets no parameters, so it must find everything it shows by
                    // itself.
                    body.OpenComponent<ReadinessPanel>(17);
                    body.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
