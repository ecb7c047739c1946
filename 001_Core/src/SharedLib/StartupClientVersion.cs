using System.IO;
using Game;

namespace SharedLib;

public enum ClientVersion
{
    Classic,
    Anniversary,
    Progression,
}

/// <summary>The game client's flavour, told by the install folder the running game starts from.</summary>
public sealed class StartupClientVersion(WowProcess process)
{
    public ClientVersion Version => Path.GetFileName(process.Path) switch
    {
        "_anniversary_" => ClientVersion.Anniversary,
        "_classic_" => ClientVersion.Progression,
        _ => ClientVersion.Classic,
    };
}
