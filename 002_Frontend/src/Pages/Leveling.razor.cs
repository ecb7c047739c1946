/*
 * Builds the leveling page by hand in a render tree, with three tabs: route and quests, mail, and
 * sale rules. Route control and starting the guide work by sending `/run` Lua commands to the game
 * through `ExecGameCommand`. Replies come back asynchronously through `GuideStep`, which the page
 * polls. A one-second periodic timer re-renders the page, so bot status, the current guide step
 * and chapter progress stay current while the user does nothing. Sale checkboxes write a flags
 * mask through `LevelingSaleSettings` on each change. Disposal cancels any pending wait and stops
 * the refresh loop.
 */
using Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Frontend.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Frontend.Pages
{
    /// <summary>
    /// The page is served at /Leveling and implements `IDisposable`, so the renderer calls
    /// `Dispose` when the page is left.
    /// </summary>
    [Route("/Leveling")]
    public class Leveling : ComponentBase, IDisposable
    {
        /// <summary>
        /// Resolves the optional Core services in `OnInitialized` and the `PlayerReader` in
        /// `LoadBlocks`. `GetService` is used, so any of them may be null.
        /// </summary>
        [Inject] private IServiceProvider services { get; set; } = default!;
        [Inject] private IBotController botController { get; set; } = default!;

        /// <summary>
        /// This bare attribute is added to the plain elements this code renders, the way Blazor CSS
        /// isolation marks elements, so the page's scoped styles match them. Child components do
        /// not get it.
        /// </summary>
        private const string Scope = "b-troi2pmway";
        /// <summary>
        /// The addon title is pasted straight into Lua source such as `/run
        /// {title}:SelectForeverRoute()`, so it must be a plain Lua identifier. An identifier
        /// starts with a letter or underscore and has only letters, digits and underscores after
        /// that.
        /// </summary>
        private static readonly Regex LuaName = new("^[A-Za-z_][A-Za-z0-9_]*$");

        /// <summary>
        /// The default value is `Route`, the first enum member, so the page opens on the route tab.
        /// </summary>
        private Section section;
        /// <summary>
        /// Read once, when the page is created. After that it changes only when a save succeeds, so
        /// it always matches what was last stored.
        /// </summary>
        private SaleCategory saleMask = LevelingSaleSettings.Load();
        /// <summary>
        /// Set when the most recent save fails, and cleared by the next successful save.
        /// </summary>
        private bool saleError;
        // Bumped by each failed save, so the checkboxes are drawn anew with the stored mask.
        private int saleFailures;
        /// <summary>
        /// Holds either "auto" or "block", which are the two option values of the route select.
        /// </summary>
        private string routeMode = "auto";
        /// <summary>
        /// Cancelled in `Dispose`. This ends the 250 ms waits in `StartAsync` if the page closes
        /// while a route selection is still pending.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new();

        private enum Section { Route, Mail, Sale }
        /// <summary>
        /// The array order sets the order of the checkboxes. Each flag is one bit of `saleMask`.
        /// </summary>
        private static readonly (SaleCategory Flag, string Label)[] saleRules =
        [
            (SaleCategory.Graypoor, "Серый хлам"),
            (SaleCategory.WhiteEquipment, "Ненужная белая экипировка"),
            (SaleCategory.GreenEquipment, "Ненужная персональная зелёная экипировка"),
            (SaleCategory.GreenUnbound, "Ненужная зелёная экипировка без привязки"),
            (SaleCategory.ExtraFood, "Лишняя еда и вода (оставлять по 5 порций)")
        ];

        /// <summary>
        /// These three services are needed together. `CanConfigure` is false unless all three
        /// resolved.
        /// </summary>
        private Core.GatherAutoStarter? starter;
        private Core.AddonConfigurator? configurator;
        private Core.ExecGameCommand? exec;
        private PeriodicTimer? refresh;
        /// <summary>
        /// The token returned by `GuideStep.BeginBlockList`. It is passed to the game and later to
        /// `ReadBlocks` and `SelectForeverBlock`, so replies belong to the right request.
        /// </summary>
        private int blockToken;
        /// <summary>
        /// 0 means no block is chosen, which matches the placeholder option "0". Otherwise it is a
        /// catalog chapter `Id`, or a block `Index` when the catalog is empty.
        /// </summary>
        private long blockIndex;
        /// <summary>
        /// Filled by `LoadBlocks` when a `PlayerReader` is available. When it has chapters,
        /// selection goes by chapter id instead of by block token.
        /// </summary>
        private GuideChapterCatalog? catalog;
        /// <summary>
        /// True while `StartAsync` waits for a reply. This locks the controls and changes the start
        /// button's text.
        /// </summary>
        private bool selecting;
        /// <summary>
        /// A status or warning line under the controls. It is cleared when a new start begins and
        /// when the bot is stopped.
        /// </summary>
        private string? message;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Each helper below numbers its frames from 0. Wrapping every helper call in its own
            // region keeps those sequence numbers from clashing with the numbers used here.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container-fluid wf-workspace");
            builder.AddAttribute(2, Scope);
            builder.OpenComponent<WorkspaceHeader>(3);
            builder.AddComponentParameter(4, "Section", "Автоматизация");
            builder.AddComponentParameter(5, "Title", "Прокачка WoW Forever");
            builder.AddComponentParameter(6, "Subtitle", "Выбор маршрута и прогресс персонажа");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<BotStatusPill>(0);
                header.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "mb-3 d-flex gap-2");
            builder.AddAttribute(10, "role", "group");
            builder.AddAttribute(11, "aria-label", Loc.T("Раздел прокачки"));
            builder.AddAttribute(12, Scope);
            builder.OpenRegion(13);
            BuildSectionButton(builder, Section.Route, "Маршрут и задания");
            builder.CloseRegion();
            builder.OpenRegion(14);
            BuildSectionButton(builder, Section.Mail, "Почта");
            builder.CloseRegion();
            builder.OpenRegion(15);
            BuildSectionButton(builder, Section.Sale, "Продажа");
            builder.CloseRegion();
            builder.CloseElement();

            // Only the selected tab's content is built. Switching tabs drops the other tabs'
            // elements and components, and the embedded `Mail` component is created anew each time
            // the mail tab is shown.
            if (section == Section.Sale)
            {
                builder.OpenRegion(16);
                BuildCard(builder, null, "Что продавать торговцу", BuildSaleRules);
                builder.CloseRegion();
            }
            else if (section == Section.Mail)
            {
                builder.OpenComponent<Mail>(17);
                builder.AddComponentParameter(18, "Embedded", true);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenRegion(19);
                BuildRoutePage(builder);
                builder.CloseRegion();
            }
            builder.CloseElement();
        }

        private void BuildSectionButton(RenderTreeBuilder builder, Section target, string label)
        {
            builder.OpenElement(0, "button");
            // The active tab gets the primary style and `aria-pressed` true. All other tabs get
            // the outline style.
            builder.AddAttribute(1, "class", "btn " + (section == target ? "btn-primary" : "btn-outline-secondary"));
            builder.AddAttribute(2, "aria-pressed", section == target);
            // The callback is created with this component as receiver, so the page re-renders
            // after `section` changes.
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => section = target));
            builder.AddAttribute(4, Scope);
            builder.AddContent(5, Loc.T(label));
            builder.CloseElement();
        }

        /// <summary>
        /// `cssClass` is optional; when it is null, no `Class` parameter is passed. The header text
        /// goes through `Loc.T`, so callers pass the untranslated text.
        /// </summary>
        private static void BuildCard(RenderTreeBuilder builder, string? cssClass, string header, RenderFragment body)
        {
            builder.OpenComponent<BlazorBootstrap.Card>(0);
            if (cssClass is not null)
            {
                builder.AddComponentParameter(1, "Class", cssClass);
            }
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<BlazorBootstrap.CardHeader>(0);
                card.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, Loc.T(header))));
                card.CloseComponent();
                card.OpenComponent<BlazorBootstrap.CardBody>(2);
                card.AddAttribute(3, "ChildContent", body);
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildSaleRules(RenderTreeBuilder builder)
        {
            // One label and checkbox is built per entry in `saleRules`. Each checkbox is checked
            // when its flag is set in `saleMask`.
            foreach (var rule in saleRules)
            {
                builder.OpenElement(0, "label");
                // The key includes `saleFailures`. The browser has already toggled a checkbox
                // whose save then failed, and `checked` still has the same value, so a plain
                // re-render would not reset it. Changing the key makes the renderer build the
                // label fresh, with the stored state.
                builder.SetKey((rule.Flag, saleFailures));
                builder.AddAttribute(1, "class", "form-check mb-2");
                builder.AddAttribute(2, Scope);
                builder.OpenElement(3, "input");
                builder.AddAttribute(4, "type", "checkbox");
                builder.AddAttribute(5, "class", "form-check-input");
                builder.AddAttribute(6, "checked", saleMask.HasFlag(rule.Flag));
                builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => SetSale(rule.Flag, e.Value is bool value && value)));
                builder.AddAttribute(8, Scope);
                builder.CloseElement();
                builder.AddMarkupContent(9, " ");
                builder.AddContent(10, Loc.T(rule.Label));
                builder.CloseElement();
            }

            builder.OpenElement(11, "small");
            builder.AddAttribute(12, "class", "text-muted");
            builder.AddAttribute(13, Scope);
            builder.AddContent(14, Loc.T("Выбор сохраняется автоматически и применяется при следующем запуске прокачки."));
            builder.CloseElement();

            // The alert stays visible until a later save succeeds.
            if (saleError)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "role", "alert");
                builder.AddAttribute(17, Scope);
                builder.AddContent(18, Loc.T("Не удалось сохранить правила продажи."));
                builder.CloseElement();
            }
        }

        private void BuildRoutePage(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "text-muted");
            builder.AddAttribute(2, Scope);
            builder.AddContent(3, Loc.T("Если качаете твинка, отправьте ему с основы сумки и немного золота на обучение и припасы."));
            builder.CloseElement();

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "wf-grid");
            builder.AddAttribute(6, Scope);
            builder.OpenRegion(7);
            // The two cards share the grid as 5 and 7 columns.
            BuildCard(builder, "wf-span-5", "Маршрут", BuildRouteControls);
            builder.CloseRegion();
            builder.OpenRegion(8);
            BuildCard(builder, "wf-span-7", "Задания блока", BuildChapterProgress);
            builder.CloseRegion();
            builder.CloseElement();
        }

        private void BuildRouteControls(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "for", "forever-route-mode");
            builder.AddAttribute(2, "class", "form-label");
            builder.AddAttribute(3, Scope);
            builder.AddContent(4, Loc.T("Подбор маршрута"));
            builder.CloseElement();

            builder.OpenElement(5, "select");
            builder.AddAttribute(6, "id", "forever-route-mode");
            builder.AddAttribute(7, "class", "form-select mb-3");
            // These controls are disabled while services are missing, while a selection is
            // pending, or while the bot runs.
            builder.AddAttribute(8, "disabled", ControlsLocked);
            builder.AddAttribute(9, "value", routeMode);
            // The binder writes the new mode, then `LoadBlocks`. This fetches the block list right
            // away when the user switches to "block".
            builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, value =>
            {
                routeMode = value!;
                LoadBlocks();
            }, routeMode));
            // Tells the renderer which attribute the binding updates, so the select's current
            // value is diffed correctly.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(11, Scope);
            builder.OpenElement(12, "option");
            builder.AddAttribute(13, "value", "auto");
            builder.AddAttribute(14, Scope);
            builder.AddContent(15, Loc.T("Автоматически по персонажу"));
            builder.CloseElement();
            builder.OpenElement(16, "option");
            builder.AddAttribute(17, "value", "block");
            builder.AddAttribute(18, Scope);
            builder.AddContent(19, Loc.T("Выбрать блок гайда"));
            builder.CloseElement();
            builder.CloseElement();

            if (routeMode == "block")
            {
                builder.OpenElement(20, "label");
                builder.AddAttribute(21, "for", "forever-block");
                builder.AddAttribute(22, "class", "form-label");
                builder.AddAttribute(23, Scope);
                builder.AddContent(24, Loc.T("Блок гайда"));
                builder.CloseElement();

                builder.OpenElement(25, "select");
                builder.AddAttribute(26, "id", "forever-block");
                builder.AddAttribute(27, "class", "form-select mb-3");
                builder.AddAttribute(28, "disabled", ControlsLocked);
                // `blockIndex` is a long, so it is formatted for the attribute and parsed back by
                // the binder below.
                builder.AddAttribute(29, "value", BindConverter.FormatValue(blockIndex));
                builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, value => blockIndex = value, blockIndex));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(31, Scope);
                builder.OpenElement(32, "option");
                builder.AddAttribute(33, "value", "0");
                builder.AddAttribute(34, Scope);
                builder.AddContent(35, Loc.T("Выберите блок"));
                builder.CloseElement();
                // Chapters become options grouped into optgroups by `Group`. `GroupBy` keeps the
                // order in which groups first appear in the sorted list that `Chapters` returns.
                foreach (var group in Chapters().GroupBy(chapter => chapter.Group))
                {
                    builder.OpenElement(36, "optgroup");
                    builder.AddAttribute(37, "label", group.Key);
                    builder.AddAttribute(38, Scope);
                    foreach (var chapter in group)
                    {
                        builder.OpenElement(39, "option");
                        builder.AddAttribute(40, "value", chapter.Id);
                        builder.AddAttribute(41, Scope);
                        builder.AddContent(42, chapter.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(43, "button");
                builder.AddAttribute(44, "class", "btn btn-link");
                // Runs `LoadBlocks` again. That also resets the current block choice to 0.
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadBlocks));
                builder.AddAttribute(46, "disabled", ControlsLocked);
                builder.AddAttribute(47, Scope);
                builder.AddContent(48, Loc.T("Обновить список блоков"));
                builder.CloseElement();
            }

            // Exactly one of these shows: the setup warning, the stop button while the bot runs,
            // or the start button.
            if (!CanConfigure)
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "text-warning");
                builder.AddAttribute(51, Scope);
                builder.AddContent(52, Loc.T("Войдите в мир и проверьте настройку DataToColor."));
                builder.CloseElement();
            }
            else if (botController.IsBotActive)
            {
                builder.OpenElement(53, "button");
                builder.AddAttribute(54, "class", "btn btn-danger");
                builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Stop));
                builder.AddAttribute(56, Scope);
                builder.AddContent(57, Loc.T("Стоп"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(58, "button");
                builder.AddAttribute(59, "class", "btn btn-success");
                // `&&` binds tighter than `||`. For example, with selecting false, mode "block"
                // and blockIndex 0, the button is disabled. With mode "auto" it is enabled
                // whatever the block index is.
                builder.AddAttribute(60, "disabled", selecting || routeMode == "block" && blockIndex == 0);
                builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAsync));
                builder.AddAttribute(62, Scope);
                builder.AddContent(63, Loc.T(selecting ? "Подбираю маршрут…" : "Запустить прокачку"));
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(message))
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "text-warning mt-2");
                builder.AddAttribute(66, "role", "status");
                builder.AddAttribute(67, Scope);
                builder.AddContent(68, message);
                builder.CloseElement();
            }

            if (botController.IsBotActive)
            {
                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "mt-2");
                builder.AddAttribute(71, Scope);
                builder.AddContent(72, PlayerActivity.Describe(botController));
                builder.CloseElement();
            }

            // Shows the current route and step only while `GuideStep` marks its data as fresh.
            if (GuideStep.IsFresh && !string.IsNullOrEmpty(GuideStep.Route))
            {
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "mt-3");
                builder.AddAttribute(75, Scope);
                builder.AddContent(76, ChapterTitle(GuideStep.Route));
                builder.AddMarkupContent(77, " · ");
                builder.AddContent(78, Loc.T("шаг"));
                builder.AddContent(79, " ");
                builder.AddContent(80, GuideStep.Index);
                builder.CloseElement();
            }
        }

        private void BuildChapterProgress(RenderTreeBuilder builder)
        {
            // An empty chapter name means no active block has arrived from the game yet, so only a
            // placeholder is shown.
            var (chapter, total, quests) = GuideStep.ChapterProgress();
            if (chapter.Length == 0)
            {
                builder.OpenElement(0, "p");
                builder.AddAttribute(1, "class", "mb-0");
                builder.AddAttribute(2, Scope);
                builder.AddContent(3, Loc.T("Список появится после получения активного блока из игры."));
                builder.CloseElement();
                return;
            }

            // State "D" counts as turned in. It is also the state that `StateLabel` names as
            // handed in.
            var turnedIn = quests.Count(quest => quest.State == "D");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "chapter-heading");
            builder.AddAttribute(6, Scope);
            builder.OpenElement(7, "strong");
            builder.AddAttribute(8, Scope);
            builder.AddContent(9, ChapterTitle(chapter));
            builder.CloseElement();
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, Scope);
            builder.AddContent(12, Loc.T("Сдано"));
            builder.AddContent(13, " ");
            builder.AddContent(14, turnedIn);
            builder.AddContent(15, " / ");
            builder.AddContent(16, total);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(17, "progress");
            builder.AddAttribute(18, "class", "chapter-meter");
            builder.AddAttribute(19, "aria-label", Loc.T("Сдано"));
            builder.AddAttribute(20, "value", turnedIn);
            // The meter's `max` is kept at 1 or more, so a chapter with total 0 still gives a
            // valid progress element.
            builder.AddAttribute(21, "max", Math.Max(1, total));
            builder.AddAttribute(22, Scope);
            builder.CloseElement();

            // Shown only when fewer quests are known than the chapter total. For example, 7 known
            // out of 12 gives "7 / 12".
            if (quests.Length < total)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, Scope);
                builder.AddContent(25, Loc.T("Получено заданий"));
                builder.AddContent(26, " ");
                builder.AddContent(27, quests.Length);
                builder.AddContent(28, " / ");
                builder.AddContent(29, total);
                builder.CloseElement();
            }

            // Groups are ordered by where their state letter sits in "RANSD": ready to turn in, in
            // the log, not taken, skipped, then done. A single-letter state not in that string
            // gets -1 and sorts first.
            foreach (var group in quests.GroupBy(quest => quest.State).OrderBy(group => "RANSD".IndexOf(group.Key)))
            {
                builder.OpenElement(30, "details");
                // Keyed by state, so each group's details element keeps its identity across the
                // one-second re-renders.
                builder.SetKey(group.Key);
                builder.AddAttribute(31, "class", "chapter-group");
                // Finished and skipped groups start collapsed; all other groups start expanded.
                builder.AddAttribute(32, "open", group.Key != "D" && group.Key != "S");
                builder.AddAttribute(33, Scope);
                builder.OpenElement(34, "summary");
                builder.AddAttribute(35, Scope);
                builder.AddContent(36, Loc.T(StateLabel(group.Key)));
                builder.AddContent(37, " ");
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, Scope);
                builder.AddContent(40, group.Count());
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(41, "ul");
                builder.AddAttribute(42, "class", "chapter-list");
                builder.AddAttribute(43, Scope);
                foreach (var quest in group)
                {
                    builder.OpenElement(44, "li");
                    builder.AddAttribute(45, Scope);
                    // A quest with an empty name is shown as "Задание #id", with the word passed
                    // through `Loc.T`.
                    builder.AddContent(46, quest.Name.Length > 0 ? quest.Name : $"{Loc.T("Задание")} #{quest.Id}");
                    // Marks the quest the guide is on now, but only while the step data is fresh.
                    if (quest.Id == GuideStep.QuestId && GuideStep.IsFresh)
                    {
                        builder.OpenElement(47, "strong");
                        builder.AddAttribute(48, Scope);
                        builder.AddMarkupContent(49, " · ");
                        builder.AddContent(50, Loc.T("Сейчас"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        private void SetSale(SaleCategory flag, bool enabled)
        {
            // Sets or clears one bit of the mask. For example, a mask of `Graypoor|ExtraFood` with
            // `ExtraFood` unchecked gives `Graypoor`.
            var updated = enabled ? saleMask | flag : saleMask & ~flag;
            // `Save` reports success as a bool. Nothing changes in memory until the save succeeds.
            saleError = !LevelingSaleSettings.Save(updated);
            if (!saleError)
            {
                saleMask = updated;
            }
            else saleFailures++;
        }

        private static string ChapterTitle(string name)
        {
            // In English, the chapter name is used unchanged.
            if (Loc.IsEnglish)
            {
                return name;
            }
            // A name like "12-20 Zone" splits at its first space. The range becomes "12–20" with
            // an en dash, and the rest goes through `ZoneNamesRu.Ru`. Names that do not start with
            // a digit, or that have no space after the first character, are returned unchanged.
            var separatorIndex = name.IndexOf(' ');
            return separatorIndex > 0 && char.IsDigit(name[0])
                ? name[..separatorIndex].Replace('-', '–') + " " + ZoneNamesRu.Ru(name[(separatorIndex + 1)..])
                : name;
        }

        /// <summary>
        /// State letters map to untranslated labels that the caller passes to `Loc.T`. Any unknown
        /// letter counts as "not taken yet".
        /// </summary>
        private static string StateLabel(string state) => state switch
        {
            "D" => "Сданы",
            "R" => "Можно сдать",
            "A" => "В журнале",
            "S" => "Пропущены",
            _ => "Ещё не взяты"
        };

        /// <summary>
        /// The catalog read from the client takes priority, ordered by level and then name. Without
        /// it, the list comes from the game's reply to the current block token, ordered by block
        /// index. Those blocks get level 0 and use their index as the id.
        /// </summary>
        private IEnumerable<GuideChapterCatalog.Chapter> Chapters()
        {
            if (catalog?.Chapters.Count > 0)
            {
                return catalog.Chapters
                    .OrderBy(chapter => chapter.Level)
                    .ThenBy(chapter => chapter.Name);
            }
            return GuideStep.ReadBlocks(blockToken)
                .OrderBy(block => block.Index)
                .Select(block => new GuideChapterCatalog.Chapter(
                    (uint)block.Index, block.Group, block.Name, 0));
        }

        private void LoadBlocks()
        {
            // Only runs in block mode with the controls unlocked. That also guarantees that
            // `configurator` and `exec` are not null below.
            if (routeMode != "block" || ControlsLocked) return;
            // The choice is reset because ids from the catalog and indexes from a block list are
            // different numbering schemes.
            blockIndex = 0;
            var reader = services.GetService<PlayerReader>();
            if (reader is not null)
            {
                catalog = GuideChapterCatalog.Read(configurator!, reader);
            }
            // If the catalog has chapters, no game round trip is needed.
            if (catalog?.Chapters.Count > 0) return;
            // With no catalog, a block listing is started under a new token. The Lua call runs
            // only if the addon defines `ListForeverBlocks`. The trailing `--` turns anything
            // after the call on that line into a Lua comment.
            blockToken = GuideStep.BeginBlockList();
            var title = configurator!.Config.Title;
            exec!.Run($"/run if {title}.ListForeverBlocks then {title}:ListForeverBlocks({blockToken}) end--");
        }

        /// <summary>
        /// True only when all three services resolved and the addon title is a non-blank Lua
        /// identifier. Both conditions are needed because the title is inserted into every command.
        /// </summary>
        private bool CanConfigure => starter is not null && exec is not null
            && !string.IsNullOrWhiteSpace(configurator?.Config.Title)
            && LuaName.IsMatch(configurator!.Config.Title);

        private bool ControlsLocked => !CanConfigure || selecting || botController.IsBotActive;

        /// <summary>
        /// Sends the route selection request, then polls `GuideStep.RouteSelection` every 250 ms
        /// for up to 15 seconds. A result counts only if it is stamped at or after this call, so an
        /// older selection is never taken as the reply. The one-second refresh timer redraws the
        /// "selecting" state while the method waits.
        /// </summary>
        private async Task StartAsync()
        {
            if (ControlsLocked || routeMode == "block" && blockIndex == 0) return;
            selecting = true;
            message = null;
            var started = DateTime.UtcNow;
            var title = configurator!.Config.Title;
            // Three cases. Block mode with a catalog selects by chapter id. Block mode without a
            // catalog selects by list token and block index. Auto mode lets the addon choose a
            // route for the character.
            var request = routeMode == "block"
                ? catalog?.Chapters.Count > 0
                    ? $"SelectForeverBlockById({blockIndex})"
                    : $"SelectForeverBlock({blockToken},{blockIndex})"
                : "SelectForeverRoute()";
            try
            {
                exec!.Run($"/run {title}:{request}--");
                while (DateTime.UtcNow - started < TimeSpan.FromSeconds(15))
                {
                    var result = GuideStep.RouteSelection;
                    if (result.At >= started)
                    {
                        // Only a "selected" status starts the guide, and whatever `StartGuide`
                        // returns becomes the message. Every other status becomes a warning for
                        // the user.
                        message = result.Status switch
                        {
                            "selected" => starter!.StartGuide(),
                            "no-match" => Loc.T("Для персонажа не найден подходящий маршрут."),
                            "legacy-active" => Loc.T("Активен другой модуль прокачки. Включите встроенный модуль и выполните /reload."),
                            _ => Loc.T("Модуль Forever не смог загрузить маршрут. Проверьте ошибки Lua в игре.")
                        };
                        return;
                    }
                    await Task.Delay(250, lifetime.Token);
                }
                // Reached only after 15 seconds pass with no new result.
                message = Loc.T("DataToColor не ответил. Проверьте версию аддона, вход в мир и выход из боя.");
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            finally
            {
                // Always cleared, so the controls unlock after a result, a timeout or a
                // cancellation.
                selecting = false;
            }
        }

        private void Stop()
        {
            // Toggles the bot off only if it is running, so the bot is never switched on from
            // here.
            if (botController.IsBotActive)
            {
                botController.ToggleBotStatus(false);
            }
            message = null;
        }

        protected override void OnInitialized()
        {
            // Services that are not registered stay null. The route card then shows the setup
            // warning instead of the start button.
            starter = services.GetService<Core.GatherAutoStarter>();
            configurator = services.GetService<Core.AddonConfigurator>();
            exec = services.GetService<Core.ExecGameCommand>();
            refresh = new(TimeSpan.FromSeconds(1));
            // The loop is started without being awaited. It runs for the page's whole life and
            // ends when `Dispose` disposes the timer.
            RefreshAsync(refresh);
        }

        private async Task RefreshAsync(PeriodicTimer timer)
        {
            // `WaitForNextTickAsync` returns false once the timer is disposed, which ends the
            // loop. `InvokeAsync` runs `StateHasChanged` on the renderer's context, because ticks
            // can resume on another thread.
            while (await timer.WaitForNextTickAsync())
                await InvokeAsync(StateHasChanged);
        }

        public void Dispose()
        {
            // Cancel first, so a pending `Task.Delay` in `StartAsync` ends, and only then dispose
            // the source.
            lifetime.Cancel();
            lifetime.Dispose();
            // Disposing the timer ends the `RefreshAsync` loop.
            refresh?.Dispose();
        }
    }
}
