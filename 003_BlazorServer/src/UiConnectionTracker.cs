using System.Diagnostics;
using Microsoft.AspNetCore.Components.Server.Circuits;

namespace BlazorServer;

/// <summary>Counts the browser circuits; DesktopWindowService ends the program once none has been connected for a while.</summary>
public sealed class UiConnectionTracker
{
    private readonly Lock sync = new();
    private int connected;
    private long lastDisconnect;

    public bool EverConnected { get; private set; }

    /// <summary>Milliseconds since the last circuit went away; 0 while any is connected.</summary>
    public long DisconnectedMs
    {
        get
        {
            lock (sync)
                return connected > 0 || !EverConnected ? 0 : (long)Stopwatch.GetElapsedTime(lastDisconnect).TotalMilliseconds;
        }
    }

    public void Up()
    {
        lock (sync)
        {
            connected++;
            EverConnected = true;
        }
    }

    public void Down()
    {
        lock (sync)
        {
            connected = Math.Max(0, connected - 1);
            lastDisconnect = Stopwatch.GetTimestamp();
        }
    }
}

/// <summary>Feeds the tracker from each browser circuit's connection.</summary>
public sealed class UiCircuitHandler(UiConnectionTracker tracker) : CircuitHandler
{
    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        tracker.Up();
        return Task.CompletedTask;
    }

    public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        tracker.Down();
        return Task.CompletedTask;
    }
}
