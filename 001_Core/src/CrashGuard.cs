using System.Diagnostics;
using System.Text.Json;

namespace Core;

public static class CrashGuard
{
	public const int MAX_STARTS = 3;
	public const int WINDOW_MINUTES = 10;
	public const int KEEP_STARTS = 10;
	public const string STARTS_FILE = "starts.json";
	public const string BROKEN_SUFFIX = ".broken.exe";
	private static string StartsPath => Path.Combine(AppContext.BaseDirectory, STARTS_FILE);

	/// <summary>
	/// Returns true only when the previous build was moved into place and launched with this
	/// process id after --wait-pid; false means carry on booting.
	/// </summary>
	public static bool TryRollback()
	{
		string? self = Environment.ProcessPath;
		if (self == null || !self.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false; // debug/test run

		var now = DateTime.UtcNow;
		// Only starts inside the window count, this one included. Starts at minutes 0, 4 and 9
		// give three entries, so the third start rolls back.
		var starts = ReadStarts().Where(t => now - t < TimeSpan.FromMinutes(WINDOW_MINUTES)).Append(now).TakeLast(KEEP_STARTS).ToArray();
		// A failed write leaves this start out of the next run's count.
		try { WriteStarts(starts); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* intentionally empty */ }       // can't record

		if (starts.Length < MAX_STARTS) return false;                // still settling
		// app.exe gives app.old.exe; the .exe suffix was checked above.
		string prev = Path.ChangeExtension(self, null) + ".old.exe";
		if (!File.Exists(prev)) return false;                        // nothing to roll back to

		try
		{
			string broken = Path.ChangeExtension(self, null) + BROKEN_SUFFIX;
			// File.Move throws if the target exists, so an earlier broken copy is removed first.
			File.Delete(broken);
			File.Move(self, broken);                                 // running exe: can be renamed, not overwritten
			File.Move(prev, self);                                   // self is free now; place previous build
			MarkHealthy();                                           // clean slate for the restored build

			Process.Start(new ProcessStartInfo(self, "--wait-pid " + Environment.ProcessId)
			{
				UseShellExecute = false,
				WorkingDirectory = AppContext.BaseDirectory,
			});
			return true;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			return false; // couldn't swap; just boot normally and let the user deal with it
		}
	}

	/// <summary> Clears the start history. Call after the app has proven itself stable. </summary>
	public static void MarkHealthy()
	{
		try { File.Delete(StartsPath); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* intentionally empty */ }       // best effort
	}

	private static DateTime[] ReadStarts()
	{
		try
		{
			if (!File.Exists(StartsPath)) { return Array.Empty<DateTime>(); }
			return JsonSerializer.Deserialize<DateTime[]>(File.ReadAllText(StartsPath)) ?? [];
		}
		catch (Exception e) when (e is IOException or JsonException) { return Array.Empty<DateTime>(); }                 // corrupt or unreadable: start fresh
	}

	private static void WriteStarts(DateTime[] starts)
		=> File.WriteAllText(StartsPath, JsonSerializer.Serialize(starts));
}
