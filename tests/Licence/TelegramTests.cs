using Xunit;
using Core;

namespace Tests.Licence;

[Collection("Static")]
public sealed class TelegramTests(VendorStandIn vendor) : IClassFixture<VendorStandIn>, IDisposable
{
    private const string TOKEN = "123456:ABC-own_bot";

    /// <summary>
    /// The notifier's settings are static, so the defaults are restored for the other tests.
    /// </summary>
    public void Dispose()
    {
        TelegramNotifier.Api = TelegramNotifier.API;
        TelegramNotifier.Settings = null;
        TelegramNotifier.Relay = null;
    }

    [Fact]
    public async Task OwnBot_SendsThroughBotApi_TestReportsResult()
    {
        TelegramNotifier.Api = vendor.Url + "/bot";

        // Token and chat id are trimmed before sending.
        Assert.Equal("Отправлено", await TelegramNotifier.TestAsync(" " + TOKEN + " ", " 42 "));
        var sent = Assert.Single(await vendor.Sent());
        Assert.Equal((TOKEN, "42", "TILT: проверка оповещений ✅"), (sent.Token, sent.Chat, sent.Text));

        Assert.Equal("Укажите токен и номер чата", await TelegramNotifier.TestAsync(TOKEN, " "));
        // A Bot API error is reported with its status code, here 401 for a malformed token.
        Assert.StartsWith("Telegram ответил 401: ", await TelegramNotifier.TestAsync("not-a-token", "42"));

        // Settings from automation_settings.json with both fields: own bot, queued and sent.
        var relayed = new List<string>();
        TelegramNotifier.Relay = t => { relayed.Add(t); return Task.CompletedTask; };
        TelegramNotifier.Settings = new AutomationSettings { TelegramToken = TOKEN, TelegramChatId = "42" };
        // A notification with false is not sent, so the second message is the death notice.
        TelegramNotifier.Notify(false, "не нужно");
        TelegramNotifier.Notify(true, "Персонаж погиб");
        // Notify queues the send, so the test polls for up to 10 seconds (100 × 100 ms).
        for (var i = 0; i < 100 && (await vendor.Sent()).Length < 2; i++) await Task.Delay(100);
        Assert.Equal("TILT: Персонаж погиб", (await vendor.Sent())[1].Text);
        Assert.Empty(relayed);

        // Without an own bot the relay gets it.
        TelegramNotifier.Settings = new AutomationSettings();
        TelegramNotifier.Notify(true, "Бот остановлен");
        // The relay is called before Notify returns, so this check needs no polling.
        Assert.Equal(["TILT: Бот остановлен"], relayed);
    }
}
