using System.Net.Http;
using System.Text.Json;

namespace PPather.Data;

/// <summary>Draws paths and points in an external path viewer over HTTP.</summary>
public interface IPathVizualizer
{
    HttpClient Client { get; }
    JsonSerializerOptions Options { get; }
    ValueTask DrawLines(List<LineArgs> lineArgs);
    ValueTask DrawSphere(SphereArgs args);
}

/// <summary>A polyline to draw.</summary>
public sealed class LineArgs;

/// <summary>A marker to draw.</summary>
public sealed class SphereArgs;
