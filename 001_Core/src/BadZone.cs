/*
 * Holds an exit location and zone id, with ZoneId -1 when unset.
 */
using System.Numerics;

namespace Core;

public class BadZone {
	public Vector3 ExitZoneLocation { get; init; }
	public int ZoneId { get; init; } = -1;
}
