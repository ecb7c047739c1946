using Xunit;
using Core;
using Frontend.Shared;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Tests.Licence;

/// <summary>The panel the licence gate shows, rendered alone (no page behind the gate).</summary>
[Collection("Static")]
public sealed class LicensePanelTests(VendorStandIn vendor) : IClassFixture<VendorStandIn>
{
    [Fact]
    public async Task WithoutLicence_OffersActivationAndPurchase_NoConsentSwitch()
    {
        using var box = new Sandbox(vendor.Url);
        // The program's services, with the log folder in the sandbox.
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        // AddServices is the program's own registration, so the panel resolves the same services
        // it would in the app.
        BlazorServer.Program.AddServices(services);
        await using var sp = services
            .AddSingleton(s => new LogUploadService(s.GetRequiredService<ILogger<LogUploadService>>(),
                Path.Combine(box.Dir, "logs"), Path.Combine(box.Dir, "state.json"), Path.Combine(box.Dir, "consent.json"), null))
            .BuildServiceProvider();
        var license = sp.GetRequiredService<LicenseService>();
        // The refused activation leaves its message in the service, and the panel must show that
        // message.
        Assert.False(await license.Activate(Sandbox.KEY));

        await using var renderer = new HtmlRenderer(sp, sp.GetRequiredService<ILoggerFactory>());
        // Rendering runs on the renderer's dispatcher, and decoding turns character references
        // back into plain text for the comparisons.
        var html = System.Net.WebUtility.HtmlDecode(await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<LicensePanel>()).ToHtmlString()));

        Assert.Contains("Не действует", html);
        Assert.Contains("<p class=\"mt-2 text-warning\">Ключ не найден или не действует</p>", html);
        Assert.Contains(">Активировать</button>", html);
        Assert.Contains("href=\"https://licensing.example:2087/#plans\"", html);
        Assert.Contains("href=\"https://ggsel.net/catalog/product/104908033\"", html);
        Assert.Contains("href=\"https://plati.market/itm/6462387\"", html);
        // Without a licence, no log upload consent switch is offered.
        Assert.DoesNotContain("type=\"checkbox\"", html);
        Assert.Contains("Проверить обновления", html);
    }
}
