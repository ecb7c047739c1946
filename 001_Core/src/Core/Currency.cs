namespace Core;

/// <summary>An amount of money in copper, split into gold, silver and copper for display.</summary>
public readonly record struct Currency(long Value)
{
    public static Currency Empty => default;

    public long Gold => Value / 10000;
    public long Silver => Value / 100 % 100;
    public long Copper => Value % 100;
}

/// <summary>Prices of items at a vendor.</summary>
public static class ItemPrice
{
    /// <summary>The money a vendor pays for items worth <paramref name="copper"/> in total.</summary>
    public static Currency ToSellPrice(long copper) => new(copper);
}
