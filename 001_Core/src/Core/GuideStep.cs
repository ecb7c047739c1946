namespace Core;

/// <summary>The guide's current step, as the addon reports it.</summary>
public static partial class GuideStep
{
    /// <summary>How recent the last step report is.</summary>
    public enum Freshness
    {
        Fresh,
        NotFresh,
        Missing,
    }
}
