/*
 * Renders a Bootstrap card with the bot's live status: current action, character, zone,
 * coordinates, health and resource, combat, target, kills and deaths, money, and bag fill.
 * BuildRenderTree builds the card, and HeaderContent and BodyContent fill its header and body as
 * child fragments. OnInitialized starts a timer that asks for a re-render every REFRESH_MS, and
 * Dispose stops it. Each render reads the injected services again, so the card shows their values
 * at each tick.
 */
namespace Frontend.Pages;

using System;
using System.Threading;
using BlazorBootstrap;
using Core;
using Frontend.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// Карточка текущего статуса бота.
/// </summary>
public class CurrentStatusCard : ComponentBase, IDisposable
{
    /// <summary>
    /// None of these values are cached. Every render reads them afresh, so all fields shown come
    /// from the same refresh pass.
    /// </summary>
    [Inject] BagReader bagReader { get; set; }
    [Inject] AddonBits bits { get; set; }
    [Inject] PlayerReader playerReader { get; set; }
    [Inject] IAddonReader addonReader { get; set; }
    [Inject] IBotController botController { get; set; }

    /// <summary>
    /// This is used as both the timer's first delay and its period, so the first refresh comes 500
    /// ms after initialization and then every 500 ms.
    /// </summary>
    public const int REFRESH_MS = 500;

    /// <summary>
    /// The component owns this timer: OnInitialized creates it and Dispose releases it, which ends
    /// the periodic re-renders when the component leaves the page.
    /// </summary>
    private Timer timer;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are hand-assigned and unique across this method and both fragments.
        // They must stay fixed per source position so the renderer's diff matches frames between
        // refreshes.
        builder.OpenComponent<Card>(0);
        builder.AddAttribute(1, "ChildContent", new RenderFragment(card =>
        {
            card.OpenComponent<CardHeader>(2);
            card.AddAttribute(3, "ChildContent", new RenderFragment(HeaderContent));
            card.CloseComponent();
            card.AddMarkupContent(8, "\r\n    ");
            card.OpenComponent<CardBody>(9);
            card.AddAttribute(10, "ChildContent", new RenderFragment(BodyContent));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void HeaderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(6, "<span>Текущий статус</span>\r\n            ");
        builder.OpenComponent<BotStatusPill>(7);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BodyContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(11, "dl");
        builder.AddAttribute(12, "class", "wf-kv");

        builder.AddMarkupContent(13, "<dt>Действие</dt>\r\n            ");
        builder.OpenElement(14, "dd");
        builder.AddAttribute(15, "class", "wf-gold-text");
        builder.AddContent(16, CurrentActivity());
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n\r\n            ");

        builder.AddMarkupContent(18, "<dt>Персонаж</dt>\r\n            ");
        builder.OpenElement(19, "dd");
        builder.AddContent(20, playerReader.Race);
        builder.AddContent(21, " ");
        builder.AddContent(22, playerReader.Class);
        builder.AddMarkupContent(23, ", ур. ");
        builder.AddContent(24, playerReader.Level.Value);
        builder.AddContent(25, " (");
        builder.AddContent(26, playerReader.PlayerXpPercent);
        builder.AddContent(27, "%)");
        builder.CloseElement();
        builder.AddMarkupContent(28, "\r\n\r\n            ");

        builder.AddMarkupContent(29, "<dt>Зона</dt>\r\n            ");
        builder.OpenElement(30, "dd");
        builder.AddContent(31, ZoneName());
        builder.CloseElement();
        builder.AddMarkupContent(32, "\r\n\r\n            ");

        builder.AddMarkupContent(33, "<dt>Координаты</dt>\r\n            ");
        builder.OpenElement(34, "dd");
        builder.AddContent(35, playerReader.MapPos.X.ToString("F1"));
        builder.AddContent(36, ", ");
        builder.AddContent(37, playerReader.MapPos.Y.ToString("F1"));
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n\r\n            ");

        builder.AddMarkupContent(39, "<dt>Здоровье</dt>");
        // When health is unreadable, a single warning entry replaces the whole health-and-resource
        // entry. The two branches use separate sequence numbers (40 versus 41–45) so the diff
        // treats them as different content.
        if (playerReader.HealthUnreadable)
        {
            builder.AddMarkupContent(40, "<dd class=\"text-warning\" title=\"Клиент 1.60 скрыл здоровье от аддона после входа в мир. Бот сам введёт /reload вне боя через 15 с\">не читается - бот перезагрузит интерфейс</dd>");
        }
        else
        {
            builder.OpenElement(41, "dd");
            builder.AddContent(42, playerReader.HealthPercent());
            builder.AddMarkupContent(43, "% · ресурс ");
            builder.AddContent(44, playerReader.PTPercentage());
            builder.AddContent(45, "%");
            builder.CloseElement();
        }

        builder.AddMarkupContent(46, "<dt>Бой</dt>\r\n            ");
        builder.OpenElement(47, "dd");
        // When out of combat the class is an empty string, so no colour class applies. Combat() is
        // read once for the class and once for the text.
        builder.AddAttribute(48, "class", bits.Combat() ? "text-danger" : string.Empty);
        builder.AddContent(49, bits.Combat() ? "в бою" : "нет");
        builder.CloseElement();
        builder.AddMarkupContent(50, "\r\n\r\n            ");

        builder.AddMarkupContent(51, "<dt>Цель</dt>\r\n            ");
        builder.OpenElement(52, "dd");
        builder.AddContent(53, TargetText());
        builder.CloseElement();
        builder.AddMarkupContent(54, "\r\n\r\n            ");

        builder.AddMarkupContent(55, "<dt>Убито / смертей</dt>\r\n            ");
        builder.OpenElement(56, "dd");
        // With no GOAP agent, both counts show 0 instead of failing on null.
        builder.AddContent(57, botController.GoapAgent?.SessionStat.Kills ?? 0);
        builder.AddContent(58, " / ");
        builder.AddContent(59, botController.GoapAgent?.SessionStat.Deaths ?? 0);
        builder.CloseElement();
        builder.AddMarkupContent(60, "\r\n\r\n            ");

        builder.AddMarkupContent(61, "<dt>Золото</dt>\r\n            ");
        builder.OpenElement(62, "dd");
        builder.OpenComponent<Money>(63);
        // The raw money value is wrapped in Currency so the Money component can format it.
        builder.AddComponentParameter(64, "Value", new Currency(playerReader.Money.Value));
        builder.CloseComponent();
        builder.CloseElement();

        // This closes the definition list, so the bag summary and bar below sit outside it in
        // their own block.
        builder.CloseElement();
        builder.AddMarkupContent(65, "\r\n\r\n        ");

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "mt-3");

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "d-flex justify-content-between wf-desc mb-1");
        builder.AddMarkupContent(70, "<span>Сумки</span>\r\n                ");
        builder.OpenElement(71, "span");
        builder.AddContent(72, bagReader.BagItems.Count);
        builder.AddContent(73, " / ");
        builder.AddContent(74, bagReader.SlotCount);
        builder.AddContent(75, " (");
        builder.AddContent(76, BagPercent());
        builder.AddContent(77, "%)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(78, "\r\n            ");

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "wf-bar green");
        builder.OpenElement(81, "span");
        // The bar width uses the same clamped percentage as the text above, so it never goes past
        // 100%.
        builder.AddAttribute(82, "style", "width:" + BagPercent().ToString() + "%");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // The callback runs on a thread-pool thread. InvokeAsync moves StateHasChanged onto the
        // component's dispatcher, where rendering is allowed.
        timer = new Timer(_ => InvokeAsync(StateHasChanged), null, REFRESH_MS, REFRESH_MS);
    }

    public void Dispose() => timer?.Dispose();

    private string CurrentActivity() => PlayerActivity.Describe(botController);

    private string ZoneName()
    {
        string area = playerReader.WorldMapArea.AreaName;

        // If the area name is null or empty, the UI map id is shown instead, e.g. "карта 1429" for
        // id 1429.
        return !string.IsNullOrEmpty(area) ? WowNames.Zone(area) : $"карта {playerReader.UIMapId.Value}";
    }

    /// <summary>
    /// With no target, a dash is shown. Otherwise the target's name, level and health percent are
    /// shown.
    /// </summary>
    private string TargetText()
        => !bits.Target() ? "—" : $"{addonReader.TargetName} ({playerReader.TargetLevel}) {playerReader.TargetHealthPercent()}%";

    private int BagPercent()
    {
        int capacity = bagReader.SlotCount;

        // Integer division rounds down. For example, 12 items in 16 slots gives 1200/16 = 75, and
        // 5 in 16 gives 31. Zero slots returns 0, which avoids dividing by zero.
        return capacity > 0 ? Math.Clamp(bagReader.BagItems.Count * 100 / capacity, 0, 100) : 0;
    }
}
