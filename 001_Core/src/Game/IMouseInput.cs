namespace Game;

/// <summary>The mouse side of the game input (<see cref="WowProcessInput"/>), held by the goals that click in the world.</summary>
public interface IMouseInput
{
}
