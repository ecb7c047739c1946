using Core;
using Frontend.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages;

/// <summary>Загруженный профиль класса: только чтение, правится сам файл профиля.</summary>
public sealed class ClassConfigurationComponent : ComponentBase, IDisposable
{
    [Inject] private IBotController botController { get; set; }

    /// <summary>
    /// Subscribed here and detached in Dispose. OnChanged goes through InvokeAsync, so the redraw
    /// runs on the renderer's context whichever thread raises ProfileLoaded.
    /// </summary>
    protected override void OnInitialized() => botController.ProfileLoaded += OnChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container-fluid wf-workspace");
        builder.OpenComponent<WorkspaceHeader>(2);
        builder.AddComponentParameter(3, nameof(WorkspaceHeader.Section), "Играть");
        builder.AddComponentParameter(4, nameof(WorkspaceHeader.Title), "Свой профиль");
        // With no file selected, the subtitle is empty rather than null.
        builder.AddComponentParameter(5, nameof(WorkspaceHeader.Subtitle), botController.SelectedClassFilename ?? string.Empty);
        builder.CloseComponent();

        ClassConfiguration? c = botController.ClassConfig;
        if (c == null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "wf-desc");
            builder.AddContent(8, Loc.T("Профиль не выбран"));
            builder.CloseElement();
            // Also closes the outer div, because the return skips the closing calls at the end of
            // the method.
            builder.CloseElement();
            return;
        }

        builder.OpenElement(10, "table");
        builder.AddAttribute(11, "class", "table table-sm align-middle");
        builder.OpenElement(12, "tbody");
        Row(builder, "Режим", c.Mode.ToString());
        // With GatheringMode off this shows a dash even if Gather is set.
        Row(builder, "Сбор", c.GatheringMode ? Gather(c.Gather) : "—");
        Row(builder, "Клавиша сбора", string.IsNullOrWhiteSpace(c.GatherKey) ? "—" : c.GatherKey);
        Row(builder, "Маршруты", c.Paths.Length == 0 ? "—" : string.Join(", ", c.Paths.Select(p => p.DisplayName)));
        Row(builder, "Почта", c.Mail ? Loc.T("да") : Loc.T("нет"));
        Row(builder, "Маунт", c.UseMount ? Key(c.Mount) : Loc.T("нет"));
        Row(builder, "Взаимодействие", Key(c.Interact));
        Row(builder, "Рыбалка", c.Fish.Sequence.Length == 0 ? "—" : string.Join(", ", c.Fish.Sequence.Select(Key)));
        // One row per integer variable. Its name goes through Loc.T like the fixed labels, and its
        // values are joined, e.g. [1, 5] gives "1, 5".
        foreach ((string name, int[] values) in c.IntVariables)
            Row(builder, name, string.Join(", ", values));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Name "Mount" with key "N" gives "Mount [N]". With a blank key, only the name is shown.
    /// </summary>
    private static string Key(KeyAction k) => string.IsNullOrWhiteSpace(k.Key) ? k.Name : $"{k.Name} [{k.Key}]";

    /// <summary>
    /// OfType drops the nulls, so herbs alone give "травы". Neither herbs nor ore gives an empty
    /// cell, not a dash.
    /// </summary>
    private static string Gather(GatherSettings? g) => g == null ? "—"
        : string.Join(", ", new[] { g.Herbs ? Loc.T("травы") : null, g.Ore ? Loc.T("руда") : null }.OfType<string>());

    /// <summary>
    /// Every row reuses sequence numbers 20–24 and has no key, so rows are diffed by position.
    /// </summary>
    private static void Row(RenderTreeBuilder builder, string label, string value)
    {
        builder.OpenElement(20, "tr");
        builder.OpenElement(21, "th");
        builder.AddContent(22, Loc.T(label));
        builder.CloseElement();
        builder.OpenElement(23, "td");
        builder.AddContent(24, value);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Without this, the controller keeps a reference to the disposed component and keeps asking it
    /// to redraw.
    /// </summary>
    public void Dispose() => botController.ProfileLoaded -= OnChanged;
}
