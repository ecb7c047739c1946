/*
 * Counts pathing failures per waypoint, matching points by horizontal distance. The constructor
 * loads the list once. RecordFailure adds or bumps an entry and rewrites the whole file on each
 * call. Filter strips points whose count has reached FAILS_TO_DROP, unless that would leave too
 * short a route.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SharedLib.Extensions;

namespace Core;

// Waypoints of a route that pathing failed to reach. They are kept in a file beside the route,
// and once a point has failed often enough it is dropped from the route on later runs.
public sealed class UnreachableWaypoints
{
    public const string FILE_SUFFIX = ".unreachable.json";
    public const int FAILS_TO_DROP = 2;
    /// <summary>
    /// Points closer than this count as the same waypoint, so nearby failures share one counter.
    /// </summary>
    public const float MATCH_YARDS = 5f;
    public const int MIN_ROUTE_POINTS = 4;

    private readonly ILogger logger;
    private readonly string file;
    private readonly List<Entry> entries;

    public UnreachableWaypoints(ILogger logger, string routeFile)
    {
        this.logger = logger;
        file = routeFile + FILE_SUFFIX;
        entries = Load();
    }

    private List<Entry> Load()
    {
        try
        {
            // A file holding a JSON null deserializes to null, which also yields an empty list.
            if (File.Exists(file))
                return JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(file)) ?? new List<Entry>();
        }
        catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException)
        {
            // The unreadable file is left in place and is overwritten by the next Save.
            logger.LogWarning(e, "Unreachable waypoint list {File} is unreadable - starting empty", file);
        }
        return new List<Entry>();
    }

    private void Save()
    {
        try
        {
            File.WriteAllText(file, JsonConvert.SerializeObject(entries), new UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            logger.LogWarning(e, "Unable to save unreachable waypoint list {File}", file);
        }
    }

    private static bool Same(Entry e, Vector3 worldPoint)
    {
        // Entries store no height, so Z is set to zero for the comparison.
        Vector3 point = new(e.X, e.Y, 0f);
        return worldPoint.WorldDistanceXYTo(point) < MATCH_YARDS;
    }

    // Returns true once the point has failed often enough to be dropped.
    public bool RecordFailure(Vector3 worldPoint)
    {
        // Find takes the first matching entry, so a point near two entries only bumps one of them.
        Entry entry = entries.Find(e => Same(e, worldPoint));
        if (entry == null)
        {
            entry = new Entry { X = worldPoint.X, Y = worldPoint.Y };
            entries.Add(entry);
        }

        entry.Fails++;
        Save();
        // With FAILS_TO_DROP at 2, the first failure returns false and the second returns true.
        return entry.Fails >= FAILS_TO_DROP;
    }

    public Vector3[] Filter(Vector3[] worldRoute)
    {
        // Routes of four points or fewer are returned unchanged.
        if (entries.Count == 0 || worldRoute.Length <= MIN_ROUTE_POINTS)
            return worldRoute;

        List<Vector3> kept = new(worldRoute.Length);
        foreach (Vector3 p in worldRoute)
        {
            // An entry with a single failure keeps its point.
            if (!entries.Exists(e => e.Fails >= FAILS_TO_DROP && Same(e, p)))
                kept.Add(p);
        }

        // Example: a 6-point route losing 3 points would keep 3, below MIN_ROUTE_POINTS, so the
        // original route is returned.
        if (kept.Count == worldRoute.Length || kept.Count < MIN_ROUTE_POINTS)
            return worldRoute;

        logger.LogInformation("Route: {Dropped} unreachable waypoints dropped, {Left} left ({File})",
            worldRoute.Length - kept.Count, kept.Count, Path.GetFileName(file));

        return kept.ToArray();
    }

    public sealed class Entry
    {
        public float X { get; set; }
        public float Y { get; set; }
        public int Fails { get; set; }
    }
}
