using System.Net;
using System.Net.Sockets;
using Core;
using Core.Database;
using Microsoft.Extensions.Logging.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Tests.Data;

public class IconTests
{
    /// <summary>A 56 px icon: red left half, blue right half, a green band at the top.</summary>
    private static Image<Bgra32> Icon(bool mirrored = false)
    {
        var img = new Image<Bgra32>(56, 56);
        // Rows 0 to 19 are a green band and the rest is split red and blue. Mirroring swaps the
        // halves, so both icons use the same colours in a different layout.
        for (int y = 0; y < 56; y++)
            for (int x = 0; x < 56; x++)
                img[x, y] = y < 20 ? new Bgra32(0, 200, 0) : (x < 28) != mirrored ? new Bgra32(220, 10, 10) : new Bgra32(10, 10, 220);
        return img;
    }

    private static byte[] Pixels(Image<Bgra32> img)
    {
        var buf = new byte[img.Width * img.Height * 4];
        // The byte buffer is viewed as Bgra32 so ImageSharp copies straight into it: four bytes
        // per pixel, width * 4 bytes per row, which is the stride the tests pass.
        img.CopyPixelDataTo(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, Bgra32>(buf.AsSpan()));
        return buf;
    }

    [Fact]
    public void IconSignature_matches_the_same_icon_and_tells_others_apart()
    {
        using var icon = Icon();
        using var other = Icon(mirrored: true);
        // Arguments are the pixel bytes, the row stride in bytes, the icon's top-left x and y, and
        // its size.
        var a = IconSignature.From(Pixels(icon), 56 * 4, 0, 0, 56);

        // Rounded because float sums may land a hair off 1. Comparing with itself gives L1 exactly
        // 0.
        Assert.Equal((1f, 0f), (MathF.Round(a.Compare(IconSignature.From(Pixels(icon), 56 * 4, 0, 0, 56)).Corr, 4), a.Compare(a).L1));
        var (corr, l1) = a.Compare(IconSignature.From(Pixels(other), 56 * 4, 0, 0, 56));
        // Same colour set in a flipped layout: correlation falls below 0.5 and L1 rises above 50.
        Assert.True(corr < 0.5f && l1 > 50);

        // The same icon inside a bigger frame, found at its offset.
        using var frame = new Image<Bgra32>(100, 80);
        for (int y = 0; y < 56; y++)
            for (int x = 0; x < 56; x++)
                frame[x + 30, y + 10] = icon[x, y];
        // The frame is 100 px wide, so the stride is 400 bytes and the icon sits at (30, 10).
        Assert.True(a.Compare(IconSignature.From(Pixels(frame), 100 * 4, 30, 10, 56)).Corr > 0.999f);

        // A flat icon has no variance: correlation 0.
        using var flat = new Image<Bgra32>(56, 56);
        Assert.Equal(0f, a.Compare(IconSignature.From(Pixels(flat), 56 * 4, 0, 0, 56)).Corr);
    }

    [Fact]
    public async Task BuffIconStore_fetches_converts_and_caches_an_icon_from_the_icon_host()
    {
        using var icon = Icon();
        var png = new MemoryStream();
        icon.SaveAsPng(png);
        var requested = new List<string>();
        int port;
        // Port 0 lets the OS pick a free port. The probe is stopped at once so HttpListener can
        // bind it.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        var host = new HttpListener();
        host.Prefixes.Add($"http://127.0.0.1:{port}/icons/");
        host.Start();
        _ = Task.Run(async () =>
        {
            while (host.IsListening)
            {
                var ctx = await host.GetContextAsync();
                // The serving loop runs on a pool thread while the test reads the list, hence the
                // lock.
                lock (requested) requested.Add(ctx.Request.Url!.AbsolutePath);
                ctx.Response.ContentType = "image/png";
                await ctx.Response.OutputStream.WriteAsync(png.ToArray());
                ctx.Response.Close();
            }
        });

        var root = TestData.Scratch();
        var iconDB = new IconDB(TestData.Shipped, TestData.Settings($"http://127.0.0.1:{port}"));
        var catalog = new ForeverCatalog(TestData.Shipped);
        var store = new BuffIconStore(NullLogger.Instance, iconDB, catalog, new DataConfig(root));
        try
        {
            Assert.Equal([136078], store.TexturesFor("Mark of the Wild"));
            // The first Get only starts the download and returns null.
            Assert.Null(store.Get(136078));
            var sig = await Eventually(() => store.Get(136078));

            // Exactly one request: the repeated Get calls while polling must not fetch again.
            Assert.Equal(["/icons/56/spell_nature_regeneration.jpg"], requested);
            Assert.True(File.Exists(Path.Join(root, BuffIconStore.CACHE_DIR, "spell_nature_regeneration.jpg")));
            Assert.True(sig.Compare(IconSignature.From(Pixels(icon), 56 * 4, 0, 0, 56)).Corr > 0.999f);
        }
        finally
        {
            host.Stop();
        }

        // With the host gone a new store reads the cached file.
        var again = new BuffIconStore(NullLogger.Instance, iconDB, catalog, new DataConfig(root));
        again.Get(136078);
        Assert.NotNull(await Eventually(() => again.Get(136078)));
        // A texture without an icon name gives no signature.
        again.Get(1);
        // There is no signature to wait for, so a fixed pause lets any background load finish
        // before the null check.
        await Task.Delay(200);
        Assert.Null(again.Get(1));
    }

    private static async Task<IconSignature> Eventually(Func<IconSignature?> get)
    {
        // Up to 100 polls 50 ms apart, about five seconds.
        for (int i = 0; i < 100; i++)
        {
            if (get() is { } s) return s;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }
}
