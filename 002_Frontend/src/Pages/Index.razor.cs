using Core;
using Frontend.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages;

/// <summary>
/// Старт: выбор профиля, состояние бота и кнопка старт/стоп. Ссылки «/?mode=gather» и
/// «/?mode=fish» со страницы профессий запускают бота в этом режиме.
/// </summary>
[Route("/")]
public sealed class Index : ComponentBase, IDisposable
{
    [Inject] private IBotController botController { get; set; }
    [Inject] private DataConfig dataConfig { get; set; }
    [Inject] private GatherAutoStarter starter { get; set; }

    /// <summary>
    /// Null when the address has no mode, e.g. plain "/".
    /// </summary>
    [SupplyParameterFromQuery(Name = "mode")] public string? StartMode { get; set; }

    /// <summary>The running goal changes without an event: the status line is redrawn each second.</summary>
    public const int REFRESH_MS = 1000;

    private string? message;
    private string? startedMode;
    private Timer? timer;

    protected override void OnInitialized()
    {
        botController.StatusChanged += OnChanged;
        botController.ProfileLoaded += OnChanged;
        // First tick after one second, then every second. Ticks run on a pool thread and redraw
        // only while the bot runs.
        timer = new Timer(_ => { if (botController.IsBotActive) OnChanged(); }, null, REFRESH_MS, REFRESH_MS);
    }

    protected override void OnParametersSet()
    {
        // Each link starts once: a redraw of the same address does not start the bot again.
        if (StartMode == null || StartMode == startedMode)
            return;
        // Recorded before the active check, so a link opened while the bot runs is used up and
        // will not start the bot after it stops.
        startedMode = StartMode;
        if (botController.IsBotActive)
            return;
        // The Gather page's links: the starter picks the profile and route and starts the bot.
        message = StartMode.ToLowerInvariant() switch
        {
            "gather" => starter.Start(starter.Choice) is { Ok: false } plan ? plan.Error : null,
            "fish" => starter.StartFish(),
            _ => null,
        };
    }

    private string[] Profiles()
        => Directory.Exists(dataConfig.Class)
            ? Directory.EnumerateFiles(dataConfig.Class, "*.json").Select(Path.GetFileName).Order().ToArray()!
            : [];

    private void Load(ChangeEventArgs e)
    {
        // The empty "Профиль…" option sends "" and loads nothing.
        if (e.Value is string file && file.Length > 0)
            botController.LoadClassProfile(file);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container-fluid wf-workspace");
        builder.OpenComponent<WorkspaceHeader>(2);
        builder.AddComponentParameter(3, nameof(WorkspaceHeader.Section), "Играть");
        builder.AddComponentParameter(4, nameof(WorkspaceHeader.Title), "Старт");
        builder.AddComponentParameter(5, nameof(WorkspaceHeader.Subtitle), "Профиль, состояние бота, старт и стоп");
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "d-flex gap-2 align-items-center mb-3");
        builder.OpenElement(12, "select");
        builder.AddAttribute(13, "class", "form-select form-select-sm w-auto");
        // The profile cannot be changed while the bot runs.
        builder.AddAttribute(14, "disabled", botController.IsBotActive);
        builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Load));
        builder.OpenElement(16, "option");
        builder.AddAttribute(17, "value", string.Empty);
        builder.AddContent(18, Loc.T("Профиль…"));
        builder.CloseElement();
        foreach (string file in Profiles())
        {
            builder.OpenElement(19, "option");
            builder.AddAttribute(20, "value", file);
            // Keeps the dropdown on the loaded file after ProfileLoaded redraws the page.
            builder.AddAttribute(21, "selected", file == botController.SelectedClassFilename);
            builder.AddContent(22, file);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenComponent<ToggleButton>(23);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<CurrentStatusCard>(28);
        builder.CloseComponent();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "wf-desc");
        builder.AddContent(32, Status());
        builder.CloseElement();
        if (message != null)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "text-warning");
            builder.AddContent(35, Loc.T(message));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private string Status()
    {
        ClassConfiguration? config = botController.ClassConfig;
        if (config == null)
            return Loc.T("Профиль не выбран");
        string state = botController.IsBotActive
            ? Loc.T("Работает") + ": " + (botController.GoapAgent?.CurrentGoal?.DisplayName ?? "…")
            : Loc.T("Остановлен");
        // Reads as "{file} · {Mode} · {state}".
        return $"{botController.SelectedClassFilename} · {config.Mode} · {state}";
    }

    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Stops the ticks and detaches both events, so the controller no longer holds this page.
        timer?.Dispose();
        botController.StatusChanged -= OnChanged;
        botController.ProfileLoaded -= OnChanged;
    }
}
