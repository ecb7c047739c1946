namespace Core;

/// <summary>
/// No-op BagChange tracker.
/// </summary>
public class NoBagChangeTracker : IBagChangeTracker;
