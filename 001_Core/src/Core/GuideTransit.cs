namespace Core;

/// <summary>
/// A boat, zeppelin or flight the guide has the character ride: while <see cref="Riding"/> is on, goals
/// that walk somewhere wait. The guide's own transit part sets it; none of the first commit's goals
/// rides, so it stays off until that part comes.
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
