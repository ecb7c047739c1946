using Core;
using Frontend.Shared;
using Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SharedLib;

namespace Frontend.Pages;

/// <summary>
/// The readiness list of /Setup: the game, the addons TILT installs, the maps of this game version,
/// and the display checks (<see cref="DisplayDiagnostics"/>). Each line is green when ready; the
/// others carry what fixes them: an install button, or a link to the page that does it.
/// </summary>
public class ReadinessPanel : ComponentBase
{
    [Inject] private WowProcess process { get; set; }
    [Inject] private AddonInstaller installer { get; set; }
    [Inject] private DisplayDiagnostics diagnostics { get; set; }
    [Inject] private StartupClientVersion client { get; set; }
    [Inject] private KeyBindingsReader keyBindings { get; set; }
    [Inject] private AddonConfigurator addon { get; set; }
    [Inject] private PlayerReader player { get; set; }
    [Inject] private IBotController bot { get; set; }

    /// <summary>
    /// When both Install and Href are set, only the install button is drawn. A line with Href must
    /// also carry Fix.
    /// </summary>
    private readonly record struct Line(string Title, bool Ok, bool Blocking, string Text, AddonPackage? Install = null, string? Href = null, string? Fix = null);

    private List<Line> lines = [];
    private string? message;
    private bool busy;

    /// <summary>
    /// Checked once on open, then only by "Проверить снова" or after an install.
    /// </summary>
    protected override void OnInitialized() => Check();

    private void Check()
    {
        lines = [];
        bool running = process.IsRunning;
        // The game line is always blocking. Display checks bring their own Blocking.
        lines.Add(new("Игра", running, true, running ? "Запущена: " + process.Path : "Процесс не запущен - запустите WoW, бот найдёт его сам."));
        foreach (AddonPackage package in AddonInstaller.FirstRun)
        {
            bool installed = installer.IsInstalled(package);
            // An install button is offered only when the addon is missing and the game runs.
            lines.Add(new(package.Title, installed, false,
                installed ? "Установлен в " + installer.AddOnsDir : running ? "Не установлен." : "Поставится, когда игра будет запущена.",
                installed || !running ? null : package));
        }
        // Maps are looked up by the client version as a string.
        bool maps = DataConfig.HasLeaflet(client.Version.ToString());
        lines.Add(new("Карты", maps, false, maps ? "Карты этой версии игры на месте." : "Карт этой версии игры нет - они приходят с обновлением данных.",
            Href: maps ? null : "/License", Fix: "Обновления"));
        // With no profile loaded, the interact key is "". A null result means the addon has not
        // sent bindings yet.
        var missing = BindingCheck.Missing(keyBindings, bot.ClassConfig?.Interact.Key ?? "", addon.Config.Title, BindingCheck.HasPet(player.Class));
        // The pattern is false for null, so missing bindings data counts as not ready.
        lines.Add(new("Бинды клавиш", missing is { Count: 0 }, false, missing == null ? "Аддон ещё не прислал бинды - войдите в мир."
            : missing.Count == 0 ? "Все нужные бинды на месте."
            : Loc.T("Не заняты: ") + string.Join(", ", missing.Select(n => $"{n.Key} - {(Loc.IsEnglish ? n.En : n.Ru)}"))));
        foreach (DisplayCheck check in diagnostics.Run())
            lines.Add(new(check.Title, check.Ok, check.Blocking, check.Text,
                Href: check.Ok || check.Title != DisplayDiagnostics.ColorsTitle ? null : "/FrameConfiguration", Fix: "Калибровка"));
    }

    private async Task Install(AddonPackage package)
    {
        // busy disables every install button until this install returns.
        busy = true;
        message = (await installer.InstallAsync(package)).Message;
        busy = false;
        // Re-checks so the installed line turns green.
        Check();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "list-group list-group-flush");
        foreach (Line line in lines)
        {
            builder.OpenElement(2, "li");
            builder.AddAttribute(3, "class", "list-group-item d-flex gap-3 align-items-start");
            builder.OpenElement(4, "i");
            // Green for ready, red for a failing blocking line, yellow for a failing non-blocking
            // one.
            builder.AddAttribute(5, "class", "bi fs-5 " + (line.Ok ? "bi-check-circle-fill text-success" : line.Blocking ? "bi-x-circle-fill text-danger" : "bi-exclamation-circle-fill text-warning"));
            builder.CloseElement();
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "flex-grow-1");
            builder.OpenElement(8, "b");
            builder.AddContent(9, Loc.T(line.Title));
            builder.CloseElement();
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "small text-body-secondary");
            builder.AddContent(12, Loc.T(line.Text));
            builder.CloseElement();
            builder.CloseElement();
            if (line.Install is AddonPackage package)
            {
                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "class", "btn btn-sm btn-primary");
                builder.AddAttribute(15, "disabled", busy);
                builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Install(package)));
                builder.AddContent(17, Loc.T("Поставить"));
                builder.CloseElement();
            }
            else if (line.Href != null)
            {
                builder.OpenElement(18, "a");
                builder.AddAttribute(19, "class", "btn btn-sm btn-outline-primary");
                builder.AddAttribute(20, "href", line.Href);
                // Every line built with Href also sets Fix.
                builder.AddContent(21, Loc.T(line.Fix!));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "mt-3 d-flex gap-2 align-items-center");
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "btn btn-sm btn-outline-secondary");
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Check));
        builder.AddMarkupContent(27, "<i class=\"bi bi-arrow-clockwise\"></i> ");
        builder.AddContent(28, Loc.T("Проверить снова"));
        builder.CloseElement();
        if (message != null)
        {
            builder.OpenElement(29, "span");
            // The installer's message is shown as is, without Loc.T.
            builder.AddContent(30, message);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
