/*
 * Renders a settings page with two cards, one for the license key and one for application updates.
 * Both card bodies read their state from the injected services on every render: license status,
 * key, expiry and message; update availability, progress and message; and the log upload flag.
 * User actions call back into those same services. The component subscribes to each service's
 * Changed event in OnInitialized, re-renders through InvokeAsync, and removes the same handlers in
 * Dispose. Its own state is limited to the typed key, the chosen rouble plan, the key visibility
 * toggle and a busy flag that blocks overlapping activations.
 */
using Core;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BlazorBootstrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Frontend.Shared
{
    public class LicensePanel : ComponentBase, IDisposable
    {
        [Inject] private IBotController botController { get; set; } = default!;
        [Inject] private LogUploadService logUpload { get; set; } = default!;
        [Inject] private UpdateService updates { get; set; } = default!;
        [Inject] private LicenseService license { get; set; } = default!;

        /// <summary>
        /// When false, ShownKey masks the middle of the key. The eye button flips it, and because
        /// the button is an event callback on this component, the next render shows the new form.
        /// </summary>
        private bool showKey;
        /// <summary>
        /// True only while an Activate call is awaiting the license service. It disables the
        /// activate button and makes a second Activate, such as from the Enter key, return at once.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Must always be one of the MarketPlans keys, because the marketplace links index the
        /// dictionary with it. The default and the select options both come from those keys.
        /// </summary>
        private string marketPlan = "m1";
        private string input = string.Empty;

        /// <summary>
        /// Chooses the English or default page variant of the purchase site from the current UI
        /// language. It is recomputed on each access, so a language switch shows up on the next
        /// render.
        /// </summary>
        static string BuyUrl => "https://licensing.example:2087" + (Loc.IsEnglish ? "/en#plans" : "/#plans");

        /// <summary>
        /// Maps each plan key to two marketplace product ids, used only to build the two outside
        /// purchase links, and to the duration label in each language. Dictionary order here is the
        /// order of the options in the select.
        /// </summary>
        private static readonly Dictionary<string, (int Ggsel, int Plati, string RuDur, string EnDur)> MarketPlans = new()
        {
            ["trial"] = (104907978, 6462385, "30 минут", "30 minutes"),
            ["m1"] = (104908033, 6462387, "30 дней", "30 days"),
            ["m3"] = (104908037, 6462390, "90 дней", "90 days"),
            ["m6"] = (104908042, 6462393, "180 дней", "180 days"),
            ["y1"] = (104908043, 6462394, "365 дней", "365 days"),
        };

        /// <summary>
        /// The second card starts at sequence 5 because RenderCard uses seq, seq+1 and seq+2, so
        /// the first card takes 2 to 4.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container-fluid wf-workspace");
            RenderCard(builder, 2, Loc.T("Лицензия TILT"), LicenseBody);
            RenderCard(builder, 5, Loc.T("Обновление"), UpdateBody);
            builder.CloseElement();
        }

        /// <summary>
        /// Wraps a body fragment in a Card with a header holding the title. The inner fragment has
        /// its own sequence space starting at 0, so callers only reserve three numbers in the outer
        /// builder.
        /// </summary>
        private static void RenderCard(RenderTreeBuilder builder, int seq, string title, RenderFragment body)
        {
            builder.OpenComponent<Card>(seq);
            builder.AddComponentParameter(seq + 1, "Class", "mt-2");
            builder.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardHeader>(0);
                card.AddAttribute(1, "ChildContent", (RenderFragment)(header => header.AddContent(0, title)));
                card.CloseComponent();
                card.OpenComponent<CardBody>(2);
                card.AddAttribute(3, "ChildContent", body);
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void LicenseBody(RenderTreeBuilder b)
        {
            // There are three display states. The first is Valid with a known expiry. The second
            // is Invalid. Everything else falls to the purchase prompt, including a Valid status
            // whose Expires is null.
            var valid = license.Status == LicenseService.State.Valid;
            if (valid && license.Expires is DateTime expires)
            {
                b.OpenElement(0, "p");
                b.OpenElement(1, "span");
                b.AddAttribute(2, "class", "badge bg-success me-2");
                b.AddContent(3, Loc.T("Действует"));
                b.CloseElement();
                b.AddContent(4, " " + Loc.T("до") + " ");
                b.OpenElement(5, "b");
                // The expiry is shown in local time here, while Left measures it against UtcNow,
                // so the stored value is treated as UTC.
                b.AddContent(6, expires.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                b.CloseElement();
                b.AddContent(7, " ");
                b.OpenElement(8, "span");
                b.AddAttribute(9, "class", "text-muted ms-2");
                b.AddContent(10, $"({Left(expires)})");
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(11, "p");
                b.AddAttribute(12, "class", "text-muted small mb-3");
                b.AddContent(13, Loc.T("Ключ") + ": ");
                b.OpenElement(14, "code");
                b.AddContent(15, ShownKey());
                b.CloseElement();
                b.AddContent(16, " ");
                b.OpenElement(17, "button");
                b.AddAttribute(18, "class", "btn btn-link btn-sm p-0 ms-2 align-baseline");
                // Only flips the local flag. The EventCallback re-renders the component
                // afterwards, which updates the masked key, the icon and the tooltip together.
                b.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showKey = !showKey; }));
                b.AddAttribute(20, "title", Loc.T(showKey ? "Скрыть ключ" : "Показать ключ"));
                b.OpenElement(21, "i");
                b.AddAttribute(22, "class", "bi " + (showKey ? "bi-eye-slash" : "bi-eye"));
                b.CloseElement();
                b.AddContent(23, " " + Loc.T(showKey ? "скрыть" : "показать"));
                b.CloseElement();
                b.CloseElement();
            }
            else if (license.Status == LicenseService.State.Invalid)
            {
                b.OpenElement(24, "p");
                b.OpenElement(25, "span");
                b.AddAttribute(26, "class", "badge bg-danger me-2");
                b.AddContent(27, Loc.T("Не действует"));
                b.CloseElement();
                b.AddContent(28, ShownKey());
                b.CloseElement();
            }
            else
            {
                b.OpenElement(29, "p");
                b.AddContent(30, Loc.T("Чтобы запустить бота, введите ключ. Купить его можно на сайте TILT: картой, СБП или криптовалютой; пробный ключ на 30 минут - тоже там."));
                b.CloseElement();
            }

            b.OpenElement(31, "div");
            b.AddAttribute(32, "class", "d-flex flex-wrap gap-2 align-items-center");
            b.OpenElement(33, "input");
            b.AddAttribute(34, "class", "form-control");
            b.AddAttribute(35, "style", "max-width: 340px; font-family: Consolas, monospace");
            b.AddAttribute(36, "placeholder", "TILT-XXXX-XXXX-XXXX-XXXX");
            // Enter triggers the same Activate as the button. This path is not stopped by the
            // button's disabled state, so it relies on the guard inside Activate.
            b.AddAttribute(37, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => e.Key == "Enter" ? Activate() : Task.CompletedTask));
            b.AddAttribute(38, "value", BindConverter.FormatValue(input));
            // The value attribute, the oninput binder and SetUpdatesAttributeName form a
            // per-keystroke two-way binding. Without it, input would not change while typing, and
            // the activate button's disabled state would not follow the text.
            b.AddAttribute(39, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => input = value, input));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.OpenElement(40, "button");
            b.AddAttribute(41, "class", "btn btn-primary");
            b.AddAttribute(42, "disabled", busy || string.IsNullOrWhiteSpace(input));
            b.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Activate));
            // The label changes to extend only for a valid non-trial license, matching the note
            // that a new key adds its term to the remaining one.
            b.AddContent(44, valid && !license.IsTrial ? Loc.T("Продлить") : Loc.T("Активировать"));
            b.CloseElement();
            b.OpenElement(45, "a");
            b.AddAttribute(46, "class", "btn btn-warning");
            b.AddAttribute(47, "href", BuyUrl);
            b.AddAttribute(48, "target", "_blank");
            b.AddAttribute(49, "rel", "noopener");
            b.AddMarkupContent(50, "<i class=\"bi bi-cart\"></i> ");
            b.AddContent(51, Loc.IsEnglish ? "Pay with crypto" : "Оплатить криптовалютой");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(52, "div");
            b.AddAttribute(53, "class", "d-flex flex-wrap gap-2 align-items-center mt-2");
            b.OpenElement(54, "label");
            b.AddAttribute(55, "for", "marketDays");
            b.AddContent(56, Loc.IsEnglish ? "Pay in rubles" : "Оплатить в рублях");
            b.CloseElement();
            b.OpenElement(57, "select");
            b.AddAttribute(58, "id", "marketDays");
            b.AddAttribute(59, "class", "form-select w-auto");
            b.AddAttribute(60, "value", BindConverter.FormatValue(marketPlan));
            b.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => marketPlan = value, marketPlan));
            b.SetUpdatesAttributeName("value");
            // The option elements reuse sequence numbers 62 to 64 on each loop pass, which the
            // Blazor diff accepts for elements emitted in a loop.
            foreach (var plan in MarketPlans)
            {
                b.OpenElement(62, "option");
                b.AddAttribute(63, "value", plan.Key);
                b.AddContent(64, Loc.IsEnglish ? plan.Value.EnDur : plan.Value.RuDur);
                b.CloseElement();
            }
            b.CloseElement();
            // Both links are rebuilt from the selected plan on each render. MarketLink uses six
            // sequence numbers, so the second link starts at 71 and the next free number is 77.
            MarketLink(b, 65, $"https://ggsel.net/catalog/product/{MarketPlans[marketPlan].Ggsel}", "GGsel");
            MarketLink(b, 71, $"https://plati.market/itm/{MarketPlans[marketPlan].Plati}", "Plati.Market");
            b.CloseElement();

            if (valid && !license.IsTrial)
            {
                b.OpenElement(77, "p");
                b.AddAttribute(78, "class", "text-muted small mt-2");
                b.AddContent(79, Loc.T("Новый ключ прибавит свой срок к оставшемуся."));
                b.CloseElement();
            }

            if (!string.IsNullOrEmpty(license.Message))
            {
                b.OpenElement(80, "p");
                // The message is green when the license is valid and amber otherwise, whatever the
                // message says.
                b.AddAttribute(81, "class", "mt-2 " + (valid ? "text-success" : "text-warning"));
                b.AddContent(82, license.Message);
                b.CloseElement();
            }

            b.OpenElement(83, "p");
            b.AddAttribute(84, "class", "text-muted small mt-3 mb-0");
            b.AddContent(85, Loc.T("Ключ работает на одном компьютере. Перенести его на другой можно раз в неделю - просто введите ключ там."));
            b.CloseElement();

            // The log upload opt-in is offered only while the license is valid.
            if (valid)
            {
                b.OpenElement(86, "label");
                b.AddAttribute(87, "class", "d-flex align-items-start gap-2 mt-3 mb-0");
                b.OpenElement(88, "input");
                b.AddAttribute(89, "type", "checkbox");
                b.AddAttribute(90, "class", "form-check-input mt-1");
                b.AddAttribute(91, "checked", logUpload.Enabled);
                b.AddAttribute(92, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleLogs));
                b.CloseElement();
                b.OpenElement(93, "span");
                b.AddContent(94, Loc.T("Отправлять журнал работы на сервер TILT"));
                b.OpenElement(95, "span");
                b.AddAttribute(96, "class", "d-block text-muted small");
                b.AddContent(97, Loc.T("Чтобы разобрать сбой, не пересылая файлы руками. Ключ лицензии в журнал не попадает. Если сервер недоступен, бот работает как обычно."));
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
        }

        /// <summary>
        /// Emits an outbound button-style link that opens in a new tab. It takes sequence numbers
        /// seq through seq+5.
        /// </summary>
        private static void MarketLink(RenderTreeBuilder b, int seq, string href, string text)
        {
            b.OpenElement(seq, "a");
            b.AddAttribute(seq + 1, "class", "btn btn-outline-secondary");
            b.AddAttribute(seq + 2, "href", href);
            b.AddAttribute(seq + 3, "target", "_blank");
            b.AddAttribute(seq + 4, "rel", "noopener");
            b.AddContent(seq + 5, text);
            b.CloseElement();
        }

        private void UpdateBody(RenderTreeBuilder b)
        {
            b.OpenElement(0, "p");
            b.AddAttribute(1, "class", "mb-2");
            b.AddContent(2, Loc.T("Версия") + ": ");
            b.OpenElement(3, "b");
            b.AddContent(4, LicenseService.AppVersion);
            b.CloseElement();
            b.CloseElement();

            var release = updates.Available;
            // With a release on offer, the card shows install; otherwise it shows a manual check
            // button. Both call into UpdateService, which raises Changed to refresh this view.
            if (release is not null)
            {
                b.OpenElement(5, "p");
                b.AddContent(6, Loc.T("Доступна версия") + " ");
                b.OpenElement(7, "b");
                b.AddContent(8, release.Version);
                b.CloseElement();
                b.AddContent(9, string.IsNullOrEmpty(release.Notes) ? "" : ": " + release.Notes);
                b.CloseElement();
                b.OpenElement(10, "button");
                b.AddAttribute(11, "class", "btn btn-primary");
                // The install button stays disabled while the update service reports Busy, so a
                // second install cannot start from this page during a download.
                b.AddAttribute(12, "disabled", updates.Busy);
                b.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Install));
                b.AddContent(14, Loc.T("Обновить и перезапустить"));
                b.CloseElement();
                if (botController.IsBotActive)
                {
                    b.OpenElement(15, "span");
                    b.AddAttribute(16, "class", "text-muted small ms-2");
                    b.AddContent(17, Loc.T("Бот будет остановлен."));
                    b.CloseElement();
                }
            }
            else
            {
                b.OpenElement(18, "button");
                b.AddAttribute(19, "class", "btn btn-outline-secondary btn-sm");
                b.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckUpdates));
                b.AddContent(21, Loc.T("Проверить обновления"));
                b.CloseElement();
            }

            if (!string.IsNullOrEmpty(updates.Message))
            {
                b.OpenElement(22, "p");
                b.AddAttribute(23, "class", "mt-2 text-muted");
                b.AddContent(24, updates.Message + " ");
                // A percentage is appended only while busy and above zero, so a finished or
                // not-yet-started task shows just the message.
                b.AddContent(25, updates.Busy && updates.Progress > 0 ? updates.Progress + "%" : "");
                b.CloseElement();
            }
        }

        /// <summary>
        /// Keys shorter than 9 characters, or any key while showKey is set, are returned unchanged.
        /// Otherwise the first 5 and last 4 characters are kept and only letters and digits in
        /// between become bullets. For example, TILT-XXXX-XXXX-XXXX-XXXX shows as
        /// TILT-••••-••••-••••-XXXX, so the dashes keep the layout readable.
        /// </summary>
        private string ShownKey()
        {
            // A null key is treated as empty, which takes the short-key path and renders nothing.
            var key = license.Key ?? string.Empty;
            if (showKey || key.Length < 9) return key;
            var head = key[..5];
            var tail = key[^4..];
            var mid = key[5..^4];
            return head + Regex.Replace(mid, "[A-Za-z0-9]", "•") + tail;
        }

        /// <summary>
        /// All three services share the one OnChanged handler. Any change in license state, update
        /// state or log upload setting re-renders the whole page.
        /// </summary>
        protected override void OnInitialized()
        {
            license.Changed += OnChanged;
            updates.Changed += OnChanged;
            logUpload.Changed += OnChanged;
        }

        /// <summary>
        /// Unsubscribes the same handlers, so the services no longer call StateHasChanged on this
        /// component after it is disposed.
        /// </summary>
        public void Dispose()
        {
            license.Changed -= OnChanged;
            updates.Changed -= OnChanged;
            logUpload.Changed -= OnChanged;
        }

        /// <summary>
        /// The checkbox change value may arrive as a bool or as the string "true", and both are
        /// accepted. Anything else, including null, turns uploading off.
        /// </summary>
        private void ToggleLogs(ChangeEventArgs e) =>
            logUpload.SetEnabled(e.Value is bool b ? b : e.Value as string == "true");

        /// <summary>
        /// Service events can be raised outside the renderer's synchronization context, so
        /// InvokeAsync dispatches StateHasChanged onto it.
        /// </summary>
        private void OnChanged() => InvokeAsync(StateHasChanged);

        private async Task Activate()
        {
            // The guard repeats the button's disabled condition, because the Enter key handler can
            // call this directly.
            if (busy || string.IsNullOrWhiteSpace(input)) return;
            busy = true;
            // The typed key is cleared only when the service reports success, so a rejected key
            // stays in the box for correction. The finally block resets busy even if Activate
            // throws.
            try { if (await license.Activate(input)) input = string.Empty; }
            finally { busy = false; }
        }

        private async Task Install()
        {
            // A running bot is stopped before installation starts, matching the warning shown next
            // to the install button.
            if (botController.IsBotActive) botController.ToggleBotStatus(false);
            await updates.InstallAsync();
        }

        private Task CheckUpdates() => updates.CheckAsync();

        /// <summary>
        /// Picks the largest fitting unit. For example, 2 days 5 hours gives 2 days; 3 hours 20
        /// minutes gives 3 h 20 min; 45 minutes gives 45 min. After expiry, the negative minutes
        /// component is clamped to 0.
        /// </summary>
        static string Left(DateTime expUtc)
        {
            var left = expUtc - DateTime.UtcNow;
            if (left.TotalDays >= 1) return $"{(int)left.TotalDays} {Loc.T("дн.")}";
            // left.Minutes is the minutes part of the time span, not its total, so 3.5 hours shows
            // as 3 h 30 min.
            if (left.TotalHours >= 1) return $"{(int)left.TotalHours} {Loc.T("ч")} {left.Minutes} {Loc.T("мин")}";
            return $"{Math.Max(0, (int)left.Minutes)} {Loc.T("мин")}";
        }
    }
}
