namespace Core;

/// <summary>
/// A boat, zeppelin or flight the guide has the character ride: while <see cref="Riding"/> is on, goals
/// that walk somewhere wait. No goal rides yet, so nothing sets it and it stays off.
/// </summary>
public static class GuideTransit
{
    private static volatile bool riding;

    public static bool Riding
    {
        get => riding;
        set => riding = value;
    }
}
