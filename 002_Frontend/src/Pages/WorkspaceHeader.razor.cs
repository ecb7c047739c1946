/*
 * Renders the page header for workspace pages. It shows a breadcrumb with a fixed first item and
 * Section in bold, a Title heading, optional Subtitle and Description lines, and any ChildContent
 * in a separate block beside the text. Every shown string passes through Loc.T before it is
 * rendered.
 */
using Frontend.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages;

public class WorkspaceHeader : ComponentBase
{
    [Parameter, EditorRequired] public string Section { get; set; } = string.Empty;
    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;
    [Parameter] public string Subtitle { get; set; }
    [Parameter] public string Description { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wf-header");

        // Groups the breadcrumb, title and optional lines, so ChildContent (e.g. the refresh
        // button on the Talents page) sits in a sibling block.
        builder.OpenElement(2, "div");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "wf-crumb");
        builder.AddContent(5, Loc.T("Рабочее место"));
        builder.AddContent(6, " / ");
        builder.OpenElement(7, "b");
        builder.AddContent(8, Loc.T(Section));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "h1");
        builder.AddContent(11, Loc.T(Title));
        builder.CloseElement();

        // Null and empty strings both skip the line; the same rule holds for Description.
        if (!string.IsNullOrEmpty(Subtitle))
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "wf-subtitle");
            builder.AddContent(14, Loc.T(Subtitle));
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(Description))
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "wf-desc");
            builder.AddContent(17, Loc.T(Description));
            builder.CloseElement();
        }

        builder.CloseElement();

        // Without ChildContent, no wrapper div is emitted.
        if (ChildContent != null)
        {
            builder.OpenElement(18, "div");
            builder.AddContent(19, ChildContent);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
