/*
 * Serves the /Screenshot page and shows a live view of the game screen. The page lays out a
 * workspace header with the bot status pill, then a ScreenshotComponent in stretched mode. The
 * component reads the shared IWowScreen.EnablePostProcess flag on every render. When the flag is
 * on, it shows the provider's current ScreenImage as a JPEG. When it is off, it shows a clickable
 * placeholder instead. After its first render the component subscribes to screen.OnChanged so each
 * change triggers a re-render, and Dispose removes that subscription.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SharedLib;
using Game;
using Frontend.Shared;
using BlazorBootstrap;
using Microsoft.AspNetCore.Components.Web;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;

namespace Frontend.Pages
{
    [Route("/Screenshot")]
    public class Screenshot : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container-fluid wf-workspace");

            builder.OpenComponent<WorkspaceHeader>(2);
            builder.AddComponentParameter(3, "Section", "Персонаж");
            builder.AddComponentParameter(4, "Title", "Экран игры");
            builder.AddComponentParameter(5, "Subtitle", "Что видит бот прямо сейчас");
            builder.AddComponentParameter(6, "Description", "Живая картинка с экрана WoW, снятая тем же способом, каким бот читает данные аддона. Полезно, если бот ведёт себя странно, а игра не на виду.");
            // The status pill goes into the header's ChildContent slot, so the header decides
            // where it appears.
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<BotStatusPill>(8);
                header.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<ScreenshotComponent>(10);
            // Stretch true selects the "img-filled" class for the image; false would give
            // "img-filled-half".
            builder.AddComponentParameter(11, "Stretch", true);
            builder.CloseComponent();

            builder.CloseElement();
        }
    }

    /// <summary>
    /// The flag that gates the image lives on the injected IWowScreen, not on this component, so
    /// every instance and any other code reading the flag see the same on/off state.
    /// </summary>
    public class ScreenshotComponent : ComponentBase, IDisposable
    {
        [Inject] private IScreenImageProvider provider { get; set; }
        [Inject] private IWowScreen screen { get; set; }

        [Parameter] public bool Stretch { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tilt-screen");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "tilt-screen-bar");
            builder.OpenElement(4, "button");
            // Button style and label follow the flag: primary with an eye icon while the view is
            // off, outlined with a crossed-eye icon while it is on.
            builder.AddAttribute(5, "class", "btn btn-sm " + (screen.EnablePostProcess ? "btn-outline-secondary" : "btn-primary"));
            // The callback is created with this as receiver, so Blazor re-renders the component
            // after Toggle returns, and the button changes even if no OnChanged event arrives.
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
            builder.OpenElement(7, "i");
            builder.AddAttribute(8, "class", "bi " + (screen.EnablePostProcess ? "bi-eye-slash" : "bi-eye"));
            builder.CloseElement();
            builder.AddMarkupContent(9, " ");
            builder.AddContent(10, screen.EnablePostProcess ? "Скрыть экран" : "Показать экран игры");
            builder.CloseElement();
            builder.CloseElement();

            if (screen.EnablePostProcess)
            {
                builder.OpenElement(11, "img");
                builder.AddAttribute(12, "class", Stretch ? "img-filled" : "img-filled-half");
                // Each render encodes the whole current ScreenImage to JPEG and embeds it as a
                // base64 data URI, so every OnChanged event costs one full encode.
                builder.AddAttribute(13, "src", provider.ScreenImage.ToBase64String(JpegFormat.Instance));
                builder.AddAttribute(14, "alt", "Экран игры");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "tilt-screen-off");
                // The whole placeholder is clickable and calls the same Toggle as the button.
                builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
                builder.AddMarkupContent(18, "<i class=\"bi bi-display\"></i> ");
                builder.AddMarkupContent(19, "<span>Показ выключен, чтобы не тратить процессор. Нажмите, чтобы включить.</span>");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Subscribing only on the first render adds exactly one handler per instance; later
        /// renders would otherwise stack duplicate handlers.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                screen.OnChanged += ImageChanged;
            }
        }

        /// <summary>
        /// Removing the handler stops the shared screen object from calling back into a component
        /// that is no longer rendered.
        /// </summary>
        public void Dispose()
        {
            screen.OnChanged -= ImageChanged;
        }

        protected void Toggle()
        {
            screen.EnablePostProcess = !screen.EnablePostProcess;
        }

        /// <summary>
        /// OnChanged can be raised off the renderer's thread, so StateHasChanged is sent through
        /// InvokeAsync to the component's dispatcher.
        /// </summary>
        private async void ImageChanged()
        {
            await InvokeAsync(StateHasChanged);
        }
    }
}
