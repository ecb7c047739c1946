using System.Text;
using Game;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Core;

/// <summary>
/// Reads the addon's frames on its own thread, started with the program: each new frame (a new
/// sample number) feeds every reader, hands a finished text line to its receiver and raises
/// <see cref="AddonDataChanged"/>. A frame the provider refuses, or the same frame again, changes nothing.
/// </summary>
public sealed partial class AddonReader(
    ILogger<AddonReader> logger,
    IAddonDataProvider provider,
    IWowScreen screen,
    PlayerReader playerReader,
    AddonBits bits,
    BagReader bagReader,
    EquipmentReader equipmentReader,
    SpellBookReader spellBookReader,
    TalentReader talentReader,
    ActionBarTextureReader textureReader,
    ActionBarCastTimeReader castTimeReader,
    ActionBarCostReader costReader,
    GossipReader gossipReader,
    KeyBindingsReader keyBindingsReader) : IAddonReader, IHostedService
{
    /// <summary>Pause between two reads of the screen.</summary>
    public const int INTERVAL_MS = 50;

    private readonly AddonText text = new();
    private readonly Lock sync = new();
    private volatile bool running;
    private Thread? thread;
    private int lastSample = -1;

    public event Action? AddonDataChanged;

    public string TargetName { get; private set; } = string.Empty;

    /// <summary>Reads one frame; true when it was new and fed the readers.</summary>
    public bool Update()
    {
        lock (sync)
        {
            if (!provider.Update()) return false;

            int[] data = provider.Data;
            if (data[AddonCells.SAMPLE] == lastSample) return false;
            lastSample = data[AddonCells.SAMPLE];

            playerReader.Update(data);
            bits.Update(data);
            bagReader.Update(data);
            equipmentReader.Update(data);
            spellBookReader.Update(data);
            talentReader.Update(data);
            textureReader.Update(data);
            castTimeReader.Update(data);
            costReader.Update(data);
            gossipReader.Update(data);
            keyBindingsReader.Update(data);
            int minimap = data[AddonCells.MINIMAP];
            ((WowScreenBase)screen).MinimapSettings = new MinimapSettings(minimap >> 12, (minimap >> 8) & 0xF, (minimap >> 4) & 0xF, (minimap & 1) != 0);
            TargetName = Encoding.UTF8.GetString(AddonText.Cells(data, AddonCells.TARGET_NAME, AddonCells.TARGET_NAME_CELLS));

            string? line = text.Update(data);
            if (line != null && !AddonText.Dispatch(line))
                LogUnknownLine(line);
        }
        AddonDataChanged?.Invoke();
        return true;
    }

    public void FullReset()
    {
        lock (sync)
        {
            lastSample = -1;
            bagReader.Reset();
            equipmentReader.Reset();
            spellBookReader.Reset();
            talentReader.Reset();
            textureReader.Reset();
            castTimeReader.Reset();
            costReader.Reset();
            gossipReader.Reset();
            keyBindingsReader.Reset();
        }
        LogFullReset();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        running = true;
        thread = new Thread(Run) { IsBackground = true, Name = nameof(AddonReader) };
        thread.Start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        running = false;
        thread?.Join(1000);
        return Task.CompletedTask;
    }

    private void Run()
    {
        while (running)
        {
            try
            {
                Update();
            }
            catch (Exception e)
            {
                LogReadFailed(e);
            }
            Thread.Sleep(INTERVAL_MS);
        }
    }

    [LoggerMessage(EventId = 600, Level = LogLevel.Information, Message = "Addon data reset, waiting for the addon to resend")]
    private partial void LogFullReset();

    [LoggerMessage(EventId = 601, Level = LogLevel.Debug, Message = "Addon line with no receiver: {line}")]
    private partial void LogUnknownLine(string line);

    [LoggerMessage(EventId = 602, Level = LogLevel.Warning, Message = "Reading the addon frame failed")]
    private partial void LogReadFailed(Exception e);
}
