using Xunit;
using System.IO.Compression;
using System.Net;
using System.Text;
using Core;
using Microsoft.Extensions.Logging.Abstractions;
using static Core.LogUploadPlanner;

namespace Tests.Licence;

[Collection("Static")]
public sealed class LogUploadTests(VendorStandIn vendor) : IClassFixture<VendorStandIn>
{
    /// <summary>Answers each upload as stored up to its end, or with ok false and no figure, and keeps what it was sent.</summary>
    private sealed class Receiver(bool ok = true) : HttpMessageHandler
    {
        public readonly List<(Uri Url, Dictionary<string, string> Headers, byte[] Body)> Got = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            // Request bodies are gzip-compressed, so the receiver decompresses them to record the
            // bytes actually meant.
            using var gz = new GZipStream(await req.Content!.ReadAsStreamAsync(ct), CompressionMode.Decompress);
            using var body = new MemoryStream();
            await gz.CopyToAsync(body, ct);
            var headers = req.Headers.ToDictionary(h => h.Key, h => string.Join(",", h.Value));
            Got.Add((req.RequestUri!, headers, body.ToArray()));
            // The reported figure is offset plus body length, which is what a server that kept
            // every byte would answer.
            var stored = long.Parse(headers[LogUploadService.HEADER_OFFSET]) + body.Length;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(ok ? $$"""{"ok":true,"stored":{{stored}}}""" : """{"ok":false,"error":"quota"}""") };
        }
    }

    /// <summary>
    /// The state file lives inside the logs folder, while the consent file sits beside it.
    /// </summary>
    private static LogUploadService Service(string dir, HttpMessageHandler? handler)
        => new(NullLogger<LogUploadService>.Instance, Path.Combine(dir, "logs"), Path.Combine(dir, "logs", TiltLogFiles.STATE_FILE),
            Path.Combine(dir, TiltLogFiles.CONSENT_FILE), handler);

    [Fact]
    public async Task Tick_SendsOnlyNewSessionLogBytes_KeyMasked()
    {
        using var box = new Sandbox(vendor.Url);
        box.StoreKey();
        using var license = new LicenseService(NullLogger<LicenseService>.Instance);   // gives KeyText
        var logs = Directory.CreateDirectory(Path.Combine(box.Dir, "logs")).FullName;
        var log = Path.Combine(logs, "out20261213.log");
        File.WriteAllText(log, $"start {Sandbox.KEY} end\n");
        // other.log does not match the session log name pattern, so it is never sent.
        File.WriteAllText(Path.Combine(logs, "other.log"), "not a session log");
        var receiver = new Receiver();
        using var upload = Service(box.Dir, receiver);

        await upload.Tick();
        var (url, headers, body) = Assert.Single(receiver.Got);
        Assert.Equal(vendor.Url + LogUploadService.API_PATH, url.ToString());
        // The header carries the real key, while the key inside the body is masked.
        Assert.Equal(Sandbox.KEY, headers["X-TILT-Key"]);
        Assert.Equal("out20261213.log", headers[LogUploadService.HEADER_NAME]);
        Assert.Equal("0", headers[LogUploadService.HEADER_OFFSET]);
        Assert.Equal("start TILT-****-****-****-**** end\n", Encoding.UTF8.GetString(body));

        await upload.Tick();                                 // nothing new
        Assert.Single(receiver.Got);
        File.AppendAllText(log, "more\n");
        await upload.Tick();
        Assert.Equal(2, receiver.Got.Count);
        // The second upload starts at the first body's length, so only the appended bytes go out.
        Assert.Equal(body.Length.ToString(), receiver.Got[1].Headers[LogUploadService.HEADER_OFFSET]);
        Assert.Equal("more\n", Encoding.UTF8.GetString(receiver.Got[1].Body));

        upload.SetEnabled(false);                            // the panel's consent switch
        // Turning upload off persists consent as false, so a newly built service starts disabled.
        Assert.False(LogUploadConsent.Load(Path.Combine(box.Dir, TiltLogFiles.CONSENT_FILE)));
        File.AppendAllText(log, "after opt-out\n");
        await upload.Tick();
        Assert.Equal(2, receiver.Got.Count);
        using var again = Service(box.Dir, receiver);
        Assert.False(again.Enabled);
    }

    [Fact]
    public async Task Tick_RefusedByServer_KeepsOffset()
    {
        using var box = new Sandbox(vendor.Url);
        box.StoreKey();
        using var license = new LicenseService(NullLogger<LicenseService>.Instance);
        var logs = Directory.CreateDirectory(Path.Combine(box.Dir, "logs")).FullName;
        File.WriteAllText(Path.Combine(logs, "out.log"), "line\n");
        using var upload = Service(box.Dir, null);           // to the stand-in: 401

        await upload.Tick();
        // A refused upload leaves the offset at 0, so the same bytes are sent again later.
        Assert.Equal(0, LogUploadState.Load(Path.Combine(logs, TiltLogFiles.STATE_FILE)).OffsetOf("out.log"));

        using (var stored = Service(box.Dir, new Receiver())) await stored.Tick();
        File.AppendAllText(Path.Combine(logs, "out.log"), "more\n");
        using (var notOk = Service(box.Dir, new Receiver(ok: false))) await notOk.Tick();   // a success status with ok false
        // 5 is the length of "line\n" from the successful upload, and the ok:false answer for
        // "more\n" does not move the offset.
        Assert.Equal(5, LogUploadState.Load(Path.Combine(logs, TiltLogFiles.STATE_FILE)).OffsetOf("out.log"));
    }

    [Fact]
    public void Consent_MissingOrCorruptMeansOn()
    {
        var path = Path.Combine(Path.GetTempPath(), $"tilt-consent-{Guid.NewGuid():N}.json");
        // A missing consent file means on.
        Assert.True(LogUploadConsent.Load(path));
        File.WriteAllText(path, "{ broken");
        Assert.True(LogUploadConsent.Load(path));
        LogUploadConsent.Save(path, false);
        Assert.False(LogUploadConsent.Load(path));
        File.Delete(path);
    }

    [Fact]
    public void Plan_SplitsIntoChunks_WithinTheTickBudget()
    {
        const int K = 1024;
        // 1224 KiB splits into 512 KiB chunks: 512 + 512 + 200.
        Assert.Equal([new("a", 0, 512 * K), new("a", 512 * K, 512 * K), new("a", 1024 * K, 200 * K)],
            Plan([new FileSize("a", 1224 * K, 0)]));

        // 5 MiB uses the whole 2 MiB budget; the next file waits.
        var big = Plan([new FileSize("big", 5 * 1024 * K, 0), new FileSize("next", 10, 0)]);
        // Four 512 KiB chunks make exactly the 2 MiB budget.
        Assert.Equal(4, big.Count);
        Assert.Equal(MAX_BYTES_PER_TICK, big.Sum(c => c.Length));
        Assert.DoesNotContain(big, c => c.Name == "next");

        // Empty and oversized files are skipped; an offset past the end starts over; a sent file gives nothing.
        Assert.Equal([new("shrunk", 0, 100), new("part", 60, 40)], Plan([
            new FileSize("empty", 0, 0), new FileSize("huge", 33L * 1024 * 1024, 0),
            new FileSize("shrunk", 100, 500), new FileSize("done", 100, 100), new FileSize("part", 100, 60)]));
    }

    [Fact]
    public void SessionLogNames_AndKeyMasking()
    {
        Assert.True(TiltLogFiles.IsSessionLog("out.log"));
        Assert.True(TiltLogFiles.IsSessionLog("out20261213.log"));
        Assert.True(TiltLogFiles.IsSessionLog("out20261213_123.log"));
        // A suffix after the underscore is accepted up to three digits, so four fail, and so do
        // seven digits after "out".
        Assert.False(TiltLogFiles.IsSessionLog("out20261213_1234.log"));
        Assert.False(TiltLogFiles.IsSessionLog("out2026121.log"));
        // Names with path parts are refused, so a name cannot point outside the logs folder.
        Assert.False(TiltLogFiles.IsSessionLog("../out.log"));
        Assert.False(TiltLogFiles.IsSessionLog("other.log"));

        var data = Encoding.ASCII.GetBytes("tilt-ab12-cd34-ef56-gh78 TILT-AB12-CD34-EF56-GH7 TILT-AB12-CD34-EF56-GH78");
        // Matching ignores case, a key one character short stays as it is, and the return value
        // counts the keys masked.
        Assert.Equal(2, TiltLogFiles.RedactLicenseKeys(data));
        Assert.Equal("tilt-****-****-****-**** TILT-AB12-CD34-EF56-GH7 TILT-****-****-****-****", Encoding.ASCII.GetString(data));
    }
}
