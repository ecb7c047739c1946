// Stand-in for the Blazor.Bootstrap component library (not served by any registry here).
// Only the components, parameters and types TILT uses; each renders plain Bootstrap 5 markup.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace BlazorBootstrap;

public enum Unit { Px, Percentage, Rem, Em }

public enum IconName { QuestionCircle }

public enum ButtonColor { None, Primary, Secondary, Success, Danger, Warning, Info, Light, Dark, Link }

public enum ButtonSize { None, Small, Large }

/// <summary>Shared by the components: a CSS class, a style and any other attribute, passed to the root element.</summary>
public abstract class BootstrapComponentBase : ComponentBase
{
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Style { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object>? AdditionalAttributes { get; set; }

    protected void Element(RenderTreeBuilder builder, string tag, string cssClass)
    {
        builder.OpenElement(0, tag);
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        builder.AddAttribute(2, "class", string.IsNullOrEmpty(Class) ? cssClass : cssClass + " " + Class);
        if (!string.IsNullOrEmpty(Style)) builder.AddAttribute(3, "style", Style);
        builder.AddContent(4, ChildContent);
        builder.CloseElement();
    }
}

public sealed class Card : BootstrapComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder) => Element(builder, "div", "card");
}

public sealed class CardHeader : BootstrapComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder) => Element(builder, "div", "card-header");
}

public sealed class CardBody : BootstrapComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder) => Element(builder, "div", "card-body");
}

public sealed class Button : BootstrapComponentBase
{
    [Parameter] public ButtonColor Color { get; set; }
    [Parameter] public ButtonSize Size { get; set; }
    [Parameter] public bool Disabled { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        string css = "btn";
        if (Color != ButtonColor.None) css += " btn-" + Color.ToString().ToLowerInvariant();
        if (Size == ButtonSize.Small) css += " btn-sm";
        else if (Size == ButtonSize.Large) css += " btn-lg";
        builder.OpenElement(0, "button");
        // Always type "button" in this stub. The library's Button takes a Type parameter, so a
        // submit button cannot be made here.
        builder.AddAttribute(1, "type", "button");
        builder.AddMultipleAttributes(2, AdditionalAttributes);
        builder.AddAttribute(3, "class", string.IsNullOrEmpty(Class) ? css : css + " " + Class);
        if (!string.IsNullOrEmpty(Style)) builder.AddAttribute(4, "style", Style);
        builder.AddAttribute(5, "disabled", Disabled);
        builder.AddContent(6, ChildContent);
        builder.CloseElement();
    }
}

/// <summary>Two-column page frame: the sidebar on the left, the content on the right.</summary>
public sealed class BlazorBootstrapLayout : ComponentBase
{
    [Parameter] public RenderFragment? SidebarSection { get; set; }
    [Parameter] public RenderFragment? ContentSection { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bb-page d-flex");
        builder.OpenElement(2, "aside");
        builder.AddAttribute(3, "class", "bb-sidebar border-end");
        builder.AddContent(4, SidebarSection);
        builder.CloseElement();
        builder.OpenElement(5, "main");
        builder.AddAttribute(6, "class", "bb-content flex-grow-1");
        builder.AddContent(7, ContentSection);
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>Switches Bootstrap's colour mode (data-bs-theme on the html element).</summary>
public sealed class ThemeSwitcher : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "btn-group");
        int seq = 2;
        foreach (string mode in new[] { "light", "dark", "auto" })
        {
            builder.OpenElement(seq++, "button");
            builder.AddAttribute(seq++, "type", "button");
            builder.AddAttribute(seq++, "class", "btn btn-outline-secondary");
            builder.AddAttribute(seq++, "onclick", mode == "auto"
                ? "document.documentElement.setAttribute('data-bs-theme', window.matchMedia('(prefers-color-scheme: dark)').matches ? 'dark' : 'light')"
                : $"document.documentElement.setAttribute('data-bs-theme', '{mode}')");
            builder.AddContent(seq++, mode);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
