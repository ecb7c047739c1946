using System.Globalization;

namespace Core;

// An update can overwrite several files before the last one fails. Every copy and delete
// goes through here, recorded as "where it was, and where its old contents now live" (a null
// backup means the file did not exist before), so a failed update can be taken back.
internal sealed class UpdateFileChanges
{
    private string _backupDirectory;
    private readonly Stack<(string Target, string? Backup)> _changes;

    public UpdateFileChanges(string backupDirectory)
    {
        _backupDirectory = backupDirectory;
        _changes = new Stack<(string Target, string? Backup)>();
    }

    public void Copy(string source, string target)
    {
        Remember(target);
        // Folders created here are not recorded, so they remain after a rollback.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        File.Copy(source, target, overwrite: true);
    }

    public void WriteText(string target, string text)
    {
        Remember(target);
        File.WriteAllText(target, text);
    }

    public void Delete(string target)
    {
        Remember(target);
        File.Delete(target);
    }

    /// <summary>
    /// Runs before each change so the backup holds the old contents. If the backup copy throws,
    /// nothing is pushed and the target is untouched.
    /// </summary>
    private void Remember(string target)
    {
        string? backup = null;
        if (File.Exists(target))
        {
            Directory.CreateDirectory(_backupDirectory);
            // Named by stack depth (0, 1, 2...), so changing the same target twice keeps two
            // separate backups.
            backup = Path.Combine(_backupDirectory, _changes.Count.ToString(CultureInfo.InvariantCulture));
            File.Copy(target, backup);
        }

        _changes.Push((target, backup));
    }

    // Undoes newest-first, the reverse of the order the changes were made in, so the oldest original
    // version is what is left behind. Undoes every change it can and returns the rest, so one
    // file that cannot be written back does not leave the others half patched.
    public List<Exception> Rollback()
    {
        var failures = new List<Exception>();
        while (_changes.TryPop(out (string Target, string? Backup) change))
        {
            try
            {
                if (change.Backup is null)
                    File.Delete(change.Target);
                else
                    File.Copy(change.Backup, change.Target, overwrite: true);
            }
            catch (Exception first) when (first is IOException or UnauthorizedAccessException)
            {
                failures.Add(new IOException($"Could not restore {change.Target} (backup: {change.Backup})", first));
            }
        }

        return failures;
    }
}
