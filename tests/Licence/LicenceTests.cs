using Xunit;
using Core;
using Microsoft.Extensions.Logging.Abstractions;

namespace Tests.Licence;

[Collection("Static")]
public sealed class LicenceTests(VendorStandIn vendor) : IClassFixture<VendorStandIn>
{
    private static LicenseService NewService() => new(NullLogger<LicenseService>.Instance);

    [Fact]
    public void NoLicence_GateStaysClosed()
    {
        using var box = new Sandbox(vendor.Url);
        using var license = NewService();
        Assert.Equal(LicenseService.State.NoKey, license.Status);
        // Allowed and VerifyNow are static, so the gate reflects process-wide state rather than
        // this instance alone.
        Assert.False(LicenseService.Allowed);
        Assert.False(LicenseService.VerifyNow());
    }

    [Fact]
    public async Task Activate_RefusedByServer_ShowsRefusal_GrantsNothing()
    {
        using var box = new Sandbox(vendor.Url);
        using var license = NewService();

        // The key is padded with spaces to check that it is trimmed before it is sent, and the
        // refusal still comes from the server.
        Assert.False(await license.Activate(" " + Sandbox.KEY + " "));
        Assert.Equal(LicenseService.State.Invalid, license.Status);
        Assert.Equal("Ключ не найден или не действует", license.Message);
        // LastOnline is set even on a refusal, because the server did answer.
        Assert.NotNull(license.LastOnline);
        Assert.False(LicenseService.Allowed);
        // A refused key is never written to the licence file.
        Assert.False(File.Exists(LicenseService.LICENSE_FILE));

        Assert.False(await license.Trial());
        Assert.Equal("Пробный доступ для этой машины недоступен", license.Message);
        Assert.False(LicenseService.Allowed);
    }

    [Fact]
    public async Task Activate_EmptyKeyAsksForKey_NetworkFailureSaysNoConnection()
    {
        using var box = new Sandbox(vendor.Url);
        using var license = NewService();

        Assert.False(await license.Activate("   "));
        Assert.Equal("Введите ключ", license.Message);
        Assert.Null(license.LastOnline);   // no request was made

        // A port nobody listens on: the request fails, nothing is granted.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var closed = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        LicenseService.Server = $"http://127.0.0.1:{closed}";
        Assert.False(await license.Activate(Sandbox.KEY));
        Assert.StartsWith("Нет связи с сервером: ", license.Message);
        // A network failure leaves the state at NoKey, unlike a server refusal, which gives
        // Invalid.
        Assert.Equal(LicenseService.State.NoKey, license.Status);
        Assert.False(LicenseService.Allowed);
    }

    [Fact]
    public async Task StoredKey_RecheckRefused_ForgetsIt_TelegramNotLinked()
    {
        using var box = new Sandbox(vendor.Url);
        box.StoreKey();
        using var license = NewService();
        // The token is not trusted; the key is kept for the server to decide.
        Assert.Equal(Sandbox.KEY, license.Key);
        Assert.Equal(Sandbox.KEY, LicenseService.KeyText);
        // A stored key on its own does not open the gate.
        Assert.False(LicenseService.VerifyNow());

        // The first tick asks the server about the stored key; the refusal drops the saved file.
        await Sandbox.Until(() => license.Status == LicenseService.State.Invalid);
        Assert.False(File.Exists(LicenseService.LICENSE_FILE));
        Assert.False(LicenseService.Allowed);

        var (url, message) = await license.TelegramLink();
        Assert.Null(url);
        Assert.Equal("Ключ не действует - Telegram не привязан", message);
        Assert.False(await license.TelegramRefresh());
    }

    [Fact]
    public void VerifyToken_RefusesMalformedAndUnsignedTokens()
    {
        using var box = new Sandbox(vendor.Url);
        var now = DateTime.UtcNow;
        // Each of these tokens fails on shape or signature: a missing dot, an extra part,
        // characters outside the token alphabet, and a two-part token whose signature does not
        // verify.
        Assert.False(LicenseService.VerifyToken("no-dot", now));
        Assert.False(LicenseService.VerifyToken("a.b.c", now));
        Assert.False(LicenseService.VerifyToken("!!.??", now));
        Assert.False(LicenseService.VerifyToken("eyJrZXkiOiJ4In0.AAAA", now));
        // A licence file that is not JSON makes VerifyNow return false rather than throw.
        File.WriteAllText(LicenseService.LICENSE_FILE, "{ not json");
        Assert.False(LicenseService.VerifyNow());
    }

    [Fact]
    public void ClockOk_RefusesTimeSetBack_AndRemembersAcrossRestart()
    {
        using var box = new Sandbox(vendor.Url);
        var now = DateTime.UtcNow;
        Assert.True(LicenseService.ClockOk(now));
        // The first call records the time it saw in ClockFile.
        Assert.True(File.Exists(LicenseService.ClockFile));
        Assert.True(LicenseService.ClockOk(now.AddMinutes(-4)));     // within the tolerance
        // Going back 6 minutes is refused, so the tolerance lies somewhere between 4 and 6
        // minutes.
        Assert.False(LicenseService.ClockOk(now.AddMinutes(-6)));

        LicenseService.ReloadClock();                                  // as a new start reads it
        Assert.False(LicenseService.ClockOk(now.AddMinutes(-6)));
        Assert.False(LicenseService.VerifyToken("eyJrZXkiOiJ4In0.AAAA", now.AddHours(-1)));

        File.WriteAllText(LicenseService.ClockFile, "garbage");        // unreadable: no memory of time
        LicenseService.ReloadClock();
        // With no readable memory of time, even a day back passes.
        Assert.True(LicenseService.ClockOk(now.AddDays(-1)));
    }
}
