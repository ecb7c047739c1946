namespace Core;

/// <summary>The gathering part of a class profile.</summary>
public sealed class GatherSettings
{
    public bool Herbs { get; set; }

    public bool Ore { get; set; }

    /// <summary>Herbs and ore together: tracking switches between the two.</summary>
    public bool Both => Herbs && Ore;

    /// <summary>The bot switches the minimap tracking itself.</summary>
    public bool ManagesTracking { get; set; }

    public int TrackSwitchSeconds { get; set; }

    public string TrackHerbsSpell { get; set; } = string.Empty;

    public string TrackOreSpell { get; set; } = string.Empty;
}
