using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using BlazorBootstrap;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using SharedLib;
using Core.Database;
using Game;
using Core;

namespace Frontend.Shared
{
    public partial class MainLayout : LayoutComponentBase, IDisposable
    {
        /// <summary>
        /// Resolved through the provider so the licence and update services can be absent;
        /// GetService then returns null and both features switch off.
        /// </summary>
        [Inject]
        private IServiceProvider services { get; set; } = default!;
        /// <summary>
        /// Set by the reference capture while the sidebar renders; OnChanged dereferences it, so it
        /// must exist before any refresh.
        /// </summary>
        BlazorBootstrap.Sidebar2? sidebar;

        LicenseService? license;
        UpdateService? updates;

        [Inject]
        private NavigationManager navigation { get; set; } = default!;
        [Inject]
        private IconDB iconDB { get; set; } = default!;
        [Inject]
        private IJSRuntime JSRuntime { get; set; } = default!;
        [Inject]
        private StartupClientVersion client { get; set; } = default!;
        [Inject]
        private WowProcess process { get; set; } = default!;
        [Inject]
        private AddonConfigurator addonConfigurator { get; set; } = default!;
        [Inject]
        private IMailSettingsService mailSettings { get; set; } = default!;
        [Inject]
        private IBotController botController { get; set; } = default!;
        [Inject]
        private ILogger logger { set; get; } = default!;

        /// <summary>
        /// Rebuilt on every sidebar data request; AddGroup and AddItem append to this field.
        /// </summary>
        List<NavItem> navItems = new();

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Sequence numbers are fixed per source position and the renderer diffs by them, so
            // each must stay unique and unchanged.
            __builder.OpenComponent<BlazorBootstrap.BlazorBootstrapLayout>(0);
            __builder.AddAttribute(1, "SidebarSection", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<BlazorBootstrap.Sidebar2>(2);
                __builder2.AddComponentParameter(3, "Href", "/");
                __builder2.AddComponentParameter(4, "Title", "TILT");
                __builder2.AddComponentParameter(5, "ImageSrc", "_content/Frontend/img/tilt-logo.svg");
                __builder2.AddComponentParameter(6, "DataProvider", (BlazorBootstrap.Sidebar2DataProviderDelegate)(Sidebar2DataProvider));
                __builder2.AddComponentParameter(7, "Width", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<float>(210F));
                __builder2.AddComponentParameter(8, "WidthUnit", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BlazorBootstrap.Unit>(BlazorBootstrap.Unit.Px));
                __builder2.AddComponentReferenceCapture(9, (__value) => {
                    sidebar = (BlazorBootstrap.Sidebar2)__value;
                }
                );
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(10, "ContentSection", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                // The banner is hidden on the License page because its button links there.
                var upd = updates?.Available;
                if (upd != null && !onLicensePage) {
                    __builder2.OpenElement(11, "div");
                    __builder2.AddAttribute(12, "class", "alert alert-info d-flex flex-wrap align-items-center gap-2 m-2 py-2");
                    __builder2.OpenElement(13, "span");
                    __builder2.AddContent(14, Loc.T("Доступна новая версия TILT")); __builder2.AddContent(15, " ");
                    __builder2.OpenElement(16, "b");
                    __builder2.AddContent(17, upd.Version);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(18, "\r\n                ");
                    __builder2.OpenElement(19, "a");
                    __builder2.AddAttribute(20, "class", "btn btn-sm btn-primary");
                    __builder2.AddAttribute(21, "href", "/License");
                    __builder2.AddContent(22, Loc.T("Обновить"));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                // Until a language is chosen, the picker replaces everything else, including the
                // licence panel and the page body.
                if (!Loc.Chosen)
                {
                    __builder2.OpenElement(23, "div");
                    __builder2.AddAttribute(24, "class", "d-flex justify-content-center mt-5");
                    __builder2.OpenElement(25, "div");
                    __builder2.AddAttribute(26, "class", "card");
                    __builder2.AddAttribute(27, "style", "max-width: 460px; width: 100%;");
                    __builder2.OpenElement(28, "div");
                    __builder2.AddAttribute(29, "class", "card-body text-center");
                    __builder2.AddMarkupContent(30, "<h4 class=\"mb-1\">Выберите язык</h4>\r\n                        ");
                    __builder2.AddMarkupContent(31, "<h5 class=\"text-muted mb-4\">Choose your language</h5>\r\n                        ");
                    __builder2.OpenElement(32, "div");
                    __builder2.AddAttribute(33, "class", "d-grid gap-2");
                    __builder2.OpenElement(34, "button");
                    __builder2.AddAttribute(35, "class", "btn btn-lg btn-primary");
                    // Loc.Set raises Loc.Changed, and OnLanguageChanged then reloads the page in
                    // the new language.
                    __builder2.AddAttribute(36, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Loc.Set("ru")));
                    __builder2.AddMarkupContent(37, "Русский");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(38, "\r\n                            ");
                    __builder2.OpenElement(39, "button");
                    __builder2.AddAttribute(40, "class", "btn btn-lg btn-primary");
                    __builder2.AddAttribute(41, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Loc.Set("en")));
                    __builder2.AddContent(42, "English");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(43, "\r\n                        ");
                    __builder2.AddMarkupContent(44, "<p class=\"text-muted small mt-3 mb-0\">Можно сменить позже в «Настройки». · You can change it later in Settings.</p>");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                else if (license != null && !LicenseService.Allowed && !onLicensePage)
                {
                    __builder2.OpenComponent<LicensePanel>(45);
                    __builder2.CloseComponent();
                }
                else
                {
                    __builder2.AddContent(46, Body);
                }
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(47, "\r\n\r\n\r\n\r\n");
            // Blazor's client script shows the element with this id on an unhandled error and
            // wires the reload and dismiss classes.
            __builder.AddMarkupContent(48, "<div id=\"blazor-error-ui\">\r\n    Произошла непредвиденная ошибка.\r\n    <a href class=\"reload\">Перезагрузить</a>\r\n    <a class=\"dismiss\">🗙</a></div>");
        }
    }
}
