/*
 * Builds the gathering page as a hand-written Blazor render tree. It shows a mining and herbalism
 * card, a fishing card, and a skinning and smelting card. Session statistics appear only when the
 * loaded profile is in auto-gather mode, and the minimap and route views only when the profile has
 * gathering mode on. OnInitialized resolves each helper service optionally, so starter, installer,
 * smelter, equipment and guard may each be null, and every card hides what it cannot drive. A
 * one-second timer and the controller's ProfileLoaded and StatusChanged events trigger re-renders.
 * The timer also recomputes the gather plan on the renderer's dispatcher while the bot is idle.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BlazorBootstrap;
using Core;
using Core.Goals;
using Core.GOAP;
using Frontend.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.DependencyInjection;
using SharedLib;

namespace Frontend.Pages;

/// <summary>
/// "Gathering" mode page: pick what to gather, press one button - the bot picks the profile,
/// route and spot itself.
/// </summary>
[Route("/Gather")]
public class Gather : ComponentBase, IDisposable
{
    /// <summary>
    /// Used as a service locator: GetService returns null for an unregistered type instead of
    /// failing injection, which is what lets each card degrade on its own.
    /// </summary>
    [Inject] private IServiceProvider services { get; set; }

    /// <summary>
    /// Source of the MinimapSettings that MinimapText formats in the route details.
    /// </summary>
    [Inject] private IMinimapImageProvider minimap { get; set; }

    [Inject] private IJSRuntime JSRuntime { get; set; }

    [Inject] private IBotController botController { get; set; }

    /// <summary>
    /// Both the initial delay and the period of the refresh timer, so the first tick comes one
    /// second after initialisation.
    /// </summary>
    public const int REFRESH_MS = 1000;

    /// <summary>
    /// Last node count reported by the minimap; NodeFoundHandler acts only when a new count differs
    /// from it.
    /// </summary>
    private int lastNodeCount;
    /// <summary>
    /// Thread-pool timer: its callback runs off the renderer's synchronisation context, which is
    /// why OnTick marshals through InvokeAsync.
    /// </summary>
    private System.Threading.Timer timer;
    /// <summary>
    /// Null when the service is not registered; then the pickers, start controls and plan text are
    /// not rendered and a warning line is shown instead.
    /// </summary>
    private GatherAutoStarter starter;
    private AddonInstaller installer;
    /// <summary>
    /// Set for the duration of an install, both to disable the install button and to make a second
    /// click return early.
    /// </summary>
    private bool installing;
    /// <summary>
    /// Chooses the colour of installMessage: green on success, red otherwise.
    /// </summary>
    private bool installOk;
    private string installMessage;
    private EquipmentReader equipment;
    private AutomationGuard guard;
    /// <summary>
    /// Result of StartFish; null means nothing to show, any text is rendered in red in the fishing
    /// card.
    /// </summary>
    private string fishError;
    private SmeltingService smelter;
    /// <summary>
    /// Text returned by the last SmeltAsync call; it is always rendered in the danger colour.
    /// </summary>
    private string smeltMessage;

    /// <summary>
    /// Last plan from Resolve, from a failed Resolve, or from Start; the card shows it only while
    /// no message is set and the bot is idle.
    /// </summary>
    private GatherPlan plan;
    private string zoneTips;
    /// <summary>
    /// Takes priority over the plan text in the gathering card; cleared whenever the pick changes
    /// or the bot is stopped.
    /// </summary>
    private string message;
    private bool messageIsError;
    /// <summary>
    /// 0 or 1 flag guarding against overlapping timer ticks: a tick that finds it at 1 does nothing
    /// until the queued refresh has finished.
    /// </summary>
    private int ticking;

    /// <summary>
    /// Sequence numbers are fixed per source position and rise through the method so the diff can
    /// match frames between renders; new elements need unused numbers, and numbers must not depend
    /// on runtime branches.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container-fluid wf-workspace");

        builder.OpenComponent<WorkspaceHeader>(2);
        builder.AddComponentParameter(3, "Section", "Играть");
        builder.AddComponentParameter(4, "Title", "Профессии");
        builder.AddComponentParameter(5, "Subtitle", ModeTitle());
        builder.AddComponentParameter(6, "Description", "Сбор руды и трав, рыбалка, снятие шкур и плавка. Выберите, что делать, и нажмите кнопку - бот сам подберёт профиль, маршрут и зону.");
        // The header's child content is just the bot status pill, rendered inside the header
        // component.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(header => {
            header.OpenComponent<BotStatusPill>(8);
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // The cards below still render without a starter, but each body stops right after its
        // skill line.
        if (starter == null)
            builder.AddMarkupContent(9, "<div class=\"text-warning\">Доступно после настройки аддона и калибровки кадров.</div>");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "wf-grid");

        builder.OpenComponent<Card>(12);
        builder.AddComponentParameter(13, "Class", "wf-span-7");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(card => {
            card.OpenComponent<CardHeader>(15);
            card.AddAttribute(16, "ChildContent", (RenderFragment)(header => {
                header.AddMarkupContent(17, "<i class=\"ti ti-ore me-1\"></i> ");
                header.AddContent(18, Loc.T("Горное дело и травничество"));
            }));
            card.CloseComponent();
            card.OpenComponent<CardBody>(20);
            // The method group becomes a RenderFragment, so the body renders into the card's own
            // builder with its own sequence space.
            card.AddAttribute(21, "ChildContent", (RenderFragment)RenderGatheringBody);
            card.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "wf-span-5");
        builder.OpenComponent<CurrentStatusCard>(110);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<Card>(112);
        builder.AddComponentParameter(113, "Class", "wf-span-6");
        builder.AddAttribute(114, "ChildContent", (RenderFragment)(card => {
            card.OpenComponent<CardHeader>(115);
            card.AddAttribute(116, "ChildContent", (RenderFragment)(header => {
                header.AddMarkupContent(117, "<i class=\"ti ti-fish me-1\"></i> ");
                header.AddContent(118, Loc.T("Рыбалка"));
            }));
            card.CloseComponent();
            card.OpenComponent<CardBody>(120);
            card.AddAttribute(121, "ChildContent", (RenderFragment)RenderFishingBody);
            card.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<Card>(146);
        builder.AddComponentParameter(147, "Class", "wf-span-6");
        builder.AddAttribute(148, "ChildContent", (RenderFragment)(card => {
            card.OpenComponent<CardHeader>(149);
            card.AddAttribute(150, "ChildContent", (RenderFragment)(header => {
                header.AddMarkupContent(151, "<i class=\"ti ti-loot me-1\"></i> ");
                header.AddContent(152, Loc.T("Снятие шкур и плавка"));
            }));
            card.CloseComponent();
            card.OpenComponent<CardBody>(154);
            card.AddAttribute(155, "ChildContent", (RenderFragment)RenderSkinningBody);
            card.CloseComponent();
        }));
        builder.CloseComponent();

        // The statistics card is only emitted for Mode.AutoGather; its values come from the
        // running AutoGatherGoal, if any.
        if (IsAuto) {
            builder.OpenComponent<Card>(214);
            builder.AddComponentParameter(215, "Class", "wf-span-12");
            builder.AddAttribute(216, "ChildContent", (RenderFragment)(card => {
                card.OpenComponent<CardHeader>(217);
                card.AddAttribute(218, "ChildContent", (RenderFragment)(header => {
                    header.AddMarkupContent(219, "Статистика сбора за сессию");
                }));
                card.CloseComponent();
                card.OpenComponent<CardBody>(221);
                card.AddAttribute(222, "ChildContent", (RenderFragment)RenderStatsBody);
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // Minimap and route views appear only when the profile's GatheringMode is true;
        // OnNodeFound routes minimap node counts to NodeFoundHandler.
        if (GatheringLoaded) {
            builder.OpenElement(280, "div");
            builder.AddAttribute(281, "class", "wf-span-5");
            builder.OpenComponent<MiniMapComponent>(282);
            builder.AddComponentParameter(283, "Size", 400);
            builder.AddComponentParameter(284, "DownScale", 0.5f);
            builder.AddComponentParameter(285, "OnNodeFound", EventCallback.Factory.Create<int>(this, NodeFoundHandler));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(286, "div");
            builder.AddAttribute(287, "class", "wf-span-7");
            builder.OpenComponent<RouteComponent>(288);
            builder.AddComponentParameter(289, "Size", 400);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(290, "div");
        builder.AddAttribute(291, "class", "wf-span-12");
        builder.OpenComponent<ActivityLog>(292);
        builder.AddComponentParameter(293, "Lines", 80);
        builder.AddComponentParameter(294, "MaxHeight", 300);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // Hidden looping audio element targeted by the initAudioPlayer, play and pause script
        // calls; emitted under the same condition OnAfterRenderAsync checks.
        if (GatheringLoaded && !IsAuto)
            builder.AddMarkupContent(295, "<audio id=\"audio_player\" loop style=\"display:none\"></audio>");

        builder.CloseElement();
    }

    private void RenderGatheringBody(RenderTreeBuilder body) {
        // The skill line needs only the equipment reader; SkillText turns a skill of zero or less
        // into the "none" text.
        if (equipment != null) {
            body.OpenElement(22, "div");
            body.AddAttribute(23, "class", "tilt-skills mb-2");
            body.OpenElement(24, "span");
            body.AddMarkupContent(25, "<i class=\"ti ti-ore\"></i> ");
            body.AddContent(26, Loc.T("Горное дело"));
            body.AddContent(27, " ");
            body.OpenElement(28, "b");
            body.AddContent(29, SkillText(equipment.MiningSkill));
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(30, " ");
            body.OpenElement(31, "span");
            body.AddMarkupContent(32, "<i class=\"ti ti-herb\"></i> ");
            body.AddContent(33, Loc.T("Травничество"));
            body.AddContent(34, " ");
            body.OpenElement(35, "b");
            body.AddContent(36, SkillText(equipment.HerbalismSkill));
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();
        }

        // Everything below needs the starter: picker, start and stop controls, plan, zone tips and
        // route details.
        if (starter == null) return;

        body.OpenComponent<GatherPicker>(37);
        // Any change in the picker clears the previous message and recomputes the plan for the new
        // choice.
        body.AddComponentParameter(38, "Changed", EventCallback.Factory.Create(this, OnPickChanged));
        body.CloseComponent();

        body.OpenElement(39, "div");
        body.AddAttribute(40, "class", "wf-controls mt-3");
        // Idle: a link to the home page with mode=gather, where the run is actually started.
        // Active: a stop button that calls Stop in place.
        if (!botController.IsBotActive) {
            body.OpenComponent<NavLink>(41);
            body.AddComponentParameter(42, "class", "btn btn-success");
            body.AddComponentParameter(43, "href", "/?mode=gather");
            body.AddAttribute(44, "ChildContent", (RenderFragment)(link => {
                link.AddMarkupContent(45, "<i class=\"ti ti-play\"></i> ");
                link.AddContent(46, Loc.T("Запустить сбор на главной"));
            }));
            body.CloseComponent();
        } else {
            body.OpenElement(47, "button");
            body.AddAttribute(48, "class", "btn btn-danger");
            body.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Stop));
            body.AddMarkupContent(50, "<i class=\"ti ti-stop\"></i> ");
            body.AddContent(51, Loc.T("Стоп"));
            body.CloseElement();
        }
        body.CloseElement();

        // A message outranks the plan; the plan shows only while the bot is idle, as Summary when
        // Ok and as Error in the warning colour otherwise.
        if (!string.IsNullOrEmpty(message)) {
            body.OpenElement(52, "div");
            body.AddAttribute(53, "class", "mt-2 " + (messageIsError ? "text-danger" : "text-success"));
            body.AddContent(54, message);
            body.CloseElement();
        } else if (plan != null && !botController.IsBotActive) {
            body.OpenElement(55, "div");
            body.AddAttribute(56, "class", "mt-2 " + (plan.Ok ? "wf-desc" : "text-warning"));
            body.AddContent(57, plan.Ok ? plan.Summary : plan.Error);
            body.CloseElement();
        }

        if (!string.IsNullOrEmpty(zoneTips)) {
            body.OpenElement(58, "div");
            body.AddAttribute(59, "class", "mt-2 wf-desc");
            body.AddMarkupContent(60, "<i class=\"ti ti-pin\"></i> ");
            body.AddContent(61, Loc.T("Где растёт навык (точек, которые ещё не серые)"));
            body.AddContent(62, ": ");
            body.AddContent(63, zoneTips);
            body.CloseElement();
        }

        // The install offer appears only when an installer exists and reports
        // AddonInstaller.GatherMate as not installed; while installing, the button is disabled and
        // its label changes.
        if (installer != null && !installer.IsInstalled(AddonInstaller.GatherMate)) {
            body.OpenElement(64, "div");
            body.AddAttribute(65, "class", "mt-3 wf-desc");
            body.AddContent(66, Loc.T("Без базы точек бот использует готовые маршруты зоны."));
            body.CloseElement();
            body.OpenElement(68, "button");
            body.AddAttribute(69, "class", "btn btn-sm btn-outline-primary mt-2");
            body.AddAttribute(70, "disabled", installing);
            body.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallGatherMate));
            body.AddContent(72, Loc.T(installing ? "Устанавливаю..." : "Установить базу точек"));
            body.CloseElement();
        }

        // Outcome of the last install attempt, kept until the next attempt clears it.
        if (!string.IsNullOrEmpty(installMessage)) {
            body.OpenElement(73, "div");
            body.AddAttribute(74, "class", "mt-2 " + (installOk ? "text-success" : "text-danger"));
            body.AddContent(75, installMessage);
            body.CloseElement();
        }

        // The details read the live ClassConfig and minimap settings on every render, so they
        // follow profile reloads without extra state.
        if (GatheringLoaded) {
            body.OpenElement(76, "details");
            body.AddAttribute(77, "class", "mt-3");
            body.OpenElement(78, "summary");
            body.AddAttribute(79, "class", "wf-desc");
            body.AddContent(80, Loc.T("Подробности маршрута"));
            body.CloseElement();
            body.OpenElement(82, "dl");
            body.AddAttribute(83, "class", "wf-kv mt-2");
            body.AddMarkupContent(84, "<dt>Профиль</dt>");
            body.OpenElement(85, "dd");
            body.AddContent(86, botController.SelectedClassFilename);
            body.CloseElement();
            body.AddMarkupContent(88, "<dt>Маршрут</dt>");
            body.OpenElement(89, "dd");
            body.AddContent(90, RouteName());
            body.CloseElement();
            body.AddMarkupContent(92, "<dt>Собирать</dt>");
            body.OpenElement(93, "dd");
            body.AddContent(94, TargetsText());
            body.CloseElement();
            body.AddMarkupContent(96, "<dt>Поиск на миникарте</dt>");
            body.OpenElement(97, "dd");
            body.AddContent(98, TrackingText());
            body.CloseElement();
            body.AddMarkupContent(100, "<dt>Клавиша сбора</dt>");
            body.OpenElement(101, "dd");
            body.AddContent(102, GatherKeyText());
            body.CloseElement();
            body.AddMarkupContent(104, "<dt>Миникарта</dt>");
            body.OpenElement(105, "dd");
            body.AddContent(106, MinimapText());
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();
        }
    }

    private void RenderFishingBody(RenderTreeBuilder body) {
        if (equipment != null) {
            body.OpenElement(122, "div");
            body.AddAttribute(123, "class", "tilt-skills mb-2");
            body.OpenElement(124, "span");
            body.AddMarkupContent(125, "<i class=\"ti ti-fish\"></i> ");
            body.AddContent(126, Loc.T("Рыбная ловля"));
            body.AddContent(127, " ");
            body.OpenElement(128, "b");
            body.AddContent(129, SkillText(equipment.FishingSkill));
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();
        }

        if (starter == null) return;

        body.OpenComponent<FishPicker>(130);
        body.AddComponentParameter(131, "Changed", EventCallback.Factory.Create(this, OnPickChanged));
        body.CloseComponent();

        body.OpenElement(133, "div");
        body.AddAttribute(134, "class", "wf-desc mt-2");
        // Three cases in order: pool-hopping when FishPools is set, a chosen zone when FishMapId
        // is above zero, otherwise the stand-facing-the-water hint.
        body.AddContent(135, starter.FishPools
            ? Loc.T("Бот обходит места рыбных лунок зоны, у каждой встаёт лицом к воде и забрасывает, пока лунка ловится. Удочку надевает сам.")
            : starter.FishMapId > 0
                ? Loc.T("Бот сам дойдёт до места рыбы в выбранной зоне и будет рыбачить там: забрасывает, слушает всплеск и подсекает. Удочку надевает сам.")
                : Loc.T("Встаньте лицом к воде (не у воды - бот сам дойдёт до ближайшего места рыбы). Бот забрасывает, слушает всплеск и подсекает, добычу забирает автолутом. Удочку надевает сам."));
        body.CloseElement();

        // There is no stop button in this card; a running bot is stopped from the gathering card.
        if (!botController.IsBotActive) {
            body.OpenComponent<NavLink>(136);
            body.AddComponentParameter(137, "class", "btn btn-info mt-3");
            body.AddComponentParameter(138, "href", "/?mode=fish");
            body.AddAttribute(139, "ChildContent", (RenderFragment)(link => {
                link.AddMarkupContent(140, "<i class=\"ti ti-fish\"></i> ");
                link.AddContent(141, Loc.T("Запустить рыбалку на главной"));
            }));
            body.CloseComponent();
        }

        if (!string.IsNullOrEmpty(fishError)) {
            body.OpenElement(142, "div");
            body.AddAttribute(143, "class", "mt-2 text-danger");
            body.AddContent(144, fishError);
            body.CloseElement();
        }
    }

    private void RenderSkinningBody(RenderTreeBuilder body) {
        if (equipment != null) {
            body.OpenElement(156, "div");
            body.AddAttribute(157, "class", "tilt-skills mb-2");
            body.OpenElement(158, "span");
            body.AddMarkupContent(159, "<i class=\"ti ti-loot\"></i> ");
            body.AddContent(160, Loc.T("Снятие шкур"));
            body.AddContent(161, " ");
            body.OpenElement(162, "b");
            body.AddContent(163, SkillText(equipment.SkinningSkill));
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();
        }

        // Both switches show the saved settings and are written back on every change, though the
        // bot only reads them at its next start.
        if (guard != null) {
            body.OpenElement(164, "div");
            body.AddAttribute(165, "class", "form-check form-switch");
            body.OpenElement(166, "input");
            body.AddAttribute(167, "class", "form-check-input");
            body.AddAttribute(168, "type", "checkbox");
            body.AddAttribute(169, "id", "lootmobs");
            // Bound one way: the box reflects the setting on each render, and OnLoot writes the
            // new value into the same settings object.
            body.AddAttribute(170, "checked", guard.Settings.LootMobsWhileGathering);
            body.AddAttribute(171, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLoot));
            body.CloseElement();
            body.AddMarkupContent(172, " ");
            body.OpenElement(173, "label");
            body.AddAttribute(174, "class", "form-check-label");
            body.AddAttribute(175, "for", "lootmobs");
            body.AddContent(176, Loc.T("Собирать добычу с мобов при сборе и рыбалке"));
            body.CloseElement();
            body.CloseElement();

            body.OpenElement(178, "div");
            body.AddAttribute(179, "class", "wf-desc mb-2");
            body.AddContent(180, Loc.T("Выключите, чтобы сумки не забивались хламом и оставались под руду, травы и рыбу. Без добычи бот не снимает и шкуры. Применяется при следующем старте."));
            body.CloseElement();

            body.OpenElement(182, "div");
            body.AddAttribute(183, "class", "form-check form-switch");
            body.OpenElement(184, "input");
            body.AddAttribute(185, "class", "form-check-input");
            body.AddAttribute(186, "type", "checkbox");
            body.AddAttribute(187, "id", "skinmobs");
            body.AddAttribute(188, "checked", guard.Settings.SkinMobs);
            body.AddAttribute(189, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSkin));
            body.CloseElement();
            body.AddMarkupContent(190, " ");
            body.OpenElement(191, "label");
            body.AddAttribute(192, "class", "form-check-label");
            body.AddAttribute(193, "for", "skinmobs");
            body.AddContent(194, Loc.T("Снимать шкуры с убитых мобов"));
            body.CloseElement();
            body.CloseElement();

            body.OpenElement(196, "div");
            body.AddAttribute(197, "class", "wf-desc");
            body.AddContent(198, Loc.T("Во всех режимах, если есть навык снятия шкур и нож в сумках. Применяется при следующем старте."));
            body.CloseElement();
        }

        body.AddMarkupContent(199, "<hr style=\"border-color: var(--wf-border)\">");
        body.OpenElement(200, "div");
        body.AddAttribute(201, "class", "wf-desc");
        body.OpenElement(202, "b");
        body.AddContent(203, Loc.T("Плавка"));
        body.CloseElement();
        body.AddContent(204, ": ");
        body.AddContent(205, Loc.T("встаньте у кузнечного горна - бот откроет окно плавки и переплавит всю руду, на которую хватает навыка."));
        body.CloseElement();

        // Smelting is offered only when the service exists and the bot is idle; Running disables
        // the button and swaps its label while a run is in progress.
        if (smelter != null && !botController.IsBotActive) {
            body.OpenElement(206, "button");
            body.AddAttribute(207, "class", "btn btn-sm btn-outline-warning mt-2");
            body.AddAttribute(208, "disabled", smelter.Running);
            body.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Smelt));
            body.AddContent(210, smelter.Running ? Loc.T("Плавлю...") : Loc.T("Плавить руду"));
            body.CloseElement();
        }

        if (!string.IsNullOrEmpty(smeltMessage)) {
            body.OpenElement(211, "div");
            body.AddAttribute(212, "class", "mt-2 text-danger");
            body.AddContent(213, smeltMessage);
            body.CloseElement();
        }
    }

    /// <summary>
    /// The goal is null when no agent is loaded or it has no AutoGatherGoal; every stat then shows
    /// 0 or a dash.
    /// </summary>
    private void RenderStatsBody(RenderTreeBuilder body) {
        var goal = GatherGoal();

        body.OpenElement(223, "div");
        body.AddAttribute(224, "class", "wf-stats");

        body.OpenElement(225, "div");
        body.AddAttribute(226, "class", "wf-stat");
        body.OpenElement(227, "div");
        body.AddAttribute(228, "class", "v");
        body.AddContent(229, goal?.NodesFound ?? 0);
        body.CloseElement();
        body.AddMarkupContent(230, "<div class=\"l\">Узлов найдено</div>");
        body.CloseElement();

        body.OpenElement(232, "div");
        body.AddAttribute(233, "class", "wf-stat");
        body.OpenElement(234, "div");
        body.AddAttribute(235, "class", "v");
        body.AddContent(236, goal?.GatherCasts ?? 0);
        body.CloseElement();
        body.AddMarkupContent(237, "<div class=\"l\">Добыч всего</div>");
        body.CloseElement();

        body.OpenElement(239, "div");
        body.AddAttribute(240, "class", "wf-stat");
        body.OpenElement(241, "div");
        body.AddAttribute(242, "class", "v");
        body.AddContent(243, goal?.HerbsGathered ?? 0);
        body.CloseElement();
        body.AddMarkupContent(244, "<div class=\"l\">Трав</div>");
        body.CloseElement();

        body.OpenElement(246, "div");
        body.AddAttribute(247, "class", "wf-stat");
        body.OpenElement(248, "div");
        body.AddAttribute(249, "class", "v");
        body.AddContent(250, goal?.OreGathered ?? 0);
        body.CloseElement();
        body.AddMarkupContent(251, "<div class=\"l\">Руды</div>");
        body.CloseElement();

        body.OpenElement(253, "div");
        body.AddAttribute(254, "class", "wf-stat");
        body.OpenElement(255, "div");
        body.AddAttribute(256, "class", "v");
        body.AddContent(257, goal?.NodesAbandoned ?? 0);
        body.CloseElement();
        body.AddMarkupContent(258, "<div class=\"l\">Брошено</div>");
        body.CloseElement();

        body.OpenElement(260, "div");
        body.AddAttribute(261, "class", "wf-stat");
        body.OpenElement(262, "div");
        body.AddAttribute(263, "class", "v");
        body.AddContent(264, SuccessRate(goal));
        body.CloseElement();
        body.AddMarkupContent(265, "<div class=\"l\">Успешность</div>");
        body.CloseElement();

        body.OpenElement(267, "div");
        body.AddAttribute(268, "class", "wf-stat");
        body.OpenElement(269, "div");
        body.AddAttribute(270, "class", "v");
        body.AddContent(271, CurrentNodeText(goal));
        body.CloseElement();
        body.AddMarkupContent(272, "<div class=\"l\">Текущий узел</div>");
        body.CloseElement();

        body.OpenElement(274, "div");
        body.AddAttribute(275, "class", "wf-stat");
        body.OpenElement(276, "div");
        body.AddAttribute(277, "class", "v");
        body.AddContent(278, LastGatherText(goal));
        body.CloseElement();
        body.AddMarkupContent(279, "<div class=\"l\">Последняя добыча</div>");
        body.CloseElement();

        body.CloseElement();
    }

    /// <summary>
    /// True only for a loaded profile whose Mode is AutoGather; a null config counts as not auto.
    /// </summary>
    private bool IsAuto {
        get {
            var config = botController.ClassConfig;
            return config != null && config.Mode == Mode.AutoGather;
        }
    }

    /// <summary>
    /// A missing profile counts as false, hiding the minimap, the route view and the audio element.
    /// </summary>
    private bool GatheringLoaded => botController.ClassConfig?.GatheringMode ?? false;

    /// <summary>
    /// Example: 0 or -1 give the localized "none" text, 75 gives "75".
    /// </summary>
    private static string SkillText(int skill) => skill <= 0 ? Loc.T("нет") : skill.ToString();

    /// <summary>
    /// Clearing message first lets the recomputed plan text show, because the card prefers message
    /// over plan.
    /// </summary>
    private void OnPickChanged() {
        message = null;
        RefreshPlan();
    }

    private void OnLoot(ChangeEventArgs e) {
        if (guard == null) return;
        // The checkbox value may arrive as a bool or as a string; true or "true" switch it on,
        // anything else, null included, switches it off.
        guard.Settings.LootMobsWhileGathering = e.Value is true || e.Value?.ToString() == "true";
        // Persists the same settings object that was just changed.
        guard.Save(guard.Settings);
    }

    private void OnSkin(ChangeEventArgs e) {
        if (guard == null) return;
        // Same bool-or-string handling as OnLoot, applied to SkinMobs.
        guard.Settings.SkinMobs = e.Value is true || e.Value?.ToString() == "true";
        guard.Save(guard.Settings);
    }

    /// <summary>
    /// Clearing first lets the old message disappear on the render Blazor makes when the awaited
    /// smelt yields; the returned text appears after it completes.
    /// </summary>
    private async Task Smelt() {
        if (smelter == null) return;
        smeltMessage = null;
        smeltMessage = await smelter.SmeltAsync();
    }

    /// <summary>
    /// With no starter, fishError becomes null and nothing is shown.
    /// </summary>
    private void StartFish() => fishError = starter?.StartFish();

    /// <summary>
    /// The guard and the installing flag stop a second install from starting while one is awaited.
    /// </summary>
    private async Task InstallGatherMate() {
        if (installer == null || installing) return;
        installing = true;
        installMessage = null;
        try {
            var result = await installer.InstallAsync(AddonInstaller.GatherMate);
            installOk = result.Ok;
            installMessage = result.Message;
        } finally {
            installing = false;
        }
        // Recomputed afterwards because the plan and the install offer depend on whether the addon
        // is now present.
        RefreshPlan();
    }

    /// <summary>
    /// Does nothing while the bot is running, so the plan from the start stays in place instead of
    /// being replaced each tick.
    /// </summary>
    private void RefreshPlan() {
        if (starter == null || botController.IsBotActive) return;
        try {
            plan = starter.Resolve(starter.Choice);
            zoneTips = starter.ZoneTipsText();
        } catch (Exception ex) {
            plan = new GatherPlan(null, null, false, false, string.Empty, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Starts the current choice in place. On success the message reads "started:" plus the
    /// summary, on failure the error in red; either way the result becomes the plan.
    /// </summary>
    private void QuickStart() {
        if (starter == null) return;
        var result = starter.Start(starter.Choice);
        messageIsError = !result.Ok;
        message = result.Ok ? "Запущено: " + result.Summary : result.Error;
        plan = result;
    }

    /// <summary>
    /// Game settings are restored even when the bot had already stopped, then the plan is
    /// recomputed for the idle state.
    /// </summary>
    private void Stop() {
        if (botController.IsBotActive)
            botController.ToggleBotStatus(false);

        botController.RestoreGameSettings();
        message = null;
        RefreshPlan();
    }

    /// <summary>
    /// The handlers are attached before the services are resolved, and the plan is computed once
    /// before the first render instead of waiting one second for the timer.
    /// </summary>
    protected override void OnInitialized() {
        botController.ProfileLoaded += OnChanged;
        botController.StatusChanged += OnChanged;
        starter = services.GetService<GatherAutoStarter>();
        installer = services.GetService<AddonInstaller>();
        smelter = services.GetService<SmeltingService>();
        equipment = services.GetService<EquipmentReader>();
        guard = services.GetService<AutomationGuard>();
        RefreshPlan();
        timer = new System.Threading.Timer(_ => OnTick(), null, REFRESH_MS, REFRESH_MS);
    }

    private void OnTick() {
        // Exchange sets the flag and returns the old value; 1 means an earlier tick's refresh is
        // still queued, so this tick is dropped.
        if (System.Threading.Interlocked.Exchange(ref ticking, 1) == 1) return;
        // The plan is refreshed on the renderer, as the buttons refresh it.
        _ = InvokeAsync(() => {
            // Runs on the renderer, where RefreshPlan may touch the same fields as button handlers
            // without racing them.
            try {
                RefreshPlan();
                StateHasChanged();
            } finally {
                // Cleared in finally so a throwing refresh does not block every later tick.
                System.Threading.Volatile.Write(ref ticking, 0);
            }
        });
    }

    /// <summary>
    /// Stopping the timer and detaching both handlers keeps the controller and the timer from
    /// calling into a page that has been disposed.
    /// </summary>
    public void Dispose() {
        timer?.Dispose();
        botController.ProfileLoaded -= OnChanged;
        botController.StatusChanged -= OnChanged;
    }

    /// <summary>
    /// Controller events may fire on any thread, so the re-render is marshalled onto the renderer.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Runs only after the first render, under the same condition that emits the audio element; a
    /// JSException, for example from a missing script function, is swallowed so the page keeps
    /// working without sound.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender) {
        if (firstRender && GatheringLoaded && !IsAuto) {
            try {
                await JSRuntime.InvokeVoidAsync("initAudioPlayer");
            } catch (JSException) {
            }
        }
    }

    /// <summary>
    /// Reacts only in attended modes with the bot running. Transitions drive it: counts 0→2 notify
    /// the controller and play, 2→3 notify and play again, 3→3 does nothing, 3→0 pauses.
    /// </summary>
    protected void NodeFoundHandler(int nodeCount) {
        if (!botController.IsBotActive || IsAuto) return;

        if (lastNodeCount != nodeCount) {
            lastNodeCount = nodeCount;

            if (nodeCount > 0) {
                botController.MinimapNodeFound();
                // The script calls are not awaited; the handler returns without waiting for the
                // browser.
                JSRuntime.InvokeVoidAsync("play");
            } else {
                JSRuntime.InvokeVoidAsync("pause");
            }
        }
    }

    // === gathering progress ===

    private AutoGatherGoal GatherGoal()
        => botController.GoapAgent?.AvailableGoals.OfType<AutoGatherGoal>().FirstOrDefault();

    /// <summary>
    /// A null config falls to the default title. In auto-gather, ore plus herbs, then herbs only,
    /// are checked first; every other case, including neither, reads as ore.
    /// </summary>
    private string ModeTitle() {
        return botController.ClassConfig?.Mode switch {
            Mode.AutoGather => Loc.T(botController.ClassConfig.Gather switch {
                { Ore: true, Herbs: true } => "Сейчас: сбор руды и трав",
                { Herbs: true } => "Сейчас: сбор трав",
                _ => "Сейчас: сбор руды",
            }),
            Mode.AttendedGather => Loc.T("Сейчас: маршрут и поиск жил, добываете вы"),
            Mode.Fish => Loc.T("Сейчас: рыбалка"),
            _ => Loc.T("Сбор, рыбалка, шкуры, плавка"),
        };
    }

    // The profile's Gather config is the truth; the goal (if running) knows which target it picked
    private GatherTrackingGoal TrackingGoal()
        => botController.GoapAgent?.AvailableGoals.OfType<GatherTrackingGoal>().FirstOrDefault();

    /// <summary>
    /// The tuple is (Herbs, Ore), so (true, false) means herbs only; both false gives the hint to
    /// enable one.
    /// </summary>
    private string TargetsText() {
        var gather = botController.ClassConfig?.Gather;
        if (gather == null) return "—";
        return (gather.Herbs, gather.Ore) switch {
            (true, true) => "травы и руду",
            (true, false) => "травы",
            (false, true) => "руду",
            _ => "ничего (включите Herbs или Ore)",
        };
    }

    /// <summary>
    /// When the profile does not manage tracking, it is reported as manual. Otherwise the running
    /// tracking goal names the current type, and with Both the switch period is added, e.g. 30
    /// gives "herbs, switching every 30 s".
    /// </summary>
    private string TrackingText() {
        var gather = botController.ClassConfig?.Gather;
        if (gather == null || !gather.ManagesTracking) return "вручную в игре";
        var current = TrackingGoal()?.Current switch {
            GatherTrackingGoal.Tracking.Herbs => "травы",
            GatherTrackingGoal.Tracking.Ore => "минералы",
            _ => "ещё не включён",
        };
        return gather.Both ? $"{current}, смена каждые {gather.TrackSwitchSeconds} с" : current;
    }

    /// <summary>
    /// An empty or whitespace key means gathering goes through Interact on the current target.
    /// </summary>
    private string GatherKeyText() {
        var key = botController.ClassConfig?.GatherKey;
        return string.IsNullOrWhiteSpace(key) ? "Interact (с целью)" : key;
    }

    /// <summary>
    /// Shows the first path's file name without its extension plus how many more follow. Example:
    /// three paths starting with route1.json give "route1 (+2)".
    /// </summary>
    private string RouteName() {
        var paths = botController.ClassConfig?.Paths;
        if (paths == null || paths.Length == 0) return "—";
        var name = Path.GetFileNameWithoutExtension(paths[0].PathFilename);
        return paths.Length > 1 ? $"{name} (+{paths.Length - 1})" : name;
    }

    /// <summary>
    /// Example for valid settings: Width 200, Zoom 2, ZoomLevels 5 and rotation on give "200 px,
    /// scale 2/5, rotating"; invalid settings give the no-data text.
    /// </summary>
    private string MinimapText() {
        var s = minimap.MinimapSettings;
        return s.IsValid
            ? $"{s.Width} px, масштаб {s.Zoom}/{s.ZoomLevels}{(s.RotateMinimap ? ", вращение" : string.Empty)}"
            : "нет данных от аддона";
    }

    /// <summary>
    /// Integer division truncates, and Max keeps the rate from going negative. Example: 7 found and
    /// 2 abandoned give 5 * 100 / 7 = 71%.
    /// </summary>
    private static string SuccessRate(AutoGatherGoal goal) {
        if (goal == null || goal.NodesFound == 0) return "—";
        int ok = Math.Max(goal.NodesFound - goal.NodesAbandoned, 0);
        return $"{ok * 100 / goal.NodesFound}%";
    }

    /// <summary>
    /// The property pattern matches any non-null node and prints X and Y to one decimal place.
    /// </summary>
    private static string CurrentNodeText(AutoGatherGoal goal)
        => goal?.CurrentNode is { } node ? $"{node.X:F1}, {node.Y:F1}" : "—";

    /// <summary>
    /// Compares with UtcNow, so LastGatherUtc is read as UTC. Under a minute shows whole seconds;
    /// otherwise whole minutes, truncated, so 90 seconds shows "1 min".
    /// </summary>
    private static string LastGatherText(AutoGatherGoal goal) {
        if (goal?.LastGatherUtc is not { } last) return "—";
        var ago = DateTime.UtcNow - last;
        return ago.TotalMinutes >= 1 ? $"{(int)ago.TotalMinutes} мин" : $"{(int)ago.TotalSeconds} с";
    }
}
