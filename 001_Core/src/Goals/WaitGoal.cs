/*
 * A goal with a fixed cost of 21 that logs when entered and, on every update, hands its work to
 * the Wait instance it was given.
 */
using Microsoft.Extensions.Logging;

namespace Core.Goals;

public sealed class WaitGoal : GoapGoal
{
    private readonly ILogger<WaitGoal> logger;
    private readonly Wait wait;

    public override float Cost => 21f;

    public WaitGoal(ILogger<WaitGoal> logger, Wait wait) : base(nameof(WaitGoal))
    {
        this.logger = logger;
        this.wait = wait;
    }

    public override void OnEnter() => logger.LogInformation("...");

    public override void Update() => wait.Update();
}
