using Core;
using Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Shared;

/// <summary>
/// The bot's state in one badge for the page headers: no game, running or stopped. Redrawn when the
/// bot starts or stops.
/// </summary>
public class BotStatusPill : ComponentBase, IDisposable
{
    [Inject] private IBotController botController { get; set; }
    [Inject] private WowProcess process { get; set; }

    /// <summary>
    /// Unsubscribed in Dispose, so a closed page leaves no handler on the controller.
    /// </summary>
    protected override void OnInitialized() => botController.StatusChanged += OnStatusChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The game process is checked first: with no game the badge says so even when the bot is
        // flagged active.
        var (tone, icon, text) = !process.IsRunning ? ("secondary", "bi-plug", "Игра не запущена")
            : botController.IsBotActive ? ("success", "bi-play-circle-fill", "Бот работает")
            : ("secondary", "bi-pause-circle", "Бот остановлен");
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "badge rounded-pill text-bg-" + tone);
        builder.OpenElement(2, "i");
        builder.AddAttribute(3, "class", "bi " + icon);
        builder.CloseElement();
        builder.AddContent(4, " " + Loc.T(text));
        builder.CloseElement();
    }

    /// <summary>
    /// The event may be raised off the render thread. InvokeAsync moves the redraw onto the
    /// component's dispatcher.
    /// </summary>
    private void OnStatusChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => botController.StatusChanged -= OnStatusChanged;
}
