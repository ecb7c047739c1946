using Core;
using SharpGen.Runtime;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.PixelFormats;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using WinAPI;

namespace Game;

/// <summary>
/// Captures the game window's picture through DXGI desktop duplication of the monitor it is on
/// (Windows only): each frame is copied into a CPU-readable texture and the window's client area is
/// cut out of it. The duplication is made again when the window moves to another monitor or the
/// desktop is lost (mode change, full-screen switch, secure desktop).
/// </summary>
public sealed class WowScreenDXGI(WowProcess process) : WowScreenBase
{
    public const uint FRAME_TIMEOUT_MS = 100;

    private ID3D11Device? device;
    private ID3D11DeviceContext? context;
    private IDXGIOutputDuplication? duplication;
    private ID3D11Texture2D? staging;
    private nint monitor;
    private Vortice.RawRect desktop;
    private bool hasFrame;

    protected override bool Capture(ref Image<Bgra32> frame, out Rectangle rect)
    {
        rect = default;
        nint hWnd = process.MainWindowHandle;
        if (!OperatingSystem.IsWindows() || hWnd == 0 || !NativeMethods.GetClientRect(hWnd, ref rect) || rect.Width <= 0 || rect.Height <= 0)
            return false;

        // The outputs are walked only when the window is on another monitor than the duplicated one.
        nint hMonitor = NativeMethods.MonitorFromWindow(hWnd, 2); // MONITOR_DEFAULTTONEAREST
        if (duplication == null || hMonitor != monitor)
        {
            DisplayEnvironment.MonitorInfo found = DisplayEnvironment.FindMonitor(hWnd);
            if (!found.Found)
                return false;
            Open(found);
            if (duplication == null)
                return false;
            monitor = hMonitor;
        }

        Result result = duplication.AcquireNextFrame(FRAME_TIMEOUT_MS, out _, out IDXGIResource resource);
        if (result.Code == Vortice.DXGI.ResultCode.WaitTimeout.Code)
            return hasFrame && frame.Width == rect.Width && frame.Height == rect.Height; // nothing changed on the desktop
        if (result.Failure)
        {
            Close(); // access lost: opened again on the next frame
            return false;
        }

        try
        {
            using (resource)
            using (ID3D11Texture2D texture = resource.QueryInterface<ID3D11Texture2D>())
                context!.CopyResource(staging!, texture);
            if (frame.Width != rect.Width || frame.Height != rect.Height)
                frame = new Image<Bgra32>(rect.Width, rect.Height);
            Copy(frame, rect);
            hasFrame = true;
            return true;
        }
        finally
        {
            duplication.ReleaseFrame();
        }
    }

    // The window's part of the desktop texture, rows clipped to the output; what lies off the
    // output stays as it was.
    private unsafe void Copy(Image<Bgra32> frame, Rectangle rect)
    {
        MappedSubresource map = context!.Map(staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            int left = rect.X - desktop.Left, top = rect.Y - desktop.Top;
            int width = desktop.Right - desktop.Left, height = desktop.Bottom - desktop.Top;
            int x0 = Math.Max(0, -left), x1 = Math.Min(rect.Width, width - left);
            for (int y = Math.Max(0, -top); y < rect.Height && top + y < height; y++)
            {
                if (x1 <= x0)
                    break;
                var source = new ReadOnlySpan<Bgra32>((byte*)map.DataPointer + (top + y) * map.RowPitch + (left + x0) * 4, x1 - x0);
                source.CopyTo(frame.DangerousGetPixelRowMemory(y).Span.Slice(x0));
            }
        }
        finally
        {
            context.Unmap(staging!, 0);
        }
    }

    private void Open(DisplayEnvironment.MonitorInfo info)
    {
        Close();
        using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        if (factory.EnumAdapters1((uint)info.AdapterIndex, out IDXGIAdapter1 adapter).Failure)
            return;
        using (adapter)
            for (uint i = 0; adapter.EnumOutputs(i, out IDXGIOutput found).Success; i++)
                using (found)
                {
                    if (found.Description.DeviceName != info.Name)
                        continue;
                    using IDXGIOutput1 output1 = found.QueryInterface<IDXGIOutput1>();
                    D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, null!, out device).CheckError();
                    context = device!.ImmediateContext;
                    duplication = output1.DuplicateOutput(device);
                    desktop = found.Description.DesktopCoordinates;
                    staging = device!.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm,
                        (uint)(desktop.Right - desktop.Left), (uint)(desktop.Bottom - desktop.Top), 1, 1,
                        BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
                    return;
                }
    }

    private void Close()
    {
        staging?.Dispose();
        duplication?.Dispose();
        context?.Dispose();
        device?.Dispose();
        staging = null;
        context = null;
        duplication = null;
        device = null;
        monitor = 0;
        hasFrame = false;
    }
}
