/*
 * Checks a server for a newer signed release and installs it in place. A timer runs CheckAsync 20
 * seconds after construction and then every three hours. CheckAsync verifies the manifest's ECDSA
 * signature with the embedded public key and sets Available only for a strictly newer version.
 * InstallAsync first refreshes that check. It then downloads the archive with a stall timeout,
 * compares its SHA-256, copies files through a change record, swaps the running executable, starts
 * the new one with --wait-pid and exits. On failure the recorded changes and the executable swap
 * are rolled back, and Changed tells listeners to re-read the public properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Core
{
    /// <summary>
    /// Автообновление. Manifest подписан release-ключом (public вшит).
    /// </summary>
    public sealed partial class UpdateService : IDisposable
    {
        /// <summary>
        /// Base64 SubjectPublicKeyInfo imported in CheckAsync; a manifest whose signature does not
        /// verify against it is ignored.
        /// </summary>
        public const string RELEASE_PUBLIC_KEY = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWFlpGkC2vHSB1miXtll+DrpC5WBieE9wSewpa+yoJpFoAUPmlNzQ2h6+zY3q95l79+d25PGFIyImpcBv3DrBAA==";
        /// <summary>
        /// Built from the verified manifest. Size drives the download percentage, Sha256 is
        /// compared case-insensitively with the archive's hex hash, and File is URL-escaped into
        /// the download path.
        /// </summary>
        public sealed record Release(string Version, string File, long Size, string Sha256, string Notes, string Date)
        {
            public const string EXE_NAME = "TILT.exe";
        }
        /// <summary>
        /// Passed with this process's id to the new executable, which reads it back in
        /// WaitForPreviousProcess.
        /// </summary>
        public const string WAIT_PID_ARG = "--wait-pid";
        /// <summary>
        /// Replaces the running executable's extension to name its backup, e.g. app.exe becomes
        /// app.old.exe.
        /// </summary>
        public const string OLD_SUFFIX = ".old.exe";
        public const string UPDATE_DIR = "update";
        public const int CHECK_HOURS = 3;
        public const int FIRST_CHECK_SECONDS = 20;
        /// <summary>
        /// Seconds allowed without received data; the deadline restarts after every chunk, so a
        /// slow but steady download is never cut off by it.
        /// </summary>
        public const int STALL_SECONDS = 30;
        private readonly ILogger<UpdateService> logger;
        public event Action Changed;

        public Release Available { get; private set; }
        public string Message { get; private set; }
        public bool Busy { get; private set; }
        public int Progress { get; private set; }

        /// <summary>
        /// One client serves both checks and downloads; the 10-minute timeout bounds each whole
        /// request, and pooled connections are recycled after two minutes.
        /// </summary>
        private readonly HttpClient http = new HttpClient(
            new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15), PooledConnectionIdleTimeout = TimeSpan.FromSeconds(20), PooledConnectionLifetime = TimeSpan.FromMinutes(2) }
        ) { Timeout = TimeSpan.FromMinutes(10) };
        private readonly Timer timer;
        /// <summary>
        /// Web defaults read property names case-insensitively; used for both the response body and
        /// the manifest text.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly DataConfig dataConfig;

        public UpdateService(ILogger<UpdateService> logger, DataConfig dataConfig)
        {
            this.logger = logger;
            this.dataConfig = dataConfig;
            timer = new Timer(OnTimer, null, TimeSpan.FromSeconds(FIRST_CHECK_SECONDS), TimeSpan.FromHours(CHECK_HOURS));
        }

        private void OnTimer(object state)
        {
            // The returned task is discarded; CheckAsync logs the HTTP, timeout, JSON and format
            // errors it catches itself.
            _ = CheckAsync();
        }

        public void Dispose()
        {
            timer.Dispose();
            http.Dispose();
        }

        /// <summary>
        /// Adds the license key header only when a key exists; otherwise the request goes out
        /// without it.
        /// </summary>
        private static HttpRequestMessage Keyed(string url)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(LicenseService.KeyText))
            {
                request.Headers.TryAddWithoutValidation("X-TILT-Key", LicenseService.KeyText);
            }
            return request;
        }

        public async Task CheckAsync()
        {
            // Without a key nothing is queried and any earlier message is cleared, without raising
            // Changed.
            if (string.IsNullOrEmpty(LicenseService.KeyText))
            {
                Message = null;
                return;
            }
            try
            {
                using HttpResponseMessage resp = await http.SendAsync(Keyed(LicenseService.Server + "/api/update"));
                // A rejected key leaves Available unchanged and tells the user to replace the key.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Message = "Сервер не принял ключ - обновите ключ на вкладке «Лицензия».";
                    Changed?.Invoke();
                    return;
                }
                // 204 means nothing is offered; Available and Message keep their previous values.
                if (resp.StatusCode == HttpStatusCode.NoContent)
                {
                    return;
                }
                resp.EnsureSuccessStatusCode();
                UpdateResponse r = await resp.Content.ReadFromJsonAsync<UpdateResponse>(Json);
                if (r == null)
                {
                    return;
                }
                using ECDsa pub = ECDsa.Create();
                pub.ImportSubjectPublicKeyInfo(Convert.FromBase64String(RELEASE_PUBLIC_KEY), out _);
                if (!pub.VerifyData(Encoding.UTF8.GetBytes(r.Manifest), Convert.FromBase64String(r.Signature), HashAlgorithmName.SHA256))
                {
                    LogBadSignature(logger);
                    return;
                }
                Release rel = JsonSerializer.Deserialize<Release>(r.Manifest, Json);
                // If either version string does not parse, the previous Available stays as it was.
                if (rel == null || !Version.TryParse(rel.Version, out Version newVer) || !Version.TryParse(LicenseService.AppVersion, out Version curVer))
                {
                    return;
                }
                // Version compares components numerically, so 1.10.0 is newer than 1.9.2; an equal
                // or older release clears Available.
                Available = newVer > curVer ? rel : null;
                if (Available != null)
                {
                    LogAvailable(logger, rel.Version, LicenseService.AppVersion);
                }
                Changed?.Invoke();
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException || ex is FormatException)
            {
                LogFailed(logger, ex.Message);
            }
        }

        /// <summary>
        /// Скачать, проверить хеш, разложить и перезапуститься. На сбой — откат и сообщение.
        /// true = пошло в перезапуск.
        /// </summary>
        public async Task<bool> InstallAsync()
        {
            // Re-checks so the install uses the current manifest; skipped while an install is
            // running, which then returns false just below.
            if (!Busy)
            {
                await CheckAsync();
            }
            Release rel = Available;
            if (rel == null || Busy)
            {
                return false;
            }
            // The key must still pass VerifyNow before anything is downloaded.
            if (!LicenseService.VerifyNow())
            {
                Set("Нет действующего ключа - обновление недоступно");
                return false;
            }
            // These locals feed the catch and finally blocks. executable and previousExecutable
            // are set only after the running executable has been moved, so only then is the move
            // undone.
            Busy = true;
            Progress = 0;
            string workDirectory = null;
            bool keepBackups = false;
            string previousExecutable = null;
            string executable = null;
            UpdateFileChanges changes = null;
            try
            {
                Set("Скачиваю " + rel.Version + "…");
                string baseDir = AppContext.BaseDirectory;
                string root = Path.GetFullPath(Path.Combine(baseDir, UPDATE_DIR));
                // Each attempt gets its own GUID-named directory under update; finally deletes it
                // unless the rollback reported errors.
                string dir = Path.Combine(root, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                workDirectory = dir;
                string zip = Path.Combine(dir, "tilt.zip");
                // One token covers the response headers and every read; CancelAfter inside the
                // loop pushes the deadline back.
                using (CancellationTokenSource stall = new CancellationTokenSource(TimeSpan.FromSeconds(STALL_SECONDS)))
                {
                    using (HttpResponseMessage resp = await http.SendAsync(Keyed(LicenseService.Server + "/api/update/file/" + Uri.EscapeDataString(rel.File)), HttpCompletionOption.ResponseHeadersRead, stall.Token))
                    {
                        resp.EnsureSuccessStatusCode();
                        await using Stream src = await resp.Content.ReadAsStreamAsync(stall.Token);
                        await using FileStream dst = File.Create(zip);
                        byte[] buf = new byte[65536];
                        long done = 0;
                        int n;
                        while ((n = await src.ReadAsync(buf, stall.Token)) > 0)
                        {
                            stall.CancelAfter(TimeSpan.FromSeconds(STALL_SECONDS));
                            await dst.WriteAsync(buf.AsMemory(0, n));
                            done += n;
                            // E.g. Size 1000 and done 250 give 25; a Size of 0 keeps the
                            // percentage at 0. Changed fires only when the whole percent changes.
                            int pct = rel.Size > 0 ? (int)(done * 100 / rel.Size) : 0;
                            if (pct != Progress)
                            {
                                Progress = pct;
                                Changed?.Invoke();
                            }
                        }
                    }
                    Set("Проверяю…");
                    string hash;
                    await using (FileStream fs = File.OpenRead(zip))
                    {
                        // The archive is hashed only after the download streams are disposed, so
                        // the hash covers the full written file.
                        hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(fs));
                    }
                    if (!hash.Equals(rel.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        Set("Архив повреждён (контрольная сумма не совпала), попробуйте ещё раз");
                        // Returning here still runs finally, which deletes the downloaded archive
                        // and its directory.
                        return false;
                    }

                    string extracted = Path.Combine(dir, "files");
                    ZipFile.ExtractToDirectory(zip, extracted);
                    Set("Устанавливаю…");
                    // A null process path throws into the failure path before anything has been
                    // installed.
                    string exe = Environment.ProcessPath ?? throw new InvalidOperationException("нет пути exe");
                    string old = Path.ChangeExtension(exe, null) + OLD_SUFFIX;
                    string newExe = Path.Combine(extracted, "TILT.exe");
                    if (!File.Exists(newExe))
                    {
                        throw new InvalidDataException("В обновлении нет TILT.exe");
                    }
                    // The backup folder lives inside the work directory. Every copy and delete
                    // below goes through this record so that Rollback can be asked to undo them.
                    changes = new UpdateFileChanges(Path.Combine(dir, "backup"));
                    string jsonSrc = Path.Combine(extracted, "Json");
                    if (Directory.Exists(jsonSrc))
                    {
                        // The archive's Json folder is applied to the configured data root through
                        // the same change record. The loop below therefore skips it.
                        DataUpdate.Result r = DataUpdate.Apply(jsonSrc, dataConfig.Root, rel.Version, changes);
                        LogData(logger, r.Updated, r.Kept, r.BackedUp);
                    }
                    foreach (string f in Directory.EnumerateFiles(extracted, "*", SearchOption.AllDirectories))
                    {
                        string relativePath = Path.GetRelativePath(extracted, f);
                        // The new executable is skipped here because it is installed last, after
                        // the running one has been moved aside.
                        if (relativePath.Equals("TILT.exe", StringComparison.OrdinalIgnoreCase) || relativePath.StartsWith("Json" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        string target = Path.Combine(baseDir, relativePath);
                        // An entry that would land on the running executable or its backup name
                        // aborts the install before the swap.
                        if (target.Equals(exe, StringComparison.OrdinalIgnoreCase) || target.Equals(old, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("В архиве найден дублирующий EXE");
                        }
                        changes.Copy(f, target);
                    }
                    // Matching .toc files in this addon folder are deleted through the change
                    // record rather than directly.
                    string oldToc = Path.Combine(baseDir, "Addons", "DataToColor");
                    if (Directory.Exists(oldToc))
                    {
                        foreach (string file in Directory.EnumerateFiles(oldToc, "DataToColor_*.toc"))
                        {
                            changes.Delete(file);
                        }
                    }
                    // The running executable is moved to the backup name before the new copy takes
                    // its path; an existing backup is overwritten.
                    File.Move(exe, old, overwrite: true);
                    executable = exe;
                    previousExecutable = old;
                    changes.Copy(newExe, exe);
                    // The new process receives --wait-pid with this process's id, so it waits for
                    // this one to exit. A null Start result throws into the rollback path.
                    Set("Перезапуск…");
                    using Process p = Process.Start(
                        new ProcessStartInfo(exe, WAIT_PID_ARG + " " + Environment.ProcessId) { UseShellExecute = false, WorkingDirectory = baseDir }
                    ) ?? throw new InvalidOperationException("Не удалось запустить обновлённый TILT");
                    LogInstalled(logger, rel.Version);
                    // Exit is delayed 800 ms so the caller can see the true result and the last
                    // status before the process ends.
                    _ = Task.Run(async () =>
                                    {
                                        await Task.Delay(800);
                                        Environment.Exit(0);
                                    });
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                // Catches the stall cancellation and any other cancellation. No rollback runs on
                // this path; finally still removes the work directory.
                LogFailed(logger, "нет данных " + STALL_SECONDS + " с");
                Set("Скачивание остановилось - нет связи с сервером. Нажмите «Обновить» ещё раз");
            }
            catch (Exception ex)
            {
                LogFailed(logger, ex.Message);
                // Recorded file changes are undone first, then the executable is moved back.
                // Errors from both steps are collected in one list.
                List<Exception> rollbackErrors = changes?.Rollback();
                try
                {
                    if (previousExecutable != null && executable != null)
                    {
                        File.Move(previousExecutable, executable, overwrite: true);
                    }
                }
                catch (Exception moveError) when (moveError is IOException || moveError is UnauthorizedAccessException)
                {
                    (rollbackErrors ?? (rollbackErrors = new List<Exception>())).Add(moveError);
                }
                // Any rollback error keeps the work directory, with its backups, and shows its
                // path to the user.
                keepBackups = rollbackErrors != null && rollbackErrors.Count > 0;
                if (rollbackErrors != null)
                {
                    foreach (Exception rollbackError in rollbackErrors)
                    {
                        LogFailed(logger, rollbackError.Message);
                    }
                }
                Set(keepBackups ? "Откат не завершён. Резервные файлы: " + workDirectory : "Не удалось обновить: " + ex.Message);
            }
            finally
            {
                // Clean-up failures are only logged, so they never replace the result already
                // decided.
                if (!keepBackups && workDirectory != null)
                {
                    try
                    {
                        Directory.Delete(workDirectory, recursive: true);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        LogFailed(logger, ex.Message);
                    }
                }
                // Busy is cleared on every exit, but Changed is not raised for it.
                Busy = false;
            }
            // Reached only after the cancellation or failure branches.
            return false;
        }

        /// <summary>
        /// Every status text goes through here, so listeners are always told to re-read Message.
        /// </summary>
        private void Set(string message)
        {
            Message = message;
            Changed?.Invoke();
        }

        /// <summary>Стартап: --wait-pid &lt;pid&gt; - подождать, пока старый процесс уйдёт.</summary>
        public static void WaitForPreviousProcess(string[] args)
        {
            // E.g. args ["--wait-pid", "1234"] waits for process 1234. A missing or non-numeric
            // value returns at once.
            int i = Array.IndexOf(args, WAIT_PID_ARG);
            if (i < 0 || i + 1 >= args.Length || !int.TryParse(args[i + 1], out int pid))
            {
                return;
            }
            try
            {
                using Process p = Process.GetProcessById(pid);
                // The wait is capped at 30 seconds; after that startup continues even if the old
                // process is still running.
                p.WaitForExit(30000);
            }
            catch (ArgumentException)
            { // пид нет - уже ушёл
            }
        }

        /// <summary>
        /// Source-generated logging methods; each placeholder binds to the parameter of the same
        /// name.
        /// </summary>
        [LoggerMessage(EventId = 412, Level = LogLevel.Information, Message = "Обновление TILT: данных обновлено {Updated}, оставлено с правками пользователя {Kept} (новые - в _updates), старых в _backup {BackedUp}")]
        private static partial void LogData(ILogger logger, int updated, int kept, int backedUp);

        [LoggerMessage(EventId = 393, Level = LogLevel.Information, Message = "Доступно обновление TILT {New} (сейчас {Current})")]
        private static partial void LogAvailable(ILogger logger, string @new, string current);

        [LoggerMessage(EventId = 394, Level = LogLevel.Information, Message = "Обновление TILT {Version} установлено, перезапуск")]
        private static partial void LogInstalled(ILogger logger, string version);

        [LoggerMessage(EventId = 395, Level = LogLevel.Warning, Message = "Обновление TILT: {Error}")]
        private static partial void LogFailed(ILogger logger, string error);

        [LoggerMessage(EventId = 396, Level = LogLevel.Error, Message = "Обновление TILT: подпись выпуска не сошлась - пропускаю")]
        private static partial void LogBadSignature(ILogger logger);

        /// <summary>
        /// Shape of the /api/update body: Signature is base64 over the UTF-8 bytes of Manifest,
        /// which is itself the JSON of a Release.
        /// </summary>
        private sealed record UpdateResponse(string Manifest, string Signature);
    }
}
