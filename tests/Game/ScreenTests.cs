using Core;
using Frontend.Pages;
using Game;
using GameOverlay;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Tests.Game;

/// <summary>
/// The screen variable and static readers are process-wide. The Static collection keeps these tests
/// from running alongside others that set them.
/// </summary>
[Collection("Static")]
public sealed class ScreenTests
{
    /// <summary>Job 4: switched on, the screen view shows the current frame of the screen stand-in, and a changed image file is the next frame.</summary>
    [Fact]
    public async Task ScreenView_ShowsCurrentFrame()
    {
        using var game = new StandInGame(start: false);
        string file = Path.Join(game.Work, "frame.png");
        // Frames are 8 × 6 of one colour. A later write time marks a new frame.
        SaveFrame(file, new Bgra32(10, 20, 30, 255), 1);
        Environment.SetEnvironmentVariable("TILT_SCREEN_IMAGE", file);
        try
        {
            await using var sp = StandInGame.Services();
            var screen = sp.GetRequiredService<IWowScreen>();
            var frames = new SemaphoreSlim(0);
            // The semaphore lets the test wait for the first frame OnChanged reports.
            screen.OnChanged += () => frames.Release();
            await using var renderer = new HtmlRenderer(sp, sp.GetRequiredService<ILoggerFactory>());
            string html = await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<ScreenshotComponent>()).ToHtmlString());
            // Post-processing is off, so no image is rendered yet.
            Assert.DoesNotContain("<img", html);

            screen.EnablePostProcess = true;
            // At most five seconds for the first frame.
            Assert.True(await frames.WaitAsync(5000));
            Assert.Equal(new Rectangle(0, 0, 8, 6), screen.ScreenRect);
            html = System.Net.WebUtility.HtmlDecode(await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<ScreenshotComponent>()).ToHtmlString()));
            Assert.Contains("src=\"data:image/jpeg;base64,", html);
            // The data URL payload is cut between "base64," and the closing quote, then decoded.
            using (var shown = Image.Load<Rgb24>(Convert.FromBase64String(html.Split("base64,")[1].Split('"')[0])))
                Assert.Equal(8, shown.Width);

            SaveFrame(file, new Bgra32(200, 100, 50, 255), 2);
            // Same path, newer write time: Update loads the new colour.
            screen.Update();
            Assert.Equal(new Bgra32(200, 100, 50, 255), sp.GetRequiredService<IScreenImageProvider>().ScreenImage[3, 3]);
            screen.EnablePostProcess = false;
        }
        finally
        {
            // Cleared even when an assertion fails.
            Environment.SetEnvironmentVariable("TILT_SCREEN_IMAGE", null);
        }
    }

    /// <summary>The buff bar region is copied out of each new frame, clipped to it, and handed out once per frame.</summary>
    [Fact]
    public async Task BuffBarRegion_CopiedOncePerFrame()
    {
        using var game = new StandInGame(start: false);
        string file = Path.Join(game.Work, "frame.png");
        SaveFrame(file, new Bgra32(1, 2, 3, 255), 1);
        Environment.SetEnvironmentVariable("TILT_SCREEN_IMAGE", file);
        try
        {
            await using var sp = StandInGame.Services();
            var screen = sp.GetRequiredService<IWowScreen>();
            RegionCapture bar = ((IBuffBarImageProvider)screen).BuffBar!;
            // The request reaches past the 8 × 6 frame: at (5, 4) it is clipped to 8 - 5 = 3 by 6
            // - 4 = 2.
            bar.Request = new Rectangle(5, 4, 10, 10);
            screen.Update();

            byte[] pixels = [];
            Rectangle area = default;
            long frame = 0;
            // pixels starts empty and comes back filled for the region.
            Assert.True(bar.TryCopy(ref pixels, ref area, ref frame));
            Assert.Equal(new Rectangle(5, 4, 3, 2), area);
            // Bytes run B, G, R, A, so colour (1, 2, 3) reads 3, 2, 1, 255.
            Assert.Equal(new byte[] { 3, 2, 1, 255 }, pixels[..4]);
            // Same frame as before: nothing new to copy.
            Assert.False(bar.TryCopy(ref pixels, ref area, ref frame));
            screen.Update();
            Assert.True(bar.TryCopy(ref pixels, ref area, ref frame));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TILT_SCREEN_IMAGE", null);
        }
    }

    /// <summary>Job 3: the readiness list of /Setup shows the stand-in game, the bundled addon's install button, and the display checks.</summary>
    [Fact]
    public async Task ReadinessPanel_ShowsChecksForStandInGame()
    {
        using var game = new StandInGame();
        // An empty dxgi.dll in the game folder is enough for the filters check to name it.
        File.WriteAllText(Path.Join(game.Dir, "dxgi.dll"), "");
        await using var sp = StandInGame.Services();

        var checks = sp.GetRequiredService<DisplayDiagnostics>().Run();
        Assert.Equal([DisplayDiagnostics.ColorsTitle, DisplayDiagnostics.FiltersTitle], checks.Select(c => c.Title));
        // There is no calibration yet, so the colours check fails.
        Assert.False(checks[0].Ok);
        Assert.Contains("dxgi.dll", checks[1].Text);

        await using var renderer = new HtmlRenderer(sp, sp.GetRequiredService<ILoggerFactory>());
        string html = System.Net.WebUtility.HtmlDecode(await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<ReadinessPanel>()).ToHtmlString()));
        Assert.Contains("Запущена: " + game.Dir, html);
        Assert.Contains(">Поставить</button>", html);
        Assert.Contains(DisplayDiagnostics.FiltersTitle, html);
        Assert.Contains("Калибровки ещё нет", html);
    }

    /// <summary>The colour check: a config without a colour table is calibrated with the identity table; merged shades block reading.</summary>
    [Fact]
    public async Task ColorsCheck_FollowsCalibration()
    {
        using var game = new StandInGame(start: false);
        await using var sp = StandInGame.Services();
        var diagnostics = sp.GetRequiredService<DisplayDiagnostics>();

        File.WriteAllText(FrameConfig.FILENAME, "{\"Frames\":[]}");
        DisplayCheck colors = diagnostics.Run().Single();
        Assert.True(colors.Ok);
        Assert.False(colors.Blocking);

        // i / 2 * 2 maps each odd value onto the even one below it (5 → 4), merging half the
        // shades.
        byte[] merged = Enumerable.Range(0, 256).Select(i => (byte)(i / 2 * 2)).ToArray();
        File.WriteAllText(FrameConfig.FILENAME, Newtonsoft.Json.JsonConvert.SerializeObject(new DataFrameConfig { Colors = new ColorLut(merged, merged, merged) }));
        colors = diagnostics.Run().Single();
        Assert.False(colors.Ok);
        Assert.True(colors.Blocking);
    }

    /// <summary>Job 5: off Windows the capture, the window queries and the audio meter report absent.</summary>
    [Fact]
    public void WindowsParts_ReportAbsentHere()
    {
        // Expects a non-Windows host. On Windows the test stops here.
        Assert.False(OperatingSystem.IsWindows());
        Assert.False(DisplayEnvironment.FindMonitor(1).Found);
        Assert.Null(DisplayEnvironment.IsHdrActive(1));
        Assert.False(DisplayEnvironment.IsAutoHdrEnabled("/games/WowClassic.exe"));
        Assert.Empty(OverlayWindows.Above(1));
        using var horn = new Core.Goals.TransportSoundListener();
        // Attach answers false rather than throwing.
        Assert.False(horn.Attach(Environment.ProcessId));
        Assert.False(horn.Attached);
        var screen = new WowScreenDXGI(new WowProcess());
        screen.Update();
        // Without capture the screen rectangle stays empty after Update.
        Assert.Equal(Rectangle.Empty, screen.ScreenRect);
    }

    private static void SaveFrame(string file, Bgra32 color, int seconds)
    {
        using var image = new Image<Bgra32>(8, 6, color);
        image.SaveAsPng(file);
        // Fixed write times: a larger seconds argument is a newer frame.
        File.SetLastWriteTimeUtc(file, new DateTime(2026, 1, 1, 0, 0, seconds, DateTimeKind.Utc));
    }
}
