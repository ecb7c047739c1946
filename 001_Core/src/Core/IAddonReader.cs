namespace Core;

/// <summary>Reads the addon's frames and feeds the readers.</summary>
public interface IAddonReader
{
    /// <summary>Raised on the reader's thread after a new addon frame was read.</summary>
    event Action? AddonDataChanged;

    string TargetName { get; }

    /// <summary>Forgets everything the queued readers collected, so the addon's resend fills a clean state.</summary>
    void FullReset();
}
