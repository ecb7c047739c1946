namespace Core.GOAP;

/// <summary>
/// The facts of the world state that goals name in their preconditions and effects; the agent
/// reads each one from the addon's bits and the player reader before every choice.
/// </summary>
public enum GoapKey
{
    isdead,
    incombat,
    dangercombat,
    damagetaken,
    ismounted,
}
