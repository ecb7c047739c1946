// Stand-in for the Blazor.Bootstrap Sidebar2: a two-level menu whose items come from a data provider.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace BlazorBootstrap;

public sealed class NavItem
{
    public string? Id { get; set; }
    public string? Text { get; set; }
    public string? Href { get; set; }
    public string? CustomIconName { get; set; }
    public IconName? IconName { get; set; }
    public NavLinkMatch Match { get; set; }
    public string? ParentId { get; set; }
}

public sealed class Sidebar2DataProviderRequest
{
    public Sidebar2DataProviderResult ApplyTo(IEnumerable<NavItem> data) => new() { Data = data.ToList() };
}

public sealed class Sidebar2DataProviderResult
{
    public IReadOnlyList<NavItem> Data { get; init; } = [];
}

public delegate Task<Sidebar2DataProviderResult> Sidebar2DataProviderDelegate(Sidebar2DataProviderRequest request);

public sealed class Sidebar2 : ComponentBase
{
    [Parameter] public string? Href { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? ImageSrc { get; set; }
    [Parameter] public Sidebar2DataProviderDelegate? DataProvider { get; set; }
    [Parameter] public float Width { get; set; } = 270;
    [Parameter] public Unit WidthUnit { get; set; } = Unit.Px;

    private IReadOnlyList<NavItem> items = [];

    protected override async Task OnParametersSetAsync() => await LoadAsync();

    /// <summary>Asks the data provider again and redraws the menu.</summary>
    public async Task RefreshDataAsync()
    {
        await LoadAsync();
        StateHasChanged();
    }

    private async Task LoadAsync()
    {
        if (DataProvider != null)
            items = (await DataProvider(new Sidebar2DataProviderRequest())).Data;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        string unit = WidthUnit switch { Unit.Percentage => "%", Unit.Rem => "rem", Unit.Em => "em", _ => "px" };
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "bb-sidebar2 d-flex flex-column p-2");
        builder.AddAttribute(2, "style", FormattableString.Invariant($"width: {Width}{unit}"));
        builder.OpenElement(3, "a");
        builder.AddAttribute(4, "class", "navbar-brand d-flex align-items-center gap-2 mb-2");
        builder.AddAttribute(5, "href", Href);
        if (!string.IsNullOrEmpty(ImageSrc))
        {
            builder.OpenElement(6, "img");
            builder.AddAttribute(7, "src", ImageSrc);
            builder.AddAttribute(8, "alt", Title);
            builder.AddAttribute(9, "height", "32");
            builder.CloseElement();
        }
        builder.AddContent(10, Title);
        builder.CloseElement();
        builder.OpenElement(11, "ul");
        builder.AddAttribute(12, "class", "nav nav-pills flex-column");
        // Only top items and their direct children are drawn. Deeper items never appear in this
        // stub, whereas the library's Sidebar2 nests further levels.
        foreach (NavItem item in items.Where(i => string.IsNullOrEmpty(i.ParentId)))
        {
            builder.OpenElement(13, "li");
            builder.SetKey(item.Id ?? item.Text);
            builder.AddAttribute(14, "class", "nav-item");
            RenderItem(builder, item);
            // Children with no Id are never drawn.
            List<NavItem> children = items.Where(i => i.Id != null && i.ParentId == item.Id).ToList();
            if (children.Count > 0)
            {
                builder.OpenElement(15, "ul");
                builder.AddAttribute(16, "class", "nav flex-column ms-3");
                foreach (NavItem child in children)
                {
                    builder.OpenElement(17, "li");
                    builder.SetKey(child.Id ?? child.Text);
                    builder.AddAttribute(18, "class", "nav-item");
                    RenderItem(builder, child);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void RenderItem(RenderTreeBuilder builder, NavItem item)
    {
        string icon = item.CustomIconName ?? (item.IconName == BlazorBootstrap.IconName.QuestionCircle ? "bi bi-question-circle" : "");
        if (string.IsNullOrEmpty(item.Href))
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "nav-link disabled");
        }
        else
        {
            builder.OpenComponent<NavLink>(22);
            builder.AddComponentParameter(23, "class", "nav-link");
            builder.AddComponentParameter(24, "href", item.Href);
            builder.AddComponentParameter(25, "Match", item.Match);
            builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(b => Label(b, icon, item.Text)));
            builder.CloseComponent();
            return;
        }
        Label(builder, icon, item.Text);
        builder.CloseElement();
    }

    private static void Label(RenderTreeBuilder builder, string icon, string? text)
    {
        if (icon.Length > 0)
        {
            builder.OpenElement(30, "i");
            builder.AddAttribute(31, "class", icon + " me-2");
            builder.CloseElement();
        }
        builder.AddContent(32, text);
    }
}
