/*
 * A GOAP goal that walks the player to the current guide step's map position, either when the step
 * names a departure quest or after six seconds of combat on an active quest step. CanRun tracks
 * guide generation and the combat timer, and while running it keeps the goal alive only as long as
 * the step, map, deadline, movement progress and waypoint all still hold. OnEnter records the
 * destination and starts navigation, Update records movement progress, and OnExit sets a retry
 * delay and stops movement.
 */
using Core.GOAP;
using Game;
using Microsoft.Extensions.Logging;
using SharedLib;
using SharedLib.Extensions;
using System;
using System.Numerics;

namespace Core.Goals
{
    public sealed class LeaveQuestAreaGoal : GoapGoal
    {
        private readonly PlayerReader player;
        private readonly AddonBits bits;
        private readonly Navigation navigation;
        private readonly ConfigurableInput input;
        private readonly WorldMapAreaDB maps;
        private readonly Wait wait;
        private readonly ILogger<LeaveQuestAreaGoal> logger;

        /// <summary>
        /// consumed holds the departure quest already acted on, so the same quest does not trigger
        /// the goal again while the guide generation stays the same.
        /// </summary>
        private int consumed, generation, map;
        private bool running;
        private DateTime threatenedSince, retryAfter;
        private int departureStep;
        private Vector3 destination;
        private Vector3 lastPosition;
        private DateTime deadline, progressAt;

        public LeaveQuestAreaGoal(
            PlayerReader player,
            AddonBits bits,
            Navigation navigation,
            ConfigurableInput input,
            WorldMapAreaDB maps,
            Wait wait,
            ILogger<LeaveQuestAreaGoal> logger) : base("LeaveQuestAreaGoal")
        {
            this.player = player;
            this.bits = bits;
            this.navigation = navigation;
            this.input = input;
            this.maps = maps;
            this.wait = wait;
            this.logger = logger;

            AddPrecondition(GoapKey.isdead, false);
        }

        public override float Cost => 1f;

        public override bool CanRun()
        {
            // A new guide generation clears consumed, and if the goal was running, CanRun returns
            // false once so the old run ends.
            if (generation != GuideStep.Generation)
            {
                generation = GuideStep.Generation;
                consumed = 0;
                if (running) return false;
            }

            DateTime now = DateTime.UtcNow;
            // The threat timer counts only while in combat on a step flagged 'T' and not 'K', 'U'
            // or 'W'; any other state resets it.
            bool activeQuest = GuideStep.Has('T') && !GuideStep.Has('K') && !GuideStep.Has('U') && !GuideStep.Has('W');
            if (!bits.Combat() || !activeQuest) threatenedSince = default;
            else if (threatenedSince == default) threatenedSince = now;
            if (!GuideStep.Known || bits.Dead() || bits.OnTaxi() || player.HealthUnreadable || player.HealthPercent() < 35) return false;

            if (running)
            {
                // The run ends after the 25-second deadline, after 7 seconds without 2 yards of
                // movement, or once within 8 yards of the destination.
                return departureStep == GuideStep.Index && player.UIMapId.Value == map && DateTime.UtcNow < deadline
                    && (DateTime.UtcNow - progressAt).TotalSeconds < 7 && navigation.HasWaypoint() && DistanceTo(destination) > 8f;
            }

            bool departure = GuideStep.DepartureQuest > 0 && consumed != GuideStep.DepartureQuest;
            bool threatened = threatenedSince != default && (now - threatenedSince).TotalSeconds >= 6;
            // retryAfter, set by OnExit, blocks a restart for 10 seconds after any run.
            return now >= retryAfter && (departure || threatened)
                && player.GuideMapPos != Vector3.Zero && DistanceTo(player.GuideMapPos) > 12f;
        }

        private float DistanceTo(Vector3 point)
        {
            // Guide positions are map coordinates, so they are converted to world coordinates on
            // the current map before measuring the XY distance.
            Vector3 target = maps.ToWorld_FlipXY(player.UIMapId.Value, point);
            return player.WorldPos.WorldDistanceXYTo(ref target);
        }

        public override void OnEnter()
        {
            consumed = GuideStep.DepartureQuest;
            departureStep = GuideStep.Index;
            destination = player.GuideMapPos;
            map = player.UIMapId.Value;
            running = true;
            lastPosition = player.WorldPos;
            progressAt = DateTime.UtcNow;
            deadline = progressAt.AddSeconds(25);

            // A hostile target is cleared before leaving.
            if (bits.Target() && bits.Target_Hostile()) input.PressClearTarget();
            navigation.ResetStuckParameters();
            navigation.SetGuideDestination(destination);
            logger.LogInformation("Гайд: отхожу к точке шага {Step}, квест {Quest}, расстояние {Yards:F0} ярд",
                departureStep, consumed, DistanceTo(destination));
        }

        public override void Update()
        {
            Vector3 position = player.WorldPos;
            // progressAt moves only after at least 2 yards from the last recorded point, which
            // feeds the 7-second stall check in CanRun.
            if (lastPosition.WorldDistanceXYTo(ref position) >= 2f)
            {
                lastPosition = player.WorldPos;
                progressAt = DateTime.UtcNow;
            }
            navigation.Update();
            wait.Update();
        }

        public override void OnExit()
        {
            retryAfter = DateTime.UtcNow.AddSeconds(10);
            threatenedSince = default;
            running = false;
            navigation.Stop();
            navigation.StopMovement();
        }
    }
}
