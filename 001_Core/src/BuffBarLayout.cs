using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Core;

public static class BuffBarLayout
{
    public readonly record struct Slot(int X, int Y, int Size, int Texture)
    {
        /// Rechteck der Zelle.
        public SixLabors.ImageSharp.Rectangle Rect => new(X, Y, Size, Size);
    }

    /// Rechteck + Schrittweite der Leiste (aus Slot 1 und 2 abgeleitet, sobald
    /// beide bekannt sind). Bleibt über Reconnect hinaus erhalten, bis eine
    /// neue, abweichende Wahrheit kommt.
    public sealed record Geometry(int X1, int Y, int Size, int Step);

    /// Sendezeile: "Start;End;X;Y;Size;Texture".
    public const char LINE = 'U';
    public const int MAX_SLOTS = 32;

    const int FIELDS = 6;

    public static BuffBarLayout.Geometry Row
    {
        get { using (sync.EnterScope()) return geometry; }
    }

    public static long Version
    {
        get { using (sync.EnterScope()) return version; }
    }

    public static DateTime Received
    {
        get { using (sync.EnterScope()) return received; }
    }

    public static bool Receive(string body)
    {
        var f = body.Split(';');
        // Exactly six fields are needed, so a line with extra separators is rejected.
        if (f.Length != FIELDS)
            return false;

        Span<int> n = stackalloc int[FIELDS];
        for (var i = 0; i < FIELDS; i++)
            if (!int.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out n[i]))
                return false;

        var start = n[0];
        var end = n[1];
        if (end < 0 || end > MAX_SLOTS || start < 0 || start > end)
            return false;

        using (sync.EnterScope())
        {
            // Stamped for every valid line, even one that changes nothing.
            received = DateTime.UtcNow;

            // End trägt die Anzahl aktiver Slots; eine Zeile mit Start 0
            // meldet nur die Anzahl.
            if (end != count)
            {
                count = end;
                // Version rises only on a real change, so readers can skip unchanged snapshots.
                version++;
            }

            if (start == 0)
                return true;

            var s = new Slot(n[2], n[3], n[4], n[5]);

            // Start is 1-based, and the range check above keeps start - 1 inside the array.
            if (slots[start - 1] != s)
            {
                slots[start - 1] = s;
                version++;
            }
        }

        return true;
    }

    /// Kopiert die aktiven Slots; fehlende Positionen ergänzt die Geometrie.
    /// Liefert die Anzahl.
    public static int Snapshot(Span<Slot> dest, out long ver)
    {
        // Nach dem Lock speichern: Dateizugriff gehört nicht in die kritische
        // Sektion.
        Geometry? persist = null;
        int count;

        using (sync.EnterScope())
        {
            ver = version;
            // Clipped so a short destination is never overrun.
            count = Math.Min(BuffBarLayout.count, dest.Length);
            slots.AsSpan(0, count).CopyTo(dest);

            // Leiste absteigend ab Slot 1: fertige Geometrie liegt jetzt vor.
            if (count >= 2
                && dest[0].Size > 0 && dest[1].Size == dest[0].Size
                && dest[1].Y == dest[0].Y && dest[0].X > dest[1].X)
            {
                var g = new Geometry(dest[0].X, dest[0].Y, dest[0].Size, dest[0].X - dest[1].X);
                if (g != geometry)
                {
                    geometry = g;
                    persist = g;
                }
            }

            // Slots ohne Größe: ihre Platzierung folgt dem Raster aus
            // Slots 1-2, dasselbe das die Geometrie trägt.
            for (var i = 0; i < count; i++)
                if (dest[i].Size <= 0 && geometry is { } g)
                    dest[i] = new Slot(
                        g.X1 - (i % PER_ROW) * g.Step,
                        g.Y + (i / PER_ROW) * g.Step,
                        g.Size, dest[i].Texture);
        }

        if (persist != null)
            SaveGeometry(persist);
        return count;
    }

    // Geometrie über Client-Neustarts: die erste Positionszeile kommt oft lange
    // nach Login, während der Overlay lange vorher die Größe braucht.
    public const string GEOMETRY_FILE = "buffbar_geometry.json";

    /// Slots pro Reihe vor dem nächsten Reihenumbruch.
    public const int PER_ROW = 8;

    public const int UNKNOWN = -1;

    static readonly Lock sync = new();
    static readonly Slot[] slots = new Slot[MAX_SLOTS];

    /// <summary>
    /// Loaded once when the type is initialised, so a size is known before the first position line.
    /// </summary>
    static Geometry? geometry = LoadGeometry();

    // Anzahl aktiver Slots; nur die ersten count sind belegt.
    static int count;
    static long version;
    static DateTime received;

    static Geometry? LoadGeometry()
    {
        try
        {
            return File.Exists(GEOMETRY_FILE)
                ? JsonSerializer.Deserialize<Geometry>(File.ReadAllText(GEOMETRY_FILE))
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null; // beschädigt -> neu ableiten
        }
    }

    static void SaveGeometry(Geometry g)
    {
        // A failed write is dropped and only retried when the geometry changes again.
        try { File.WriteAllText(GEOMETRY_FILE, JsonSerializer.Serialize(g)); }
        catch (IOException)
        {
        }
    }

}
