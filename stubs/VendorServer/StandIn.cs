// Stand-in for three outside servers that can't be had, on 127.0.0.1 only:
// - the TILT vendor server (licence, trial, Telegram link/relay, updates, log upload). It knows no
//   valid key, so it refuses every licence and trial (ok:false, error, message), answers the
//   Telegram calls as not linked, and the update check, update download and log upload with 401,
//   as the server does without a valid key;
// - the Telegram Bot API (own-bot mode): each sendMessage (token, chat, text) is appended as one
//   JSON line to a file and can be read back from GET /sent;
// - the icon host: any /icons/{**path} gets a blank grey 64x64 PNG.
// Start: dotnet VendorServer.dll <port> [file for sent Telegram messages, default telegram_sent.jsonl].
// The program is pointed at it with VendorServer=http://127.0.0.1:<port> and
// TelegramApi=http://127.0.0.1:<port>/bot.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VendorServer;

public static partial class StandIn
{
    public sealed record Sent(string Token, string Chat, string Text, DateTime At);

    private static readonly byte[] BlankIcon = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAIAAAAlC+aJAAAATElEQVR42u3PMQ0AAAwDoEqrf1WVsHsJOCB9LgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgIClwEnvwC1NyQtkwAAAABJRU5ErkJggg==");

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5180;
        Build(port, args.Length > 1 ? args[1] : "telegram_sent.jsonl").Run();
    }

    /// <summary>The server on 127.0.0.1:port (0 picks a free one; read it from app.Urls after start).</summary>
    public static WebApplication Build(int port, string sentFile)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var sent = new ConcurrentQueue<Sent>();
        var fileLock = new object();

        // Licence and trial: no key is known here, so each request is refused with the reason.
        app.MapPost("/api/license", (LicenseRequest r) => Refuse(
            string.IsNullOrWhiteSpace(r.Key) ? ("empty_key", "Введите ключ")
            : !KeyShape().IsMatch(r.Key.Trim()) ? ("bad_key", "Неверный формат ключа")
            : ("unknown_key", "Ключ не найден или не действует")));
        app.MapPost("/api/trial", (TrialRequest r) => Refuse(
            string.IsNullOrWhiteSpace(r.Hwid) ? ("bad_request", "Нет идентификатора машины")
            : ("trial_unavailable", "Пробный доступ для этой машины недоступен")));

        // Telegram link/status/unlink/notify: a key that is not valid has no link.
        app.MapPost("/api/tg/{action}", (string action) => Results.Json(
            new { ok = false, url = (string?)null, linked = false, message = "Ключ не действует - Telegram не привязан" },
            statusCode: StatusCodes.Status403Forbidden));

        // Update check, update download and log upload need a valid key.
        app.MapGet("/api/update", () => Unauthorized());
        app.MapGet("/api/update/file/{name}", (string name) => Unauthorized());
        app.MapPost("/api/logs", () => Unauthorized());

        // Telegram Bot API sendMessage: stores what it is given, answers as Telegram does.
        app.MapPost("/bot{token}/sendMessage", async (string token, HttpRequest req) =>
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
            string chat = form?["chat_id"].ToString() ?? "", text = form?["text"].ToString() ?? "";
            if (!BotToken().IsMatch(token))
                return Results.Json(new { ok = false, error_code = 401, description = "Unauthorized" }, statusCode: 401);
            if (chat.Length == 0 || text.Length == 0)
                return Results.Json(new { ok = false, error_code = 400,
                    description = chat.Length == 0 ? "Bad Request: chat_id is empty" : "Bad Request: message text is empty" }, statusCode: 400);
            var s = new Sent(token, chat, text, DateTime.UtcNow);
            sent.Enqueue(s);
            lock (fileLock) File.AppendAllText(sentFile, JsonSerializer.Serialize(s, JsonSerializerOptions.Web) + "\n");
            return Results.Json(new { ok = true, result = new { message_id = sent.Count, chat = new { id = chat }, text } });
        });
        app.MapGet("/sent", () => Results.Json(sent.ToArray()));

        // Icon host: one blank placeholder for any icon path.
        app.MapGet("/icons/{**path}", (string path) => Results.Bytes(BlankIcon, "image/png"));
        return app;
    }

    private static IResult Refuse((string Error, string Message) why)
        => Results.Json(new { ok = false, error = why.Error, message = why.Message, token = (string?)null },
            statusCode: StatusCodes.Status403Forbidden);

    private static IResult Unauthorized()
        => Results.Json(new { ok = false, error = "unauthorized", message = "Нет действующего ключа" },
            statusCode: StatusCodes.Status401Unauthorized);

    public sealed record LicenseRequest(string? Key, string? Hwid, string? Current, string? Version);
    public sealed record TrialRequest(string? Hwid, string? Version);

    [GeneratedRegex("^TILT(-[A-Z0-9]{4}){4}$", RegexOptions.IgnoreCase)]
    private static partial Regex KeyShape();

    [GeneratedRegex(@"^\d+:[A-Za-z0-9_-]+$")]
    private static partial Regex BotToken();
}
