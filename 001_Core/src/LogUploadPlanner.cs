namespace Core;

// Started live logging on an old WoW client: it closed all its log files and
// reopened them, so the first tick of a session re-reads every file from zero
// while the server still holds each one at its old length. Sending all of that
// in one tick would mean gigabytes at once.

public static class LogUploadPlanner
{
    public const int CHUNK_BYTES = 512 * 1024;
    public const int MAX_BYTES_PER_TICK = 2 * 1024 * 1024;

    public readonly record struct FileSize(string Name, long Length, long Uploaded);

    // Skipped deliberately: anything bigger than this is not treated as a log.
    private const long MAX_FILE_BYTES = 32L * 1024 * 1024;

    public readonly record struct Chunk(string Name, long Offset, int Length);

    public static List<Chunk> Plan(IReadOnlyList<FileSize> files)
    {
        var chunks = new List<Chunk>();
        long budget = MAX_BYTES_PER_TICK;

        foreach (FileSize file in files)
        {
            if (file.Length <= 0 || file.Length > MAX_FILE_BYTES)
                continue;

            // An Uploaded value outside 0..Length means the server's copy does not match this
            // file, so it is resent from zero.
            long offset = file.Uploaded <= file.Length && file.Uploaded >= 0
                ? file.Uploaded
                : 0;

            while (offset < file.Length && budget > 0)
            {
                // Never more than CHUNK_BYTES, so the int cast cannot overflow. Example: a 5 MiB
                // file from zero gives four 512 KiB chunks and uses the whole budget.
                int length = (int)Math.Min(CHUNK_BYTES, Math.Min(file.Length - offset, budget));
                if (length <= 0)
                    break;

                chunks.Add(new Chunk(file.Name, offset, length));
                offset += length;
                budget -= length;
            }

            // The budget is shared by all files, so later files wait for the next tick.
            if (budget <= 0)
                break;
        }

        return chunks;
    }
}
