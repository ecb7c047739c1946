using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Core.Session;

public interface IGrindSessionDAO
{
    Task<IEnumerable<GrindSession>> LoadAsync();
    void Save(GrindSession session);
}

/// <summary>Each run is one JSON file, named by its id, in the "history" folder of the data folder.</summary>
public sealed class LocalGrindSessionDAO(ILogger<LocalGrindSessionDAO> logger, DataConfig dataConfig) : IGrindSessionDAO
{
    public const string FOLDER = "history";

    private string Folder => Path.Join(dataConfig.Root, FOLDER);

    public async Task<IEnumerable<GrindSession>> LoadAsync()
    {
        if (!Directory.Exists(Folder))
            return [];
        List<GrindSession> sessions = [];
        foreach (string file in Directory.EnumerateFiles(Folder, "*.json"))
        {
            try
            {
                if (JsonConvert.DeserializeObject<GrindSession>(await File.ReadAllTextAsync(file)) is { } s)
                    sessions.Add(s);
            }
            catch (Exception e) when (e is IOException or JsonException)
            {
                // One unreadable file leaves the others listed.
                logger.LogWarning(e, "Session file {File} is unreadable", file);
            }
        }
        return sessions;
    }

    public void Save(GrindSession session)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Join(Folder, session.SessionId + ".json"), JsonConvert.SerializeObject(session, Formatting.Indented),
            new UTF8Encoding(false));
    }
}
