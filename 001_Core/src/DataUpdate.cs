using System.Security.Cryptography;
using System.Text.Json;

namespace Core;

/// <summary>
/// what the shipped JSON is, and rules for how to update players' copies of it. user files are an overlay:
/// a file the player modified after its last update is never overwritten.
/// </summary>
public static class DataUpdate
{
	public const string ARCHIVE_FOLDER = "Json"; // lives under the shipped zip root
	public const string SHIPPED_FILE = ".tilt_shipped.json"; // sha of each file as last shipped
	public const string UPDATES_FOLDER = "_updates"; // the new version where a user edit was
	public const string BACKUP_FOLDER = "_backup"; // copy of a file unknown to the manifest before it was overwritten

	/// <summary>
	/// Updated includes the backed-up files, since those are overwritten too; files that already
	/// match the shipped version are counted nowhere.
	/// </summary>
	public readonly record struct Result(int Updated, int Kept, int BackedUp);

	/// <summary> Merges a shipped Json tree (staging root) into the out dir's Json tree. </summary>
	public static Result Apply(string stagingJson, string dataRoot, string version)
		=> Apply(stagingJson, dataRoot, version, null);

	/// <summary>
	/// <param name="changes">An accumulator when the updater stages the writes; null writes
	/// straight to the tree and the manifest.</param>
	/// </summary>
	internal static Result Apply(string stagingJson, string dataRoot, string version, UpdateFileChanges changes)
	{
		string manifestPath = Path.Join(dataRoot, SHIPPED_FILE);
		Dictionary<string, string> manifest = Load(manifestPath);
		int updated = 0, kept = 0, backedUp = 0;

		foreach (string file in Directory.EnumerateFiles(stagingJson, "*", SearchOption.AllDirectories))
		{
			// Forward slashes keep manifest keys the same whatever the host separator.
			string rel = Path.GetRelativePath(stagingJson, file).Replace('\\', '/');
			string target = Path.Join(dataRoot, rel);
			string shipped = Hash(file);

			if (File.Exists(target))
			{
				string current = Hash(target);
				if (current == shipped)
				{
					// unchanged by the user: refresh the manifest and move on
					manifest[rel] = shipped;
					continue;
				}

				// user-modified file
				if (manifest.TryGetValue(rel, out string? hadShipped) && hadShipped != current)
				{
					// edited since it was last shipped: their copy stays, the new version goes to the updates folder
					string updates = Path.Join(dataRoot, UPDATES_FOLDER, version, rel);
					Directory.CreateDirectory(Path.GetDirectoryName(updates)!);
					CopyFile(file, updates, ref changes);
					kept++;
					continue;
				}
				if (!manifest.ContainsKey(rel))
				{
					// absent from the manifest (lost, or written by an older tool):
					// keep their copy in the backup folder, then adopt the shipped one.
					string backup = Path.Join(dataRoot, BACKUP_FOLDER, version, rel);
					Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
					CopyFile(target, backup, ref changes);
					backedUp++;
				}
				// else: our file, the user didn't modify it
			}

			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			CopyFile(file, target, ref changes);
			manifest[rel] = shipped;
			updated++;
		}

		// leave user-authored additions and _updates/ alone: only the manifest tells us what we own
		string manifestJson = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
		// With an accumulator, the manifest write is staged like the file copies.
		if (changes == null)
			File.WriteAllText(manifestPath, manifestJson);
		else
			changes.WriteText(manifestPath, manifestJson);
		return new Result(updated, kept, backedUp);
	}

	/// <summary>
	/// A missing or unparseable manifest yields an empty one, so every existing file that differs
	/// from its shipped copy is backed up before being replaced.
	/// </summary>
	private static Dictionary<string, string> Load(string path)
	{
		try
		{
			if (File.Exists(path))
				return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
		}
		catch (JsonException) { /* fall through to a fresh manifest */ }
		return new Dictionary<string, string>();
	}

	private static string Hash(string path)
	{
		using var stream = File.OpenRead(path);
		// Lowercase hex, because manifest hashes are compared as exact strings.
		return Convert.ToHexStringLower(SHA256.HashData(stream));
	}

	private static void CopyFile(string source, string target, ref UpdateFileChanges changes)
	{
		if (changes == null)
			File.Copy(source, target, overwrite: true);
		else
			changes.Copy(source, target);
	}
}
