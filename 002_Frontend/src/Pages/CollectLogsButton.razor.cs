/*
 * Renders a button that asks the LogCollector service to gather logs, then shows the returned path
 * or the error text beside it. On Windows it also opens Explorer with that file selected. Nothing
 * renders when no LogCollector is registered.
 */
using System;
using System.Diagnostics;
using Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages
{
    public class CollectLogsButton : ComponentBase
    {
        [Inject]
        IServiceProvider services { get; set; }

        LogCollector collector;
        string message;

        protected override void OnInitialized()
        {
            // Null when LogCollector isn't registered, which hides the whole component.
            collector = services.GetService(typeof(LogCollector)) as LogCollector;
        }

        void Collect()
        {
            // Blazor re-renders after the click handler returns, so the message set here appears
            // without an explicit StateHasChanged.
            try
            {
                var path = collector.Collect();
                message = "Готово: " + path;
                // The /select switch makes Explorer open the containing folder with the file
                // highlighted. The path is quoted so that spaces in it survive.
                if (OperatingSystem.IsWindows()) Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch (Exception ex)
            {
                // Any failure, including one from Process.Start after a successful collect,
                // replaces the message instead of propagating.
                message = "Не удалось: " + ex.Message;
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (collector != null)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "mb-2");
                __builder.OpenElement(2, "button");
                __builder.AddAttribute(3, "class", "btn btn-outline-secondary btn-sm");
                __builder.AddAttribute(4, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Collect));
                __builder.AddMarkupContent(5, "<i class=\"bi bi-file-earmark-zip\"></i> Собрать журнал");
                __builder.CloseElement();
                if (message != null)
                {
                    __builder.OpenElement(6, "span");
                    __builder.AddAttribute(7, "class", "ms-2");
                    __builder.AddContent(8, message);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
        }
    }
}
