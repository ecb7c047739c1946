using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Core;

/// <summary>
/// Доступ к приложению продаётся по ключу. Подпись ключей — ECDSA P-256, публичная
/// половина зашита ниже этим файлом.
/// </summary>
public sealed partial class LicenseService : IDisposable
{
    /// <summary>0 — нет ключа, 1 — сервер проверяет, 2 — действует, 3 — недействителен.</summary>
    public enum State { NoKey, Checking, Valid, Invalid }

    public const string SERVER = "https://license.vendor.example:2087";
    /// <summary>Адрес сервера продавца: SERVER, если старт не указал другой (настройка VendorServer).</summary>
    public static string Server { get; set; } = SERVER;
    public const string LICENSE_FILE = "license.json";

    /// <summary>
    /// Volatile because the timer thread writes it while other threads read Allowed.
    /// </summary>
    private static volatile bool granted;

    public const bool DEV_BYPASS = false;

    public event Action? Changed;

    public State Status { get; private set; }
    public string? Key { get; private set; }
    public string? Plan { get; private set; }
    public DateTime? Expires { get; private set; }
    public string? Message { get; private set; }
    public DateTime? LastOnline { get; private set; }

    /// <summary>Можно ли сейчас запускать TILT — синхронный глобальный флаг.</summary>
    public static bool Allowed => granted;

    /// <summary>Сырой сохранённый ключ — нужен для кнопки "Copy Key".</summary>
    public static string? KeyText { get; private set; }

    /// <summary>
    /// Быстрый локальный вердикт для точек запуска вне сессии: тот же сохранённый
    /// ключ и секция времени, что проверял бы обычный запуск, но без конструкции сервиса.
    /// </summary>
    public static bool VerifyNow()
    {
        try
        {
            if (!File.Exists(LICENSE_FILE)) return false;
            // Reads the same file LoadCached reads, without creating the service or touching
            // instance state.
            var token = JsonSerializer.Deserialize<Cached>(File.ReadAllText(LICENSE_FILE))?.Token;
            return token is not null && VerifyToken(token, DateTime.UtcNow);
        }
        catch (Exception ex) when (ex is IOException or JsonException or FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Публичный ключ продавца, родной SubjectPublicKeyInfo.</summary>
    public const string LICENSE_PUBLIC_KEY = "MFkwEwZSXhPSga9FAUHNQrGMkq4TVKqKBzBVS7lsJDRHMr3VlA+47mFj3WNJGP7jNW1SxalUCoaEOQFRE6RHmFlKEw64lIqgCqqBY0Y3IEyQv1kV/PFwta+abq==";

    public const int OFFLINE_GRACE_HOURS = 72;    // связи нет — ключ живёт без проверок

    public const int CLOCK_TOLERANCE_MINUTES = 5; // «сейчас» дальше этого в прошлое против max_seen → просрочен

    public const string CLOCK_FILE = "license.clock"; // max_seen: максимум виденного времени
    private static string clockFile = CLOCK_FILE;    // мутабелен: тесты и прод меняют путь ClockFile
    /// <summary>Путь файла max_seen; сменить — перечитать его (точка входа и тесты).</summary>
    public static string ClockFile { get => clockFile; set { clockFile = value; ReloadClock(); } }
    public const int RECHECK_MINUTES = 15;        // ключ цел — сверяемся с сервером, ключ может быть отозван
    public const int TICK_SECONDS = 20;           // чек срока и отзыва в фоне
    public const int HTTP_TIMEOUT_SECONDS = 15;   // без таймаута зависший сеанс лезет к серверу веками

    private static DateTime maxSeen;              // на диск пишется, только когда время ушло вперёд больше чем на минуту
    private static bool clockLoaded;

    /// <summary>Инвариант: «сейчас» не меньше наибольшего виденного.</summary>
    public static bool ClockOk(DateTime now)
    {
        if (!clockLoaded) LoadClock();
        // Now may trail maxSeen by up to the tolerance: with maxSeen 12:00, 11:56 passes and 11:54
        // fails.
        if (now + TimeSpan.FromMinutes(CLOCK_TOLERANCE_MINUTES) < maxSeen) return false;
        if (now > maxSeen)
        {
            // The file is written only when this call is over a minute past the previous maxSeen;
            // smaller steps stay in memory.
            var forward = now - maxSeen > TimeSpan.FromMinutes(1);
            maxSeen = now;
            if (forward) SaveClock();
        }
        return true;
    }

    /// <summary>Перечитать maxSeen с диска: после смены ClockFile и в тестах.</summary>
    public static void ReloadClock() { clockLoaded = false; maxSeen = default; LoadClock(); }

    private static void LoadClock()
    {
        // Marked loaded before reading, so a failed read is not retried on every call; maxSeen
        // then stays default and any time passes.
        clockLoaded = true;
        try
        {
            // Empty, non-numeric or non-positive content is ignored and leaves maxSeen unchanged.
            if (File.Exists(clockFile) && long.TryParse(File.ReadAllText(clockFile).Trim(), out var s) && s > 0)
                maxSeen = DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime;
        }
        catch (IOException) { }  // стёртый файл — пере-засеется
    }

    private static void SaveClock()
    {
        // Nothing seen yet; there is no time to store.
        if (maxSeen == default) return;
        // maxSeen comes from UtcNow or UtcDateTime, so the offset is zero and the stored seconds
        // are UTC.
        try { File.WriteAllText(clockFile, new DateTimeOffset(maxSeen).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static bool VerifyToken(string tok, DateTime now)
    {
        try
        {
            var parts = tok.Split('.');
            if (parts.Length != 2) return false;
            var data = FromB64(parts[0]);
            var sig = FromB64(parts[1]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(LICENSE_PUBLIC_KEY), out _);
            if (!ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256)) return false;
            var p = JsonSerializer.Deserialize<TokenPayload>(data, Json);
            // The token is bound to this machine's hash; a copy from another machine fails here.
            if (p is null || p.Hwid != MachineId()) return false;
            var expires = DateTimeOffset.FromUnixTimeSeconds(p.Expires).UtcDateTime;
            var issued  = DateTimeOffset.FromUnixTimeSeconds(p.Issued).UtcDateTime;
            // ClockOk runs first, so maxSeen advances on every verification. A token issued Monday
            // 09:00 fails from Thursday 09:00 even before its expiry, so the server must reissue
            // it.
            return ClockOk(now) && expires > now && now - issued < TimeSpan.FromHours(OFFLINE_GRACE_HOURS);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException)
        {
            return false;
        }
    }

    /// <summary>Смена глобального флага Allowed.</summary>
    public static event Action? AllowedChanged;

    /// <summary>Снять разрешение и оповестить подписчиков.</summary>
    public static void Revoke()
    {
        // Already revoked: return without raising the event again.
        if (!granted) return;
        granted = false;
        AllowedChanged?.Invoke();
    }

    /// <summary>
    /// Версия приложения, которая уходит на сервер.
    /// </summary>
    public static string AppVersion
        => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Ключ выдан по пробному плану.</summary>
    public bool IsTrial => Plan == "trial";

    private readonly ILogger<LicenseService> logger;
    private readonly Timer timer;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(HTTP_TIMEOUT_SECONDS) };
    private readonly string hwid = MachineId();
    private readonly SemaphoreSlim busy = new(1, 1);

    private string? token;
    private DateTime issued;
    private DateTime lastCheck;

    public LicenseService(ILogger<LicenseService> logger)
    {
        // Notifications sent elsewhere in the app go out through this instance's key and machine
        // id.
        TelegramNotifier.Relay = TelegramSend;
        this.logger = logger;
        LoadCached();
        // A due time of zero makes the first tick run immediately, then every TICK_SECONDS.
        timer = new Timer(_ => Tick(), null, TimeSpan.Zero, TimeSpan.FromSeconds(TICK_SECONDS));
    }

    public void Dispose()
    {
        timer.Dispose();
        http.Dispose();
    }

    /// <summary>Первая проверка при запуске и повторная при вводе нового ключа.</summary>
    public async Task<bool> Activate(string key)
    {
        // The current key is sent only when a paid key is valid; a trial is never passed as
        // current.
        var current = Status == State.Valid && !IsTrial ? Key : null;
        return await Check(key.Trim(), current, userAction: true);
    }

    /// <summary>Тестовый вход: статичный машинный ключ, логин не нужен.</summary>
    public async Task<bool> Trial() => await Check(string.Empty, null, userAction: true, trial: true);

    /// <summary>
    /// Спрашивает сервер о ключе (или о пробном доступе). Доверяет только токену, который
    /// прошёл Accept и действует локально; отказ и нет связи доступа не дают.
    /// </summary>
    private async Task<bool> Check(string key, string? current, bool userAction, bool trial = false)
    {
        if (!trial && string.IsNullOrEmpty(key))
        {
            Set(Key is null ? State.NoKey : State.Invalid, "Введите ключ");
            return false;
        }
        // A background recheck never waits behind a user's activation; the user's call waits.
        if (userAction) await busy.WaitAsync();
        else if (!await busy.WaitAsync(0)) return false;
        try
        {
            lastCheck = DateTime.UtcNow;
            if (userAction) Set(State.Checking, "Проверяю ключ…");
            using var resp = trial
                ? await http.PostAsJsonAsync(Server + "/api/trial", new TrialRequest(hwid, AppVersion), Json)
                : await http.PostAsJsonAsync(Server + "/api/license", new LicenseRequest(key, hwid, current, AppVersion), Json);
            var data = await resp.Content.ReadFromJsonAsync<LicenseResponse>(Json);
            LastOnline = DateTime.UtcNow;
            if (data is { Ok: true, Token: { } tok } && Accept(tok, persist: true) && LocallyValid(DateTime.UtcNow))
            {
                Set(State.Valid, data.Message);
                return true;
            }
            var message = data?.Message ?? "Сервер отклонил ключ";
            LogRejected(logger, data?.Error ?? ((int)resp.StatusCode).ToString(CultureInfo.InvariantCulture), message);
            // Only the stored key's refusal drops the saved token; a mistyped new key leaves it.
            if (!trial && key == Key)
            {
                Forget();
                token = null;
                Expires = null;
            }
            Set(State.Invalid, message);
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                       or NotSupportedException or FormatException or CryptographicException)
        {
            LogOffline(logger, ex.Message);
            // Connectivity changes nothing: the offline grace is Tick's business.
            var still = token is not null && LocallyValid(DateTime.UtcNow);
            Set(still ? State.Valid : Key is null ? State.NoKey : State.Invalid,
                userAction ? "Нет связи с сервером: " + ex.Message : Message);
            return false;
        }
        finally
        {
            busy.Release();
        }
    }

    private async Task Tick()
    {
        var now = DateTime.UtcNow;
        // The local check runs every tick. The message picks clock rollback first, then expiry,
        // otherwise the offline grace has run out.
        if (Status == State.Valid && !LocallyValid(now))
        {
            Set(State.Invalid, !ClockOk(now) ? "Часы компьютера переведены назад. Проверьте дату и время."
                : Expires.HasValue && Expires.GetValueOrDefault() <= now ? "Срок ключа истёк. Введите новый ключ."
                : "Нет связи с сервером ключей больше 3 дней.");
        }
        // The server is asked again only after RECHECK_MINUTES since lastCheck.
        if (Key is not null && now - lastCheck > TimeSpan.FromMinutes(RECHECK_MINUTES))
            await Check(Key, null, userAction: false);
    }

    /// <summary>Токен действует локально и без разрыва во времени.</summary>
    private bool LocallyValid(DateTime now)
        => ClockOk(now)
           && Expires.HasValue && Expires.GetValueOrDefault() > now
           && now - issued < TimeSpan.FromHours(OFFLINE_GRACE_HOURS);

    /// <summary>Подпись проверяется до любого доверия к телу, ключ и срок берутся из него.</summary>
    private bool Accept(string tok, bool persist)
    {
        var parts = tok.Split('.');
        if (parts.Length != 2) return false;
        var data = FromB64(parts[0]);
        var sig = FromB64(parts[1]);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(LICENSE_PUBLIC_KEY), out _);
        if (!ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256)) return false;

        var p = JsonSerializer.Deserialize<TokenPayload>(data, Json);
        // hwid is computed once at construction, while VerifyToken recomputes it on each call.
        if (p is null || p.Hwid != hwid) return false;              // чужая машина — токен руками не подсунешь

        token = tok;
        Key = p.Key;
        KeyText = p.Key;
        Plan = p.Plan;
        issued = DateTimeOffset.FromUnixTimeSeconds(p.Issued).UtcDateTime;
        Expires = DateTimeOffset.FromUnixTimeSeconds(p.Expires).UtcDateTime;

        if (persist)
        {
            // The saved key is taken from the signed payload, not from what the user typed.
            try { File.WriteAllText(LICENSE_FILE, JsonSerializer.Serialize(new Cached(p.Key!, tok))); }
            catch (IOException ex)
            { LogOffline(logger, ex.Message); }
        }
        return true;
    }

    private void LoadCached()
    {
        try
        {
            if (!File.Exists(LICENSE_FILE)) return;
            var c = JsonSerializer.Deserialize<Cached>(File.ReadAllText(LICENSE_FILE));
            if (c is null) return;
            Key = c.Key;
            KeyText = c.Key;
            // Accept does not rewrite the file it was just read from. Key stays set even when the
            // token fails, so Tick can retry it with the server.
            if (c.Token is { } t && Accept(t, persist: false) && LocallyValid(DateTime.UtcNow))
                Set(State.Valid, null);
            else
                Set(State.Invalid, null);
        }
        catch (Exception ex) when (ex is IOException or JsonException or FormatException or CryptographicException)
        {
            // файл лицензии не распознан — ключ вводится заново
            LogOffline(logger, ex.Message);
        }
    }

    private static void Forget()
    {
        try { File.Delete(LICENSE_FILE); }
        catch (IOException) { }
    }

    private void Set(State s, string? message)
    {
        var before = granted;
        Status = s;
        Message = message;
        // Checking keeps an existing grant, so a background recheck does not block running; every
        // state except Valid and Checking clears it.
        granted = s == State.Valid || (s == State.Checking && granted);
        Changed?.Invoke();
        // Changed fires on every call, AllowedChanged only when the flag actually flips.
        if (granted != before) AllowedChanged?.Invoke();
    }

    /// <summary>Идентификатор машины: дешево, без P/Invoke. Windows → SHA-256 от MachineGuid из реестра.</summary>
    private static string MachineId()
    {
        // Used when not on Windows or when the registry value is missing or unreadable.
        var raw = Environment.MachineName;                  // чужое железо — на другом имени

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The 64-bit view makes a 32-bit process read the same MachineGuid as a 64-bit
                // one.
                using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (k?.GetValue("MachineGuid") is string guid) raw = guid;
            }
        }
        catch (Exception) { }

        // Only the first 32 hex characters, 16 bytes of the hash, are kept and compared against
        // the token's Hwid.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("tilt|" + raw)))[..32];
    }

    private static byte[] FromB64(string s)
    {
        // Converts URL-safe base64 to the standard alphabet.
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of 4: length 22 gets two '=', length 24 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>Связка ключа с аккаунтом в Telegram авторизована на сервере.</summary>
    public bool TelegramLinked { get; private set; }

    /// <summary>Одна кнопка: ссылка на бота для текущего ключа и машины.</summary>
    public async Task<(string? url, string message)> TelegramLink()
    {
        if (Key is null) return (null, "Сначала введите ключ");
        try
        {
            var resp = await http.PostAsJsonAsync(Server + "/api/tg/link", new TgRequest(Key, hwid, null));
            var data = await resp.Content.ReadFromJsonAsync<TgLinkResponse>(Json);
            if (data?.Url is null) return (null, data?.Message ?? "Сервер не ответил");
            // The link URL is returned even when the server reports the key as already linked.
            TelegramLinked = data.Linked;
            return (data.Url, "Откройте ссылку и нажмите «Запустить» в Telegram");
        }
        catch (Exception ex) { return (null, "Нет связи с сервером: " + ex.Message); }
    }

    /// <summary>Актуальное состояние связки с сервера; при unlink — отвязка.</summary>
    public async Task<bool> TelegramRefresh(bool unlink = false)
    {
        if (Key is null) return false;
        try
        {
            var resp = await http.PostAsJsonAsync(Server + (unlink ? "/api/tg/unlink" : "/api/tg/status"), new TgRequest(Key, hwid, null));
            var data = await resp.Content.ReadFromJsonAsync<TgStatusResponse>(Json);
            // A missing or unparsable reply counts as not linked; on a network error the previous
            // value is kept.
            TelegramLinked = data?.Linked ?? false;
        }
        catch (Exception) { }
        return TelegramLinked;
    }

    /// <summary>Событие в Telegram владельца ключа.</summary>
    public async Task TelegramSend(string text)
    {
        if (Key is null) return;
        try
        {
            using var resp = await http.PostAsJsonAsync(Server + "/api/tg/notify", new TgRequest(Key, hwid, text));
        }
        catch (Exception) { }
    }

    [LoggerMessage(EventId = 390, Level = LogLevel.Warning, Message = "Ключ TILT отклонён: {Code} {Message}")]
    private static partial void LogRejected(ILogger logger, string code, string message);

    [LoggerMessage(EventId = 391, Level = LogLevel.Warning, Message = "Сервер ключей недоступен: {Error}")]
    private static partial void LogOffline(ILogger logger, string error);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record LicenseRequest(string Key, string Hwid, string? Current, string Version);
    private sealed record TgRequest(string Key, string Hwid, string? Text);
    private sealed record TgLinkResponse(bool Ok, string? Url, bool Linked, string Message);
    private sealed record TgStatusResponse(bool Ok, bool Linked, string Message);
    private sealed record TrialRequest(string Hwid, string Version);
    private sealed record LicenseResponse(bool Ok, string? Error, string Message, string? Token);
    private sealed record TokenPayload(string? Key, string Hwid, string Plan, long Issued, long Expires);
    private sealed record Cached(string Key, string? Token);
}
