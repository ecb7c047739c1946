namespace Core;

/// <summary>
/// The search for a creature under the mouse cursor. The goals that take it (AuctionGoal) reach
/// their creature by name (<see cref="NpcNameTargeting"/>) and call nothing of it yet.
/// </summary>
public sealed class CursorScan
{
}
