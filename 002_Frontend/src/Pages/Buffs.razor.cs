/*
 * Shows a live view of buff-bar recognition: the slots a BuffBarRecognizer found in the latest
 * frame, with cropped image previews and match scores, and the spells it watches, with their
 * reference icons and state. OnInitialized resolves the recognizer from the service provider,
 * fills the fields once and starts a one-second timer. Each tick calls Refresh, which copies the
 * recognizer's Slots and Watched arrays and rebuilds the preview dictionary, and then re-renders.
 * BuildRenderTree reads only those fields, so the markup always reflects the last Refresh. The
 * input and button register a new spell through AddWatch, and Dispose stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Frontend.Pages
{
    [Route("/Buffs")]
    public class Buffs : ComponentBase, IDisposable
    {
        /// <summary>
        /// The timer uses this value both as its period and as its first delay. The first snapshot
        /// therefore comes from the direct Refresh call in OnInitialized, not from the timer.
        /// </summary>
        const int REFRESH_MS = 1000;

        /// <summary>
        /// The recognizer is looked up through this provider with GetService and an as-cast, which
        /// yields null when it isn't registered. An [Inject] of the recognizer type itself would
        /// throw in that case instead.
        /// </summary>
        [Inject]
        IServiceProvider services { get; set; }

        /// <summary>
        /// Null when no recognizer is registered; Refresh, AddWatch and the render path all check
        /// it before use.
        /// </summary>
        BuffBarRecognizer recognizer;
        /// <summary>
        /// These start as empty arrays so the render loops and Length checks work before the first
        /// snapshot and when the recognizer is null.
        /// </summary>
        BuffBarRecognizer.SlotResult[] slots = Array.Empty<BuffBarRecognizer.SlotResult>();
        BuffBarRecognizer.TrackedInfo[] watched = Array.Empty<BuffBarRecognizer.TrackedInfo>();
        /// <summary>
        /// Maps a slot's Index to a PNG data URL of its cropped frame image. It is rebuilt on every
        /// Refresh and read by the preview column.
        /// </summary>
        readonly Dictionary<int, string> thumbs = new Dictionary<int, string>();
        /// <summary>
        /// Text bound to the watch input; AddWatch empties it after passing the name on.
        /// </summary>
        string watchName = string.Empty;
        Timer timer;

        protected override void OnInitialized()
        {
            // With no registration this stays null, and the page then renders only its hint
            // message.
            recognizer = services.GetService(typeof(BuffBarRecognizer)) as BuffBarRecognizer;
            // Fills the fields before the first render, since the timer's first tick comes
            // REFRESH_MS later.
            Refresh();
            // Due time and period are both REFRESH_MS, so ticks come at about 1 s, 2 s and 3 s
            // after start.
            timer = new Timer(_ =>
            {
                // Timer callbacks run on thread-pool threads. InvokeAsync moves the work onto the
                // component's dispatcher so that the field updates and StateHasChanged don't race
                // with rendering.
                InvokeAsync(() =>
                {
                    Refresh();
                    // A timer tick is not a Blazor UI event, so nothing re-renders unless it is
                    // requested here.
                    StateHasChanged();
                });
            }, null, REFRESH_MS, REFRESH_MS);
        }

        void Refresh()
        {
            // With no recognizer the fields keep their empty arrays.
            if (recognizer == null) return;

            slots = recognizer.Slots;
            watched = recognizer.Watched;

            // Cleared first so that previews for slot indices absent from this frame don't linger.
            thumbs.Clear();
            foreach (var slot in slots)
            {
                var png = recognizer.SlotPng(slot);
                // A slot whose SlotPng returns null gets no entry, and its preview cell stays
                // empty. If two slots share an Index, the later one's image wins.
                if (png != null)
                    thumbs[slot.Index] = "data:image/png;base64," + Convert.ToBase64String(png);
            }
        }

        /// <summary>
        /// Blank or whitespace-only input does nothing. Otherwise the trimmed name ("  Name "
        /// becomes "Name") goes to Watch and the box is emptied. Refresh then runs at once, so the
        /// tables show the recognizer's state now rather than at the next tick.
        /// </summary>
        void AddWatch()
        {
            if (recognizer == null || string.IsNullOrWhiteSpace(watchName)) return;
            recognizer.Watch(watchName.Trim());
            watchName = string.Empty;
            Refresh();
        }

        /// <summary>
        /// The timer is only created in OnInitialized, hence the null-conditional; disposing it
        /// stops further ticks for a removed component.
        /// </summary>
        public void Dispose() => timer?.Dispose();

        /// <summary>
        /// Each sequence number stays fixed to its source position, and rows emitted in loops reuse
        /// the same numbers. The renderer's diff matches frames by these numbers, so they must not
        /// be shuffled or reused for a different element.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "card mt-1");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "card-header d-flex justify-content-between align-items-center");
            __builder.AddMarkupContent(4, "<span>Баффы по картинке строки баффов</span>");
            if (recognizer != null)
            {
                __builder.OpenElement(5, "span");
                // Available drives both the colour and the wording of the status badge.
                __builder.AddAttribute(6, "class", "badge " + (recognizer.Available ? "bg-success" : "bg-secondary"));
                __builder.AddContent(7, recognizer.Available ? "раскладка от аддона есть" : "нет раскладки от аддона");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(8, "\r\n    ");
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "card-body");
            // Without a recognizer only a hint is rendered, and neither the input nor the tables
            // appear.
            if (recognizer == null)
            {
                __builder.AddMarkupContent(11, "<div class=\"text-muted\">Распознавание доступно, когда бот запущен в обычном режиме.</div>");
            }
            else
            {
                __builder.OpenElement(12, "p");
                __builder.AddAttribute(13, "class", "text-muted small mb-2");
                __builder.AddMarkupContent(14, "\r\n                Аддон присылает, где лежат кнопки баффов, бот вырезает иконки из кадра и сравнивает\r\n                с эталонами заклинаний, о которых спрашивает профиль (сходство от\r\n                ");
                // F2 and F0 format with the current culture, so the decimal separator shown is the
                // user's, not necessarily a point.
                __builder.AddContent(15, BuffBarRecognizer.MIN_CORRELATION.ToString("F2"));
                __builder.AddMarkupContent(16, " и средняя разница до\r\n                ");
                // MAX_MAD is shown rounded to a whole number, so for example 17.6 would appear as
                // 18.
                __builder.AddContent(17, BuffBarRecognizer.MAX_MAD.ToString("F0"));
                __builder.AddMarkupContent(18, "). Проверить любое заклинание:\r\n            ");
                __builder.CloseElement();
                __builder.AddMarkupContent(19, "\r\n            ");
                __builder.OpenElement(20, "div");
                __builder.AddAttribute(21, "class", "input-group input-group-sm mb-3");
                __builder.AddAttribute(22, "style", "max-width: 420px;");
                __builder.OpenElement(23, "input");
                __builder.AddAttribute(24, "class", "form-control");
                __builder.AddAttribute(25, "placeholder", "Blessing of Might");
                // Two-way binding: the value comes from watchName, and the onchange binder writes
                // it back when the browser commits the edit, not on each keystroke.
                // SetUpdatesAttributeName tells the renderer that this event updates the value
                // attribute.
                __builder.AddAttribute(26, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(watchName));
                __builder.AddAttribute(27, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => watchName = __value, watchName));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(28, "\r\n                ");
                __builder.OpenElement(29, "button");
                __builder.AddAttribute(30, "class", "btn btn-outline-primary");
                // AddWatch reads watchName as last written by the onchange binder.
                __builder.AddAttribute(31, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AddWatch));
                __builder.AddMarkupContent(32, "Следить");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(33, "<h6>Кнопки в строке баффов</h6>");
                // The slot list is empty before the first snapshot and whenever the recognizer
                // reports no slots.
                if (slots.Length == 0)
                {
                    __builder.AddMarkupContent(34, "<div class=\"text-muted mb-3\">Кнопок нет (или ещё нет кадра).</div>");
                }
                else
                {
                    __builder.OpenElement(35, "table");
                    __builder.AddAttribute(36, "class", "table table-sm mb-3");
                    __builder.AddMarkupContent(37, "<thead><tr><th>#</th><th>Кадр</th><th>Узнано</th><th>Лучшее совпадение</th><th>Где</th></tr></thead>\r\n                    ");
                    __builder.OpenElement(38, "tbody");
                    foreach (var slot in slots)
                    {
                        __builder.OpenElement(39, "tr");
                        __builder.OpenElement(40, "td");
                        __builder.AddAttribute(41, "class", "align-middle");
                        __builder.AddContent(42, slot.Index);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(43, "\r\n                                ");
                        __builder.OpenElement(44, "td");
                        __builder.AddAttribute(45, "class", "align-middle");
                        // TryGetValue is used because Refresh skips slots whose image couldn't be
                        // produced.
                        if (thumbs.TryGetValue(slot.Index, out string thumb))
                        {
                            __builder.OpenElement(46, "img");
                            __builder.AddAttribute(47, "src", thumb);
                            __builder.AddAttribute(48, "style", "width: 32px; height: 32px;");
                            __builder.AddAttribute(49, "alt");
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.AddMarkupContent(50, "\r\n                                ");
                        __builder.OpenElement(51, "td");
                        __builder.AddAttribute(52, "class", "align-middle");
                        // A non-null Name marks a recognised slot and shows its Score; otherwise a
                        // question mark is shown. The next column still lists the closest
                        // candidate with BestScore and Mad in either case.
                        if (slot.Name != null)
                        {
                            __builder.OpenElement(53, "span");
                            __builder.AddAttribute(54, "class", "text-success");
                            __builder.AddContent(55, slot.Name);
                            __builder.CloseElement();
                            __builder.AddContent(56, " ");
                            __builder.OpenElement(57, "small");
                            __builder.AddContent(58, slot.Score.ToString("F2"));
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.AddMarkupContent(59, "<span class=\"text-muted\">?</span>");
                        }
                        __builder.CloseElement();
                        __builder.AddMarkupContent(60, "\r\n                                ");
                        __builder.OpenElement(61, "td");
                        __builder.AddAttribute(62, "class", "align-middle");
                        // A null BestName shows as a dash. Scores print with two decimals, so
                        // 0.876 becomes 0.88, and Mad prints as a whole number.
                        __builder.AddContent(63, slot.BestName ?? "-");
                        __builder.AddContent(64, " ");
                        __builder.OpenElement(65, "small");
                        __builder.AddAttribute(66, "class", "text-muted");
                        __builder.AddContent(67, slot.BestScore.ToString("F2"));
                        __builder.AddMarkupContent(68, ", разница ");
                        __builder.AddContent(69, slot.Mad.ToString("F0"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(70, "\r\n                                ");
                        __builder.OpenElement(71, "td");
                        __builder.AddAttribute(72, "class", "align-middle text-muted small");
                        __builder.AddContent(73, slot.X);
                        __builder.AddContent(74, ",");
                        __builder.AddContent(75, slot.Y);
                        __builder.AddContent(76, " ");
                        __builder.AddContent(77, slot.Size);
                        __builder.AddContent(78, "px ");
                        // Only a positive Texture id is printed; zero or below leaves the text
                        // empty.
                        __builder.AddContent(79, slot.Texture > 0 ? $"иконка #{slot.Texture}" : "");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.AddMarkupContent(80, "<h6>Под наблюдением</h6>");
                // An empty Watched list gets a hint instead of a table.
                if (watched.Length == 0)
                {
                    __builder.AddMarkupContent(81, "<div class=\"text-muted\">Пока ни одно условие профиля не спросило о баффе.</div>");
                }
                else
                {
                    __builder.OpenElement(82, "table");
                    __builder.AddAttribute(83, "class", "table table-sm");
                    __builder.AddMarkupContent(84, "<thead><tr><th>Заклинание</th><th>Эталоны</th><th>Состояние</th></tr></thead>\r\n                    ");
                    __builder.OpenElement(85, "tbody");
                    foreach (var t in watched)
                    {
                        __builder.OpenElement(86, "tr");
                        __builder.OpenElement(87, "td");
                        __builder.AddAttribute(88, "class", "align-middle");
                        __builder.AddContent(89, t.Name);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(90, "\r\n                                ");
                        __builder.OpenElement(91, "td");
                        __builder.AddAttribute(92, "class", "align-middle");
                        // A texture for which IconUrl returns null draws no image. The count after
                        // the icons still uses the full Textures length, e.g. 2 of 3.
                        foreach (var texture in t.Textures)
                        {
                            string iconUrl = recognizer.IconUrl(texture);
                            if (iconUrl != null)
                            {
                                __builder.OpenElement(93, "img");
                                __builder.AddAttribute(94, "src", iconUrl);
                                __builder.AddAttribute(95, "title", "#" + texture);
                                __builder.AddAttribute(96, "style", "width: 24px; height: 24px; margin-right: 2px;");
                                __builder.AddAttribute(97, "alt");
                                __builder.CloseElement();
                            }
                        }
                        __builder.OpenElement(98, "small");
                        __builder.AddAttribute(99, "class", "text-muted");
                        __builder.AddMarkupContent(100, "загружено ");
                        __builder.AddContent(101, t.Loaded);
                        __builder.AddMarkupContent(102, " из ");
                        __builder.AddContent(103, t.Textures.Length);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(104, "\r\n                                ");
                        __builder.OpenElement(105, "td");
                        __builder.AddAttribute(106, "class", "align-middle");
                        // An active buff shows the slot index and score of its latest match.
                        if (t.Active)
                        {
                            __builder.AddMarkupContent(107, "<span class=\"badge bg-success\">висит</span>\r\n                                        ");
                            __builder.OpenElement(108, "small");
                            __builder.AddMarkupContent(109, "кнопка ");
                            __builder.AddContent(110, t.LastSlot);
                            __builder.AddMarkupContent(111, ", сходство ");
                            __builder.AddContent(112, t.LastScore.ToString("F2"));
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.AddMarkupContent(113, "<span class=\"badge bg-secondary\">нет</span>");
                            // An infinite SecondsSinceSeen means there is no sighting time to
                            // report. Finite values print rounded to whole seconds, so 12.4 shows
                            // as 12.
                            if (!double.IsInfinity(t.SecondsSinceSeen))
                            {
                                __builder.OpenElement(114, "small");
                                __builder.AddAttribute(115, "class", "text-muted");
                                __builder.AddMarkupContent(116, "видели ");
                                __builder.AddContent(117, t.SecondsSinceSeen.ToString("F0"));
                                __builder.AddMarkupContent(118, " с назад");
                                __builder.CloseElement();
                            }
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
