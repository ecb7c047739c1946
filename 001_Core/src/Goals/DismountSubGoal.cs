/*
 * A planner goal with cost 0.5 that applies only while mounted and sets the not-mounted state;
 * each Update asks the mount handler to dismount.
 */
using Core.GOAP;

namespace Core.Goals
{
    public sealed class DismountSubGoal : GoapGoal
    {
        private readonly IMountHandler mountHandler;

        public override float Cost => 0.5f;

        public DismountSubGoal(IMountHandler mountHandler) : base("DismountSubGoal")
        {
            this.mountHandler = mountHandler;
            AddPrecondition(GoapKey.ismounted, true);
            AddEffect(GoapKey.ismounted, false);
        }

        public override void Update() => mountHandler.Dismount();
    }
}
