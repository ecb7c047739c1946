using System.Net.Http;

namespace Core;

/// <summary>
/// Доставка оповещений в Telegram: прямо с машины бота при своём боте, либо через общий релей.
/// HttpClient один на процесс; ошибка сети при отправке проглатывается.
/// </summary>
public static class TelegramNotifier
{
    public const string API = "https://api.telegram.org/bot";
    /// <summary>Адрес Bot API: API, если старт не указал другой (настройка TelegramApi).</summary>
    public static string Api { get; set; } = API;
    public const int MIN_INTERVAL_MS = 1100;   // Telegram держит ~1/сек в чат
    public const int MAX_QUEUE = 20;
    public const int MAX_TEXT = 3500;

    /// <summary>
    /// One client for the process; the 15-second timeout bounds how long a single send can hold the
    /// pump.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly Queue<(string token, string chat, string text)> queue = new();
    private static readonly object sync = new();
    private static bool running;

    /// <summary>Префикс перед каждым оповещением.</summary>
    public static string Prefix { get; set; } = "TILT";

    public static AutomationSettings? Settings { get; set; }

    /// <summary>Отправка строки через релей, когда свой бот не настроен.</summary>
    public static Func<string, Task>? Relay { get; set; }

    /// <summary>Свой бот заполнен: выигрывает он, а не общий.</summary>
    public static bool OwnBot => Settings is { } s
        && !string.IsNullOrWhiteSpace(s.TelegramToken) && !string.IsNullOrWhiteSpace(s.TelegramChatId);

    public static void Notify(bool wanted, string text)
    {
        if (!wanted) return;
        if (OwnBot)
        {
            // OwnBot has just confirmed Settings is non-null; trimming drops stray spaces copied
            // into the form, which would otherwise end up in the URL.
            Enqueue(Settings!.TelegramToken.Trim(), Settings.TelegramChatId.Trim(), text);
            return;
        }
        // The relay path has no queue or rate limit, and its task is discarded, so relay failures
        // are never observed here; with no relay set the notice is dropped.
        Relay?.Invoke($"{Prefix}: {text}");
    }

    /// <summary>Своя кнопка проверки: тот же токен и chat, что пойдут в дело.</summary>
    public static async Task<string> TestAsync(string token, string chatId)
    {
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(chatId))
            return "Укажите токен и номер чата";
        try
        {
            // The test sends directly, bypassing the queue and the interval.
            using var response = await Post(token.Trim(), chatId.Trim(), $"{Prefix}: проверка оповещений ✅", CancellationToken.None);
            return response.IsSuccessStatusCode
                ? "Отправлено"
                : $"Telegram ответил {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}";
        }
        catch (Exception ex) { return "Не отправилось: " + ex.Message; }
    }

    private static void Enqueue(string token, string chat, string text)
    {
        lock (sync)
        {
            if (queue.Count >= MAX_QUEUE) return;       // переполнение — молча в дно
            // The prefix is applied at enqueue time, so a later Prefix change does not touch
            // queued messages.
            queue.Enqueue((token, chat, $"{Prefix}: {text}"));
            // Only one pump runs at a time. Pump clears the flag under the same lock once the
            // queue is empty, so a later item starts a fresh pump.
            if (running) return;
            running = true;
        }
        _ = Task.Run(Pump);
    }

    private static async Task Pump()
    {
        while (true)
        {
            (string token, string chat, string text) item;
            lock (sync)
            {
                if (queue.Count == 0) { running = false; break; }
                item = queue.Dequeue();
            }
            try
            {
                // The status is ignored; a rejected message is not retried.
                using var response = await Post(item.token, item.chat, item.text, CancellationToken.None);
            }
            catch (Exception) { }
            // The pause follows every attempt, failures included, so at most one message goes out
            // per 1.1 s.
            await Task.Delay(MIN_INTERVAL_MS);
        }
    }

    private static Task<HttpResponseMessage> Post(string token, string chat, string text, CancellationToken ct)
    {
        if (text.Length > MAX_TEXT) text = text[..MAX_TEXT];
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["chat_id"] = chat,
            ["text"] = text,
            ["disable_web_page_preview"] = "true",       // без карточек-ссылок: уведомление и только
        });
        return http.PostAsync($"{Api}{token}/sendMessage", form, ct);
    }
}
