using BlazorBootstrap;
using Core;
using Frontend.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Frontend.Pages;

/// <summary>
/// Who gets the mail and which items are never mailed. Each change goes to
/// <see cref="IMailSettingsService"/> and to the browser's storage, from which MainLayout restores
/// both at the next start. Embedded (in the leveling page) it shows without its own header.
/// </summary>
[Route("/Mail")]
public class Mail : ComponentBase
{
    [Inject] private IMailSettingsService mailSettings { get; set; } = default!;
    [Inject] private IJSRuntime jsRuntime { get; set; } = default!;

    [Parameter] public bool Embedded { get; set; }

    private string newItem = "";
    private string? error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Embedded, the page drops its container class and its header.
        builder.AddAttribute(1, "class", Embedded ? "" : "container-fluid wf-workspace");
        if (!Embedded)
        {
            builder.OpenComponent<WorkspaceHeader>(2);
            builder.AddComponentParameter(3, "Section", "Сессия");
            builder.AddComponentParameter(4, "Title", "Почта");
            builder.AddComponentParameter(5, "Subtitle", "Кому бот отправляет добычу и что оставляет в сумках");
            builder.CloseComponent();
        }

        builder.OpenComponent<Card>(6);
        builder.AddComponentParameter(7, "Class", "mb-3");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<CardHeader>(0);
            card.AddAttribute(1, "ChildContent", (RenderFragment)(h => h.AddContent(0, Loc.T("Получатель"))));
            card.CloseComponent();
            card.OpenComponent<CardBody>(2);
            card.AddAttribute(3, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(0, "input");
                body.AddAttribute(1, "class", "form-control");
                body.AddAttribute(2, "placeholder", Loc.T("Имя персонажа"));
                // Shows the service's value, which after SetRecipient is what the service kept
                // rather than the raw typed text.
                body.AddAttribute(3, "value", mailSettings.Recipient);
                // onchange fires when the field loses focus or Enter is pressed, not on each key.
                body.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => SetRecipient(e.Value?.ToString() ?? "")));
                body.CloseElement();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<Card>(9);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<CardHeader>(0);
            card.AddAttribute(1, "ChildContent", (RenderFragment)(h => h.AddContent(0, Loc.T("Не отправлять"))));
            card.CloseComponent();
            card.OpenComponent<CardBody>(2);
            card.AddAttribute(3, "ChildContent", (RenderFragment)BuildExclusions);
            card.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildExclusions(RenderTreeBuilder body)
    {
        body.OpenElement(0, "ul");
        body.AddAttribute(1, "class", "list-unstyled");
        foreach (int id in mailSettings.ExcludedItems)
        {
            body.OpenElement(2, "li");
            // Keyed by id, so removing one entry leaves the other list elements in place.
            body.SetKey(id);
            body.AddContent(3, $"{Loc.T("Предмет")} #{id} ");
            body.OpenElement(4, "button");
            body.AddAttribute(5, "class", "btn btn-sm btn-link");
            body.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => SetExclusions([.. mailSettings.ExcludedItems.Where(x => x != id)])));
            body.AddContent(7, Loc.T("Убрать"));
            body.CloseElement();
            body.CloseElement();
        }
        body.CloseElement();

        body.OpenElement(8, "div");
        body.AddAttribute(9, "class", "input-group");
        body.OpenElement(10, "input");
        body.AddAttribute(11, "class", "form-control");
        body.AddAttribute(12, "type", "number");
        body.AddAttribute(13, "placeholder", Loc.T("Номер предмета"));
        body.AddAttribute(14, "value", newItem);
        // Kept as text until Add is pressed. A number input still delivers a string.
        body.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => newItem = e.Value?.ToString() ?? ""));
        body.CloseElement();
        body.OpenElement(16, "button");
        body.AddAttribute(17, "class", "btn btn-outline-secondary");
        body.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddItem));
        body.AddContent(19, Loc.T("Добавить"));
        body.CloseElement();
        body.CloseElement();

        if (error != null)
        {
            body.OpenElement(20, "div");
            body.AddAttribute(21, "class", "text-danger mt-2");
            body.AddContent(22, error);
            body.CloseElement();
        }
    }

    private async Task AddItem()
    {
        // Text, zero and negative numbers are refused, and the typed text stays for correction.
        if (!int.TryParse(newItem, out int id) || id <= 0)
        {
            error = Loc.T("Нужен номер предмета больше нуля.");
            return;
        }
        error = null;
        // The field is cleared only once the id is accepted.
        newItem = "";
        await SetExclusions([.. mailSettings.ExcludedItems, id]);
    }

    private async Task SetRecipient(string recipient)
    {
        mailSettings.SetRecipient(recipient);
        // Stores the service's recipient, not the argument, so storage holds what the service
        // kept. The JS helper function must exist on the page.
        await jsRuntime.InvokeVoidAsync("LocalStorageHelper.setItem", "mailRecipient", mailSettings.Recipient);
    }

    private async Task SetExclusions(int[] ids)
    {
        mailSettings.SetExclusions(ids);
        // Storage gets the service's list after SetExclusions, in the form MainLayout reads back.
        await jsRuntime.InvokeVoidAsync("LocalStorageHelper.setExcludedItems", mailSettings.ExcludedItems);
    }
}
