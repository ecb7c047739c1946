namespace Core.GOAP;

/// <summary>An event the agent hands to every goal that listens (<see cref="IGoapEventListener"/>).</summary>
public class GoapEventArgs : EventArgs
{
}

/// <summary>The goal may carry on with what it was doing.</summary>
public sealed class ResumeEvent : GoapEventArgs
{
}

/// <summary>The goal's work is cut short: the bot stops while it runs.</summary>
public sealed class AbortEvent : GoapEventArgs
{
}

public interface IGoapEventListener
{
    void OnGoapEvent(GoapEventArgs e);
}
