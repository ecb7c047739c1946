/*
 * Finds the app's session log files, records for each file how many bytes the server has
 * confirmed, and uploads the rest in the background. TiltLogFiles builds the paths, accepts only
 * strictly named session files and masks license keys in raw bytes. LogUploadState saves the
 * confirmed offsets, and LogUploadConsent saves the on/off choice. On a timer,
 * LogUploadService.Tick loads the state, lists the files newest first and has LogUploadPlanner
 * split them into chunks. Each chunk is read, redacted, gzipped and posted, and the state is saved
 * when the tick ends, so an interrupted run resumes where it stopped.
 */
namespace Core;

using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

/// <summary>Файлы журнала: последние <see cref="FILES_KEPT"/> сессий; отправка читает их напрямую,
/// без копирования, и только ещё не отправленное.</summary>
public static class TiltLogFiles {
  public const string APP_FOLDER = "TILT";
  public const string LOGS_FOLDER = "logs";
  public const string FILE_STEM = "out";
  public const string FILE_EXT = ".log";
  public const string STATE_FILE = ".upload-state.json";
  public const string CONSENT_FILE = "log-upload.json";
  public const int FILES_KEPT = 7;
  /// 32 МиБ — с запасом под redact и gzip.
  public const long FILE_LIMIT_BYTES = 32L * 1024 * 1024;
  public const int LICENSE_KEY_CHARS = 24;

  /// <summary>
  /// Falls back to a folder beside the executable when the system reports no local application data
  /// folder, so the path is never rooted at an empty string.
  /// </summary>
  public static string AppDirectory() {
    var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    return string.IsNullOrEmpty(local)
      ? Path.Combine(AppContext.BaseDirectory, APP_FOLDER)
      : Path.Combine(local, APP_FOLDER);
  }

  public static string LogsDirectory() => Path.Combine(AppDirectory(), LOGS_FOLDER);
  public static string LiveLogPath() => Path.Combine(LogsDirectory(), FILE_STEM + FILE_EXT);
  public static string StatePath() => Path.Combine(LogsDirectory(), STATE_FILE);
  public static string ConsentPath() => Path.Combine(AppDirectory(), CONSENT_FILE);

  /// <summary>Только имена файлов сессий. Проверка строгая — это имя пишется в
  /// заголовок запроса, а сервер кладёт его на диск.</summary>
  public static bool IsSessionLog(string fileName) {
    // The 40-character cap and the separator checks come first, so a name that could escape the
    // logs folder never reaches the pattern checks.
    if (string.IsNullOrEmpty(fileName) || fileName.Length > 40) return false;
    if (fileName.Contains('/') || fileName.Contains('\\') || fileName.Contains("..", StringComparison.Ordinal))
      return false;
    if (!fileName.StartsWith(FILE_STEM, StringComparison.OrdinalIgnoreCase) ||
        !fileName.EndsWith(FILE_EXT, StringComparison.OrdinalIgnoreCase))
      return false;
    // The part between "out" and ".log", e.g. "12345678_3" for "out12345678_3.log": exactly 8
    // digits, then optionally "_" and 1 to 3 digits.
    var mid = fileName.AsSpan(FILE_STEM.Length, fileName.Length - FILE_STEM.Length - FILE_EXT.Length);
    if (mid.Length == 0) return true; // старый формат: out.log
    var sep = mid.IndexOf('_');
    var date = sep < 0 ? mid : mid[..sep];
    if (date.Length != 8 || !AllDigits(date)) return false;
    if (sep < 0) return true;
    var idx = mid[(sep + 1)..];
    return idx.Length is >= 1 and <= 3 && AllDigits(idx); // «_1» — ротация внутри дня
  }

  /// <summary>Маскирует ключи вида TILT-XXXX-XXXX-XXXX-XXXX: всё после префикса, кроме
  /// дефисов, заменяется на «*», чтобы ключ не уходил на сервер.</summary>
  public static int RedactLicenseKeys(byte[] data) {
    // Counts the keys masked.
    var n = 0;
    // Slides a 24-byte window over the buffer; arrays shorter than 24 bytes are returned untouched
    // with a count of 0.
    for (var i = 0; i + LICENSE_KEY_CHARS <= data.Length; i++) {
      if (IsLicenseKey(data.AsSpan(i, LICENSE_KEY_CHARS))) {
        // Starts at 5 so the "TILT-" prefix stays readable and only the groups become "*", giving
        // "TILT-****-****-****-****"; the prefix keeps its original case.
        for (var k = 5; k < LICENSE_KEY_CHARS; k++)
          if (data[i + k] != '-') data[i + k] = (byte)'*';
        n++;
        // Together with the loop's i++, this jumps past the whole 24-byte key, so a masked key is
        // not scanned again.
        i += LICENSE_KEY_CHARS - 1;
      }
    }
    return n;
  }

  /// <summary>
  /// Layout is a 4-byte prefix, a dash, then four groups of 4 letters or digits separated by three
  /// dashes: 5 + 16 + 3 = 24 bytes.
  /// </summary>
  public static bool IsLicenseKey(ReadOnlySpan<byte> s) {
    if (s.Length != LICENSE_KEY_CHARS) return false;
    if (!EqIgnoreCase(s[..4], "TILT"u8) || s[4] != '-') return false;
    var p = 5;
    for (var g = 0; g < 4; g++) {
      for (var k = 0; k < 4; k++) {
        if (!IsKeyChar(s[p])) return false;
        p++;
      }
      if (g < 3) {
        if (s[p] != '-') return false;
        p++;
      }
    }
    return true;
  }

  private static bool EqIgnoreCase(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) {
    if (a.Length != b.Length) return false;
    for (var i = 0; i < a.Length; i++) {
      var x = a[i]; var y = b[i];
      // ASCII-only uppercasing: 'a' (97) minus 32 gives 'A' (65); other bytes compare as they are.
      if (x is >= (byte)'a' and <= (byte)'z') x = (byte)(x - 32);
      if (y is >= (byte)'a' and <= (byte)'z') y = (byte)(y - 32);
      if (x != y) return false;
    }
    return true;
  }

  private static bool IsKeyChar(byte b) => b is (>= (byte)'A' and <= (byte)'Z') or
    (>= (byte)'a' and <= (byte)'z') or (>= (byte)'0' and <= (byte)'9');

  private static bool AllDigits(ReadOnlySpan<char> s) {
    foreach (var c in s) if (!char.IsAsciiDigit(c)) return false;
    return true;
  }
}

/// <summary>Смещения, до которых сервер подтвердил приём (поле <c>stored</c> ответа).</summary>
public sealed class LogUploadState {
  /// <summary>
  /// Web defaults give camelCase names and case-insensitive matching, so the file stores "offsets".
  /// </summary>
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

  /// <summary>Имя файла → байт принято сервером.</summary>
  public Dictionary<string, long> Offsets { get; set; } =
    new(StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// A missing, unreadable or malformed file yields an empty state, so every file is read again
  /// from offset 0.
  /// </summary>
  public static LogUploadState Load(string path) {
    try {
      if (File.Exists(path) &&
        JsonSerializer.Deserialize<LogUploadState>(File.ReadAllText(path), Json) is { } st) {
        // Rebuilds the dictionary with the case-insensitive comparer, whatever comparer the
        // deserializer used.
        st.Offsets = new Dictionary<string, long>(st.Offsets, StringComparer.OrdinalIgnoreCase);
        return st;
      }
    } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    return new LogUploadState();
  }

  /// <summary>Временный файл и перемещение: обрыв при записи не испортит файл состояния.</summary>
  public void Save(string path) {
    var dir = Path.GetDirectoryName(path);
    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    var tmp = path + ".tmp";
    // Writing to ".tmp" and then moving it with overwrite means the old state file stays intact
    // until the new one is complete.
    File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
    File.Move(tmp, path, true);
  }

  /// <summary>
  /// An unknown file starts at 0, meaning the whole file is still to be sent.
  /// </summary>
  public long OffsetOf(string name) => Offsets.TryGetValue(name, out var o) ? o : 0;
  public void SetOffset(string name, long offset) => Offsets[name] = offset;

  /// <summary>Файлы, которых больше нет, выбывают из таблицы.</summary>
  public void ForgetMissing(List<string> present) {
    var keep = new HashSet<string>(present, StringComparer.OrdinalIgnoreCase);
    var drop = new List<string>();
    // Names are collected first because removing keys while enumerating Offsets.Keys would throw.
    foreach (var name in Offsets.Keys) if (!keep.Contains(name)) drop.Add(name);
    foreach (var name in drop) Offsets.Remove(name);
  }
}

/// <summary>Согласие на отправку журналов хранится в отдельном файле, вне прочих настроек.</summary>
public static class LogUploadConsent {
  /// <summary>
  /// Missing, unreadable or null content all count as consent given.
  /// </summary>
  public const bool DEFAULT = true;
  private sealed record ConsentFile(bool Enabled);
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

  public static bool Load(string path) {
    try {
      if (!File.Exists(path)) return DEFAULT;
      return JsonSerializer.Deserialize<ConsentFile>(File.ReadAllText(path), Json)?.Enabled ?? DEFAULT;
    } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) {
      return DEFAULT;
    }
  }

  /// <summary>Исключения не перехватывает — вызывающий ведёт журнал.</summary>
  public static void Save(string path, bool enabled) {
    var dir = Path.GetDirectoryName(path);
    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    // Unlike Load, write errors propagate; SetEnabled catches the IO and access ones.
    File.WriteAllText(path, JsonSerializer.Serialize(new ConsentFile(enabled), Json));
  }
}

/// <summary>Фоновая отправка журналов сессий на сервер, по частям и с продолжения.</summary>
public sealed partial class LogUploadService : IDisposable {
  public const string API_PATH = "/api/logs";
  public const int FIRST_DELAY_SECONDS = 90;
  public const int INTERVAL_MINUTES = 10;
  public const int HTTP_TIMEOUT_SECONDS = 30;
  /// <summary>
  /// The longest time Flush waits for a tick.
  /// </summary>
  public const int FLUSH_TIMEOUT_SECONDS = 8;

  public const string HEADER_NAME = "X-TILT-Log-Name";
  public const string HEADER_OFFSET = "X-TILT-Log-Offset";
  public const string HEADER_VERSION = "X-TILT-App-Version";

  /// <summary>
  /// Stored is the server's confirmed byte offset; Ok set to false with Error marks a rejection
  /// even on a success status.
  /// </summary>
  private sealed record LogUploadResponse(bool Ok, long Stored, string? Error);

  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

  private readonly ILogger<LogUploadService> logger;
  private readonly HttpClient http;
  /// <summary>
  /// Single-slot gate: at most one Tick runs at a time, and others return instead of queueing.
  /// </summary>
  private readonly SemaphoreSlim busy = new(1, 1);
  private readonly System.Threading.Timer timer;

  private readonly string logsDir;
  private readonly string statePath;
  private readonly string consentPath;

  /// <summary>Вызывается после смены <see cref="Enabled"/>.</summary>
  public event Action? Changed;

  public bool Enabled { get; private set; }

  public LogUploadService(ILogger<LogUploadService> logger)
    : this(logger, TiltLogFiles.LogsDirectory(), TiltLogFiles.StatePath(),
      TiltLogFiles.ConsentPath(), null) { }

  /// <param name="handler">null — обычный <see cref="HttpClient"/>; тест подсовывает стаб.</param>
  public LogUploadService(ILogger<LogUploadService> logger, string logsDir, string statePath,
    string consentPath, HttpMessageHandler? handler) {
    this.logger = logger;
    this.logsDir = logsDir;
    this.statePath = statePath;
    this.consentPath = consentPath;
    Enabled = LogUploadConsent.Load(consentPath);
    // A supplied handler is not disposed along with the client, so the caller keeps ownership of
    // it.
    http = handler is null
      ? new HttpClient { Timeout = TimeSpan.FromSeconds(HTTP_TIMEOUT_SECONDS) }
      : new HttpClient(handler, disposeHandler: false) {
        Timeout = TimeSpan.FromSeconds(HTTP_TIMEOUT_SECONDS)
      };
    // The first tick runs 90 seconds after construction, then every 10 minutes; the returned task
    // is discarded, so errors Tick does not catch go unobserved.
    timer = new System.Threading.Timer(_ => { _ = Tick(); }, null,
      TimeSpan.FromSeconds(FIRST_DELAY_SECONDS), TimeSpan.FromMinutes(INTERVAL_MINUTES));
  }

  public void Dispose() {
    // The timer is disposed first, so no new tick starts while the client and gate are being
    // released.
    timer.Dispose();
    http.Dispose();
    busy.Dispose();
  }

  public void SetEnabled(bool on) {
    if (Enabled == on) return;
    // The in-memory flag changes even if saving fails, so the choice holds until restart.
    Enabled = on;
    try {
      LogUploadConsent.Save(consentPath, on);
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      LogSkip(logger, ex.Message);
    }
    Changed?.Invoke();
    if (on) _ = Tick(); // не ждать следующего тика таймера
  }

  /// <summary>Осечки по таймауту не страшны: состояние и так доживает до следующего тика.</summary>
  public void Flush() {
    // If a tick is already running, the new Tick returns at once and Flush does not wait for the
    // running one. Timeouts and wrapped exceptions are both swallowed.
    try { Tick().Wait(TimeSpan.FromSeconds(FLUSH_TIMEOUT_SECONDS)); }
    catch (Exception) { }
  }

  /// <summary>Не параллелить: два <see cref="Send"/> двинули бы смещения вперёд
  /// даже по провалу второго запроса.</summary>
  public async Task Tick() {
    // With no license key text nothing is sent, and the timer simply tries again later.
    if (!Enabled || string.IsNullOrEmpty(LicenseService.KeyText)) return;
    // A zero timeout makes a concurrent call return at once instead of waiting.
    if (!await busy.WaitAsync(0).ConfigureAwait(false)) return;
    try {
      if (!Directory.Exists(logsDir)) return;
      var st = LogUploadState.Load(statePath);

      var present = new List<string>();
      var files = new List<LogUploadPlanner.FileSize>();
      // The glob narrows the listing; IsSessionLog then rejects any other name that matches
      // "out*.log".
      foreach (var path in Directory.EnumerateFiles(logsDir, "out*.log")) {
        var name = Path.GetFileName(path);
        if (!TiltLogFiles.IsSessionLog(name)) continue;
        present.Add(name);
        files.Add(new LogUploadPlanner.FileSize(name, new FileInfo(path).Length, st.OffsetOf(name)));
      }
      // От новой к старой: при обрыве отправка успевает то, что важнее.
      files.Sort((a, b) => File.GetLastWriteTimeUtc(Path.Combine(logsDir, b.Name))
        .CompareTo(File.GetLastWriteTimeUtc(Path.Combine(logsDir, a.Name))));

      foreach (var ch in LogUploadPlanner.Plan(files)) {
        var stored = await Send(ch).ConfigureAwait(false);
        if (stored < 0) break; // сервер недоступен — повторим на следующем тике
        // Offsets from chunks sent before a failure are kept and saved below, so the next tick
        // resumes after them.
        st.SetOffset(ch.Name, stored);
      }
      // Drops entries for files that have been rotated away, so the state file does not grow
      // without bound.
      st.ForgetMissing(present);
      try { st.Save(statePath); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LogSkip(logger, ex.Message); }
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      LogSkip(logger, ex.Message);
    } finally {
      busy.Release();
    }
  }

  /// <returns>Новое смещение, подтверждённое сервером; &lt; 0 — отправка не удалась.</returns>
  private async Task<long> Send(LogUploadPlanner.Chunk chunk) {
    var path = Path.Combine(logsDir, chunk.Name);
    var raw = ReadSlice(path, chunk.Offset, chunk.Length);
    // An unreadable slice or one past the end returns the old offset unchanged; Tick records it
    // and goes on to the next chunk.
    if (raw is null || raw.Length == 0) return chunk.Offset;
    // Redaction runs on the raw bytes before compression, because gzip output could no longer be
    // searched.
    TiltLogFiles.RedactLicenseKeys(raw);
    var body = Gzip(raw);
    try {
      using var req = new HttpRequestMessage(HttpMethod.Post, LicenseService.Server + API_PATH);
      if (LicenseService.KeyText is { Length: > 0 } key)
        req.Headers.TryAddWithoutValidation("X-TILT-Key", key);
      req.Headers.TryAddWithoutValidation(HEADER_NAME, chunk.Name);
      // Lets the server place the chunk within the file it is building.
      req.Headers.TryAddWithoutValidation(HEADER_OFFSET, chunk.Offset.ToString());
      req.Headers.TryAddWithoutValidation(HEADER_VERSION, LicenseService.AppVersion);
      var content = new ByteArrayContent(body);
      content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
      content.Headers.ContentEncoding.Add("gzip");
      req.Content = content;
      using var resp = await http.SendAsync(req).ConfigureAwait(false);
      if (!resp.IsSuccessStatusCode) {
        LogSkip(logger, ((int)resp.StatusCode).ToString());
        return -1;
      }
      var parsed = await resp.Content.ReadFromJsonAsync<LogUploadResponse>(Json).ConfigureAwait(false);
      // Only an explicit false is a failure; an empty or null body falls through to the fallback
      // below.
      if (parsed is { Ok: false }) {
        LogSkip(logger, parsed.Error ?? "ok: false");
        return -1;
      }
      // The server's stored offset wins. With no parsed body the offset advances by the bytes
      // sent, e.g. offset 1000 plus 500 bytes gives 1500.
      return parsed?.Stored ?? chunk.Offset + raw.Length;
    } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) {
      LogSkip(logger, ex.Message); // сервер не ответил — до следующего тика
      return -1;
    }
  }

  /// <summary>Читает диапазон файла; файл может ещё расти, поэтому открывается
  /// с общим доступом на запись.</summary>
  public static byte[]? ReadSlice(string path, long offset, int length) {
    try {
      using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
        FileShare.Read | FileShare.Write | FileShare.Delete);
      // An offset past the end returns null (e.g. the file was replaced by a shorter one); an
      // offset equal to the length yields an empty array.
      if (offset < 0 || offset > fs.Length) return null;
      // Caps the read at the requested length and at the bytes remaining; the cast is safe because
      // the result never exceeds the int length.
      var n = (int)Math.Min(length, fs.Length - offset);
      if (n <= 0) return [];
      var buf = new byte[n];
      fs.Position = offset;
      var got = 0;
      while (got < n) {
        var r = fs.Read(buf, got, n - got);
        // A zero-byte read means the file shrank during the read, so the buffer is trimmed to what
        // actually arrived.
        if (r == 0) break;
        got += r;
      }
      if (got < n) Array.Resize(ref buf, got);
      return buf;
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      return null;
    }
  }

  public static byte[] Gzip(byte[] data) {
    using var o = new MemoryStream();
    // The gzip stream is closed before ToArray so its trailer is written; leaveOpen keeps the
    // memory stream usable.
    using (var gz = new GZipStream(o, CompressionLevel.SmallestSize, leaveOpen: true))
      gz.Write(data, 0, data.Length);
    return o.ToArray();
  }

  /// <summary>
  /// Every upload problem is logged once at Debug level through this source-generated method, with
  /// the message text or the HTTP status code.
  /// </summary>
  [LoggerMessage(EventId = 420, Level = LogLevel.Debug, Message = "Отправка журнала TILT: {Error}")]
  private static partial void LogSkip(ILogger logger, string error);
}
