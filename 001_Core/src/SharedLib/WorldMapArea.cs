namespace SharedLib;

/// <summary>
/// A zone of the world map: its continent (MapID), area, internal name and world bounds. World X
/// runs from LocTop (north) down to LocBottom, world Y from LocLeft (west) down to LocRight.
/// </summary>
public readonly record struct WorldMapArea(int MapID, int AreaID, string AreaName,
    float LocLeft, float LocRight, float LocTop, float LocBottom, int UIMapId);
