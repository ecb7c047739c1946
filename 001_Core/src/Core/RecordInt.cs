namespace Core;

/// <summary>A value read from the addon and when it last changed.</summary>
public sealed class RecordInt
{
    public int Value { get; private set; }
    public DateTime LastChanged { get; private set; }

    /// <summary>Takes <paramref name="value"/>; true when it differs from the one held.</summary>
    public bool Update(int value)
    {
        if (value == Value) return false;
        Value = value;
        LastChanged = DateTime.UtcNow;
        return true;
    }

    public void Reset()
    {
        Value = 0;
        LastChanged = default;
    }

    public override string ToString() => Value.ToString();
}
