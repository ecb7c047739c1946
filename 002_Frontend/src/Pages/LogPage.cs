using Frontend.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages;

/// <summary>The menu's «Журнал»: the bot's recent log lines and the button that packs the logs for support.</summary>
[Route("/Log")]
public class LogPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container-fluid wf-workspace");

        builder.OpenComponent<WorkspaceHeader>(2);
        // Parameters are passed by string name, so renaming one in WorkspaceHeader fails only at
        // runtime.
        builder.AddComponentParameter(3, "Section", "Сессия");
        builder.AddComponentParameter(4, "Title", "Журнал");
        builder.AddComponentParameter(5, "Description", "Последние записи журнала бота. Архив журналов и настроек - для поддержки.");
        builder.CloseComponent();

        builder.OpenComponent<CollectLogsButton>(6);
        builder.CloseComponent();

        builder.OpenComponent<ActivityLog>(7);
        // Asks for as many lines as RecentLog keeps.
        builder.AddComponentParameter(8, "Lines", RecentLog.CAPACITY);
        builder.AddComponentParameter(9, "MaxHeight", 700);
        builder.CloseComponent();

        builder.CloseElement();
    }
}
