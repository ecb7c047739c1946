namespace Core;

/// <summary>Turns the character to a heading by holding a turn key for as long as the turn takes.</summary>
public sealed class PlayerDirection(ConfigurableInput input, PlayerReader player)
{
    /// <summary>The game turns the character at 180° a second.</summary>
    public const float TURN_RADIANS_PER_SECOND = MathF.PI;

    /// <summary>A smaller difference is left as it is.</summary>
    public const float CLOSE_ENOUGH = 0.05f;

    public void SetDirection(float heading, CancellationToken token)
    {
        // The shorter way round: -π..π, positive is to the left.
        float diff = heading - player.Direction;
        while (diff > MathF.PI) diff -= MathF.Tau;
        while (diff < -MathF.PI) diff += MathF.Tau;
        if (MathF.Abs(diff) < CLOSE_ENOUGH)
            return;

        int ms = (int)(MathF.Abs(diff) / TURN_RADIANS_PER_SECOND * 1000);
        input.PressFixed(diff > 0 ? input.TurnLeftKey : input.TurnRightKey, ms, token);
    }
}
