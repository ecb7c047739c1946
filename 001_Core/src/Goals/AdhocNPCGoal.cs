namespace Core.Goals;

/// <summary>Walking up to a creature: the turn that faces it.</summary>
public static class AdhocNPCGoal
{
    /// <summary>
    /// The shorter turn from <paramref name="currentDirection"/> to <paramref name="desiredHeading"/>
    /// (radians; the facing grows when turning left) and how long to hold the turn key for it.
    /// </summary>
    public static (bool turnLeft, int turnMs) TurnToward(float currentDirection, float desiredHeading)
    {
        float diff = (desiredHeading - currentDirection) % MathF.Tau;
        if (diff > MathF.PI) diff -= MathF.Tau;
        else if (diff < -MathF.PI) diff += MathF.Tau;
        if (MathF.Abs(diff) < PlayerDirection.CLOSE_ENOUGH) return (false, 0);
        return (diff > 0, (int)(MathF.Abs(diff) / PlayerDirection.TURN_RADIANS_PER_SECOND * 1000));
    }
}
