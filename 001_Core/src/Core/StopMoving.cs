namespace Core;

/// <summary>Lets go of every movement key, whatever state the input thinks they are in.</summary>
public sealed class StopMoving(ConfigurableInput input)
{
    public void Stop()
    {
        input.StopForward(true);
        input.StopBackward(true);
    }
}
