/*
 * Carries a map id, continent, engine and navmesh tile count as one immutable value.
 */
namespace Core;
public readonly record struct PatherMapInfo(int MapId, string Continent, string Engine, int NavmeshTiles);
