using System.IO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Core;

public sealed partial class BotController(ILogger<BotController> logger, DataConfig dataConfig) : IBotController
{
    private readonly Lock sync = new();
    private volatile bool active;

    public bool IsBotActive => active;
    public ClassConfiguration? ClassConfig { get; private set; }
    public string? SelectedClassFilename { get; private set; }

    public event Action? ProfileLoaded;
    public event Action? StatusChanged;

    /// <summary>Reads the profile <paramref name="filename"/> from the class folder and makes it current.</summary>
    public void LoadClassProfile(string filename)
    {
        string path = Path.Join(dataConfig.Class, filename);
        ClassConfiguration config = JsonConvert.DeserializeObject<ClassConfiguration>(File.ReadAllText(path))
            ?? throw new InvalidDataException(path);
        lock (sync)
        {
            if (active)
                Stop();
            ClassConfig = config;
            SelectedClassFilename = filename;
        }
        LogProfileLoaded(filename);
        ProfileLoaded?.Invoke();
    }

    public void ToggleBotStatus(bool showNotification)
    {
        lock (sync)
        {
            if (active)
                Stop();
            else if (ClassConfig != null)
                active = true;
            else
                return;
        }
        LogStatus(active);
        StatusChanged?.Invoke();
    }

    private void Stop() => active = false;

    [LoggerMessage(EventId = 100, Level = LogLevel.Information, Message = "Profile loaded: {filename}")]
    private partial void LogProfileLoaded(string filename);

    [LoggerMessage(EventId = 101, Level = LogLevel.Information, Message = "Bot active: {active}")]
    private partial void LogStatus(bool active);
}
