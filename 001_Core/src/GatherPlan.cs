/*
 * Describes a gathering plan; Ok holds exactly when Error is null.
 */
namespace Core
{
    public sealed record GatherPlan(string BaseProfile, string Route, bool Herbs, bool Ore, string Zone, string Summary, string Error)
    {
        public bool Ok => Error is null;
    }
}
