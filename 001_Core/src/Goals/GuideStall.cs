namespace Core.Goals;

/// <summary>Why a guide step stopped progressing (<see cref="GuideStallPolicy.Classify"/>).</summary>
public enum GuideStallReason
{
    NoGuideState,
    InsufficientMoney,
    NothingToTrain,
    WaitingForRespawn,
    ObjectiveNotProgressing,
}

/// <summary>Whether a stalled step may be skipped.</summary>
public enum GuideSkip
{
    None,
    Optional,
}

/// <summary>What the trainer check found for the step.</summary>
public enum GuideTrainerVerdict
{
    None,
    NoMoney,
    NoMatch,
}
