namespace Core.Goals;

public sealed partial class AuctionGoal
{
    /// <summary>
    /// Targets the clerk standing at the auctioneer location by name and presses Interact; false when
    /// the clerk is not known by name or cannot be targeted.
    /// </summary>
    private bool InteractWithAuctioneer()
    {
        string? name = auctioneerDB.NameAt(auctioneerLocation);
        if (name == null || !npcNameTargeting.Target(name))
        {
            LogWarn($"Auctioneer {name ?? "?"} not targeted");
            return false;
        }
        input.PressInteract();
        return true;
    }
}
