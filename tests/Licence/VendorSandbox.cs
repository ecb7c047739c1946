using Xunit;
using System.Net.Http.Json;
using Core;
using Microsoft.AspNetCore.Builder;
using VendorServer;

namespace Tests.Licence;

/// <summary>The vendor/Telegram stand-in, in-process on 127.0.0.1 with a free port.</summary>
public sealed class VendorStandIn : IAsyncLifetime
{
    private WebApplication app = null!;
    private readonly string sentFile = Path.Combine(Path.GetTempPath(), $"tilt-sent-{Guid.NewGuid():N}.jsonl");
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        app = StandIn.Build(0, sentFile);
        await app.StartAsync();
        Url = app.Urls.First();
    }

    public async Task<StandIn.Sent[]> Sent()
    {
        using var http = new HttpClient();
        return (await http.GetFromJsonAsync<StandIn.Sent[]>(Url + "/sent"))!;
    }

    public async Task DisposeAsync()
    {
        await app.DisposeAsync();
        File.Delete(sentFile);
    }
}

/// <summary>
/// A temp folder as the current directory (license.json, license.clock live there), the vendor
/// server pointed at the stand-in; all restored on dispose.
/// </summary>
public sealed class Sandbox : IDisposable
{
    public const string KEY = "TILT-AB12-CD34-EF56-GH78";
    private readonly string cwd = Directory.GetCurrentDirectory();
    public string Dir { get; } = Directory.CreateTempSubdirectory("tilt-licence-").FullName;

    public Sandbox(string server)
    {
        Directory.SetCurrentDirectory(Dir);
        LicenseService.ClockFile = Path.Combine(Dir, LicenseService.CLOCK_FILE);
        LicenseService.Server = server;
    }

    /// <summary>A stored key with a token that no key signed: LoadCached takes the key, never the token.</summary>
    public void StoreKey() => File.WriteAllText(LicenseService.LICENSE_FILE,
        $$"""{"Key":"{{KEY}}","Token":"eyJrZXkiOiJ4In0.AAAA"}""");

    public void Dispose()
    {
        Directory.SetCurrentDirectory(cwd);
        LicenseService.ClockFile = LicenseService.CLOCK_FILE;
        LicenseService.Server = LicenseService.SERVER;
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }
}
