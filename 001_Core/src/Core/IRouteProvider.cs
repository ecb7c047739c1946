using System.Numerics;

namespace Core;

/// <summary>A goal that walks a route: the route it follows and where it heads next.</summary>
public interface IRouteProvider
{
    /// <summary>The route on the map, as map points; empty when it walks no map route.</summary>
    Vector3[] MapRoute();

    /// <summary>The route the walk follows now.</summary>
    Vector3[] PathingRoute();

    bool HasNext();

    /// <summary>The next point the walk heads to.</summary>
    Vector3 NextMapPoint();

    /// <summary>When the walk last moved.</summary>
    DateTime LastActive { get; }
}
