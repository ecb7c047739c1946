using Core.GOAP;

namespace Core;

/// <summary>What the pages, the hotkeys and the goals talk to: the loaded profile and the bot's run state.</summary>
public interface IBotController
{
    bool IsBotActive { get; }
    ClassConfiguration? ClassConfig { get; }
    string? SelectedClassFilename { get; }

    /// <summary>The agent of the current (or last) run; null before the first start.</summary>
    GoapAgent? GoapAgent { get; }

    event Action? ProfileLoaded;
    event Action? StatusChanged;

    /// <summary>Reads a profile from the class folder and makes it current; a running bot stops.</summary>
    void LoadClassProfile(string filename);

    /// <summary>Starts a stopped bot and stops a running one; safe to call from any thread.</summary>
    void ToggleBotStatus(bool showNotification);

    void MinimapNodeFound();

    /// <summary>Gives the game back the settings the bot switched for its run.</summary>
    void RestoreGameSettings();

    /// <summary>Puts the bot's own fishing macro on a free action bar slot, for a Fishing action without a key.</summary>
    void RequestSpellPlacement();
}
