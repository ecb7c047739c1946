/*
 * Renders a small start/stop button for the bot: its colour, icon and label follow
 * botController.IsBotActive, and a click toggles the bot status. The button is disabled when the
 * parent sets Disable or no class file is selected. OnInitialized checks the selection and
 * subscribes to ProfileLoaded and StatusChanged, and Dispose detaches both. Each event triggers a
 * re-render through InvokeAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using BlazorBootstrap;
using Core;

namespace Frontend.Pages;

public class ToggleButton : ComponentBase, IDisposable
{
    [Inject] private IBotController botController { get; set; }
    [Parameter] public bool Disable { get; set; }
    /// <summary>
    /// Recomputed only in ValidateButton, which runs at initialization and after each profile load.
    /// </summary>
    private bool DisableButton { get; set; }

    protected override void OnInitialized()
    {
        ValidateButton();
        botController.ProfileLoaded += OnProfileLoaded;
        botController.StatusChanged += OnStatusChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BlazorBootstrap.Button>(0);
        // Red while the bot runs and green while it is stopped; the icon and text switch the same
        // way.
        builder.AddComponentParameter(1, nameof(BlazorBootstrap.Button.Color), botController.IsBotActive ? ButtonColor.Danger : ButtonColor.Success);
        builder.AddComponentParameter(2, nameof(BlazorBootstrap.Button.Size), ButtonSize.Small);
        builder.AddComponentParameter(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleBot));
        builder.AddComponentParameter(4, nameof(BlazorBootstrap.Button.Disabled), Disable || DisableButton);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(6, "i");
            content.AddAttribute(7, "class", "bi " + (botController.IsBotActive ? "bi-stop-fill" : "bi-play-fill"));
            content.CloseElement();
            content.AddMarkupContent(8, " ");
            content.AddContent(9, botController.IsBotActive ? "Стоп" : "Старт");
        }));
        builder.CloseComponent();
    }

    public void Dispose()
    {
        botController.StatusChanged -= OnStatusChanged;
        botController.ProfileLoaded -= OnProfileLoaded;
    }

    /// <summary>
    /// Events may be raised off the render thread, so the redraw is marshalled through InvokeAsync.
    /// </summary>
    private void OnStatusChanged() => InvokeAsync(StateHasChanged);

    private void ToggleBot() => botController.ToggleBotStatus(false);

    /// <summary>
    /// A new profile can change the selected class file, so the disable flag is refreshed before
    /// redrawing.
    /// </summary>
    private void OnProfileLoaded()
    {
        ValidateButton();
        OnStatusChanged();
    }

    private void ValidateButton() => DisableButton = string.IsNullOrEmpty(botController.SelectedClassFilename);
}
