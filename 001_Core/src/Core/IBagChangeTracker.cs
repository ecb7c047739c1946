namespace Core;

/// <summary>Told of bag changes; <see cref="NoBagChangeTracker"/> is the one that ignores them.</summary>
public interface IBagChangeTracker;
