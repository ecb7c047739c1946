/*
 * Serves the /Settings page as five cards: interface language, window theme, hotkeys (display
 * only), a developer-section switch and the CDN region for icons. Language and the developer
 * switch go through the static L and UiPrefs helpers. Theme and CDN region are read and stored
 * through browser JavaScript functions. Because those JS calls only happen after the first render,
 * the page first paints with defaults: theme "wow", region 0 and no detected-region hint. It then
 * loads the real values and re-renders. Changing the region stores it in the browser and also
 * pushes a concrete region into the injected IconDB.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BlazorBootstrap;
using Core.Database;
using SharedLib;
using System.IO;
using L = Frontend.Shared.Loc;
using System.Threading.Tasks;
using Frontend.Shared;

namespace Frontend.Pages
{
    [Route("/Settings")]
    public class Settings : ComponentBase
    {
        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private IconDB iconDB { get; set; }

        /// <summary>
        /// Holds the id of the highlighted theme button. It keeps "wow" until the first-render JS
        /// read replaces it, and stays "wow" if that read throws.
        /// </summary>
        private string theme = "wow";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container-fluid wf-workspace");

            // Язык интерфейса
            builder.OpenComponent<Card>(2);
            builder.AddComponentParameter(3, "Class", "mt-2");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardHeader>(5);
                card.AddAttribute(6, "ChildContent", (RenderFragment)(header => header.AddContent(7, L.T("Язык интерфейса"))));
                card.CloseComponent();
                card.OpenComponent<CardBody>(9);
                card.AddAttribute(10, "ChildContent", (RenderFragment)(body =>
                {
                    body.OpenElement(11, "p");
                    body.AddAttribute(12, "class", "text-muted small");
                    body.AddContent(13, L.T("Язык бота: меню, главная страница и основные подписи."));
                    body.CloseElement();
                    body.OpenElement(15, "div");
                    body.AddAttribute(16, "class", "btn-group");
                    body.AddAttribute(17, "role", "group");
                    body.OpenElement(18, "button");
                    // The highlight is decided only by L.IsEnglish: English highlighted when true,
                    // Russian otherwise.
                    body.AddAttribute(19, "class", "btn " + (L.IsEnglish ? "btn-outline-secondary" : "btn-primary"));
                    // The handler's receiver is this page, so the page re-renders after L.Set and
                    // the highlight and L.T captions follow the new language.
                    body.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => L.Set("ru")));
                    body.AddContent(21, "Русский");
                    body.CloseElement();
                    body.OpenElement(23, "button");
                    body.AddAttribute(24, "class", "btn " + (L.IsEnglish ? "btn-primary" : "btn-outline-secondary"));
                    body.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => L.Set("en")));
                    body.AddContent(26, "English");
                    body.CloseElement();
                    body.CloseElement();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();

            // Оформление
            builder.OpenComponent<Card>(28);
            builder.AddComponentParameter(29, "Class", "mt-2");
            builder.AddAttribute(30, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardHeader>(31);
                card.AddAttribute(32, "ChildContent", (RenderFragment)(header => header.AddContent(33, L.T("Оформление"))));
                card.CloseComponent();
                card.OpenComponent<CardBody>(35);
                card.AddAttribute(36, "ChildContent", (RenderFragment)(body =>
                {
                    body.OpenElement(37, "p");
                    body.AddAttribute(38, "class", "text-muted small");
                    body.AddContent(39, L.T("Тема окна TILT. Запоминается на этом компьютере."));
                    body.CloseElement();
                    body.OpenElement(41, "div");
                    body.AddAttribute(42, "class", "btn-group");
                    body.AddAttribute(43, "role", "group");
                    // Every theme button reuses sequence numbers 44–47 and has no key. The
                    // renderer matches buttons by position, which stays stable because Themes is a
                    // fixed static array.
                    foreach (var (id, name) in Themes)
                    {
                        body.OpenElement(44, "button");
                        // Only the button whose Id equals the current theme field is primary. An
                        // unknown id returned by JS leaves all three outlined.
                        body.AddAttribute(45, "class", "btn " + (theme == id ? "btn-primary" : "btn-outline-secondary"));
                        // The foreach variable is fresh on each iteration, so each lambda captures
                        // its own id, not the last one.
                        body.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTheme(id)));
                        body.AddContent(47, L.T(name));
                        body.CloseElement();
                    }
                    body.CloseElement();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();

            // Горячие клавиши
            builder.OpenComponent<Card>(49);
            builder.AddComponentParameter(50, "Class", "mt-2");
            builder.AddAttribute(51, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardHeader>(52);
                card.AddAttribute(53, "ChildContent", (RenderFragment)(header => header.AddContent(54, L.T("Горячие клавиши"))));
                card.CloseComponent();
                card.OpenComponent<CardBody>(56);
                card.AddAttribute(57, "ChildContent", (RenderFragment)(body =>
                {
                    body.OpenElement(58, "p");
                    body.AddAttribute(59, "class", "text-muted small");
                    body.AddContent(60, L.T("Работают и когда на экране игра. Нажатие подтверждается звуком."));
                    body.CloseElement();
                    body.OpenElement(62, "div");
                    body.AddAttribute(63, "class", "d-flex flex-column gap-2");
                    body.OpenElement(64, "div");
                    // Raw markup is used so the key combination renders inside a kbd element. The
                    // description after it still goes through L.T.
                    body.AddMarkupContent(65, "<kbd>Ctrl+Shift+F9</kbd> &nbsp;");
                    body.AddContent(66, L.T("пауза / продолжить тот же режим"));
                    body.CloseElement();
                    body.OpenElement(68, "div");
                    body.AddMarkupContent(69, "<kbd>Ctrl+Shift+F10</kbd> &nbsp;");
                    body.AddContent(70, L.T("показать окно TILT поверх игры"));
                    body.CloseElement();
                    body.CloseElement();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();

            // Меню
            builder.OpenComponent<Card>(72);
            builder.AddComponentParameter(73, "Class", "mt-2");
            builder.AddAttribute(74, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardHeader>(75);
                card.AddAttribute(76, "ChildContent", (RenderFragment)(header => header.AddContent(77, L.T("Меню"))));
                card.CloseComponent();
                card.OpenComponent<CardBody>(79);
                card.AddAttribute(80, "ChildContent", (RenderFragment)(body =>
                {
                    body.OpenElement(81, "div");
                    body.AddAttribute(82, "class", "form-check form-switch");
                    body.OpenElement(83, "input");
                    body.AddAttribute(84, "class", "form-check-input");
                    body.AddAttribute(85, "type", "checkbox");
                    body.AddAttribute(86, "id", "devmode");
                    // The switch shows UiPrefs.DevMode as it was at render time.
                    body.AddAttribute(87, "checked", UiPrefs.DevMode);
                    // The pattern match treats anything that is not a boxed true as off, so a null
                    // or non-bool value turns dev mode off.
                    body.AddAttribute(88, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UiPrefs.SetDevMode(e.Value is bool on && on)));
                    body.CloseElement();
                    body.OpenElement(90, "label");
                    body.AddAttribute(91, "class", "form-check-label");
                    body.AddAttribute(92, "for", "devmode");
                    body.AddContent(93, L.T("Показывать раздел «Для разработчика» (сырые данные, перезапуск)"));
                    body.CloseElement();
                    body.CloseElement();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();

            // Регион CDN для иконок
            builder.OpenComponent<Card>(95);
            builder.AddComponentParameter(96, "Class", "mt-2");
            builder.AddAttribute(97, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardHeader>(98);
                card.AddAttribute(99, "ChildContent", (RenderFragment)(header => header.AddContent(100, L.T("Регион CDN для иконок"))));
                card.CloseComponent();
                card.OpenComponent<CardBody>(102);
                card.AddAttribute(103, "ChildContent", (RenderFragment)(body =>
                {
                    body.AddMarkupContent(104, "<p class=\"text-muted small\">Выберите ближайший CDN — иконки будут грузиться быстрее.</p>");
                    body.OpenElement(105, "select");
                    body.AddAttribute(106, "class", "form-select");
                    body.AddAttribute(107, "style", "width: auto;");
                    // The select's value is the int formatted as text, so region 2 selects the
                    // option whose value is "2".
                    body.AddAttribute(108, "value", BindConverter.FormatValue(selectedRegion));
                    // CreateBinder parses the selected string to int, stores it in selectedRegion
                    // first, then persists it. OnRegionChanged relies on that order because it
                    // reads the field, not the argument.
                    body.AddAttribute(109, "onchange", EventCallback.Factory.CreateBinder<int>(this, value =>
                    {
                        selectedRegion = value;
                        return OnRegionChanged();
                    }, selectedRegion));
                    // Marks value as browser-updated, so the renderer keeps the two-way binding in
                    // sync when the user changes the selection.
                    body.SetUpdatesAttributeName("value");
                    body.OpenElement(110, "option");
                    // Option values line up with the mapping used for the detected label: 0
                    // automatic, 1 US, 2 EU, 3 KR, 4 TW.
                    body.AddAttribute(111, "value", "0");
                    body.AddContent(112, "Определять автоматически");
                    body.CloseElement();
                    body.OpenElement(114, "option");
                    body.AddAttribute(115, "value", "1");
                    body.AddContent(116, "US (Америка)");
                    body.CloseElement();
                    body.OpenElement(118, "option");
                    body.AddAttribute(119, "value", "2");
                    body.AddContent(120, "EU (Европа/Африка)");
                    body.CloseElement();
                    body.OpenElement(122, "option");
                    body.AddAttribute(123, "value", "3");
                    body.AddContent(124, "KR (Корея)");
                    body.CloseElement();
                    body.OpenElement(126, "option");
                    body.AddAttribute(127, "value", "4");
                    body.AddContent(128, "TW (Тайвань)");
                    body.CloseElement();
                    body.CloseElement();
                    // The hint appears only after the first-render load sets detectedRegion, so
                    // the first paint has no "detected" text.
                    if (detectedRegion != null)
                    {
                        body.OpenElement(129, "small");
                        body.AddAttribute(130, "class", "text-muted ms-2");
                        body.AddContent(131, "Определён: ");
                        body.AddContent(132, detectedRegion);
                        body.CloseElement();
                    }
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// JS interop is only available once the component has rendered, so all browser reads
        /// happen here and only once.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // A JSException from the theme getter is swallowed, leaving theme at "wow" so the
                // page still works.
                try { theme = await JSRuntime.InvokeAsync<string>("tiltGetTheme"); } catch (JSException) { }
                int region = await JSRuntime.InvokeAsync<int>("LocalStorageHelper.getCdnRegion");
                // Only the UI field is set here; iconDB.Region changes only when the user picks a
                // region.
                selectedRegion = region;
                // Показываем, какой регион сработает при «Определять автоматически», - иначе
                // не очевидно, чем воспользуется бот
                int detected = await JSRuntime.InvokeAsync<int>("LocalStorageHelper.detectCdnRegion");
                // The detected value is mapped to a label with US as fallback: 3 shows "KR", while
                // 0 or 7 both show "US".
                detectedRegion = detected switch
                {
                    1 => "US",
                    2 => "EU",
                    3 => "KR",
                    4 => "TW",
                    _ => "US"
                };
                // OnAfterRenderAsync does not re-render by itself, so without this call the loaded
                // theme, region and hint would stay hidden until the next UI event.
                StateHasChanged();
            }
        }

        /// <summary>
        /// Id is what tiltSetTheme receives and what the theme field is compared against; Name is
        /// passed through L.T for the button caption.
        /// </summary>
        private static readonly (string Id, string Name)[] Themes =
        {
            ("wow", "В стиле WoW"),
            ("dark", "Тёмная"),
            ("light", "Светлая"),
        };

        /// <summary>
        /// The field is set before the JS call, so the page's re-render after the click highlights
        /// the chosen button.
        /// </summary>
        private async Task SetTheme(string id)
        {
            theme = id;
            await JSRuntime.InvokeVoidAsync("tiltSetTheme", id);
        }

        /// <summary>
        /// 0 stands for automatic detection, matching the first option of the select.
        /// </summary>
        private int selectedRegion = 0;
        /// <summary>
        /// Null until the first-render load; after that it always holds one of the four region
        /// labels.
        /// </summary>
        private string? detectedRegion;

        /// <summary>
        /// Example: picking EU stores 2 and sets iconDB.Region to (CdnRegion)2. Picking automatic
        /// stores 0, then asks the browser to detect; if that returns 3, Region becomes
        /// (CdnRegion)3. Unlike the label switch, the detected number is cast directly with no US
        /// fallback.
        /// </summary>
        private async Task OnRegionChanged()
        {
            // Storing 0 as-is keeps automatic mode remembered, instead of pinning whichever region
            // was detected this time.
            await JSRuntime.InvokeVoidAsync("LocalStorageHelper.setCdnRegion", selectedRegion);
            // Обновим регион в БД иконок
            int regionValue = selectedRegion != 0 ? selectedRegion : await JSRuntime.InvokeAsync<int>("LocalStorageHelper.detectCdnRegion");
            iconDB.Region = (CdnRegion)regionValue;
        }
    }
}
