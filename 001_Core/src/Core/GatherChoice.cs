namespace Core;

/// <summary>What the gatherer collects: herbs, ore, or both.</summary>
public enum GatherChoice
{
    Both,
    Herbs,
    Ore,
}

/// <summary>What a scheduled start runs: gathering, fishing or the guide.</summary>
public enum AutoStartKind
{
    Gather,
    Fish,
    Guide,
}
