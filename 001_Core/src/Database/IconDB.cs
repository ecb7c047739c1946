using SharedLib;

namespace Core.Database;

/// <summary>Icon URLs on the icon host, by texture and by spell.</summary>
public sealed class IconDB
{
    public CdnRegion Region { get; set; } = CdnRegion.EU;
}
