/*
 * Implements IPathVizualizer as a drawer that draws nothing. Both draw calls complete at once,
 * Dispose has nothing to release, and its client members cannot be used.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using PPather.Data;

namespace Core;

internal sealed class NoPathVisualizer : IPathVizualizer, IDisposable
{
    /// <summary>
    /// Reading Client or Options throws NotSupportedException, so callers must not depend on them.
    /// </summary>
    public HttpClient Client => throw new NotSupportedException();

    public JsonSerializerOptions Options => throw new NotSupportedException();

    public void Dispose() { }

    public ValueTask DrawLines(List<LineArgs> lineArgs)
    {
        return ValueTask.CompletedTask;
    }

    public ValueTask DrawSphere(SphereArgs args)
    {
        return ValueTask.CompletedTask;
    }
}
