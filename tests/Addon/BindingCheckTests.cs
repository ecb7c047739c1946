using Core;
using SharedLib;
using Xunit;

namespace Tests.Addon;

/// <summary>
/// These tests set the static GameBindingsFile.GameFolder, so they share the "Static" collection
/// and do not run alongside its other members.
/// </summary>
[Collection("Static")]
public sealed class BindingCheckTests
{
    [Fact]
    public void MissingListsWhatTheBindingsReaderLacks()
    {
        using AddonFixture f = new();
        // With an empty game folder, the check rests on the addon's cells alone.
        GameBindingsFile.GameFolder = () => string.Empty;
        // No bindings frame has been read yet, so Missing gives null rather than a list.
        Assert.Null(BindingCheck.Missing(f.Bindings, "", "TILT", petClass: false));

        // A binding cell packs the id from bit 16 up, the modifier in bits 8 to 15 and the key in
        // the low byte.
        f.Next().Paint(AddonCells.BINDING_COUNT, 2)
            .Paint(AddonCells.BINDING, (int)BindingID.INTERACTTARGET << 16 | (int)ModifierKey.Alt << 8 | (int)ConsoleKey.Home);
        f.Reader.Update();
        // Still null: the count cell announced 2 bindings and only one has arrived.
        Assert.Null(BindingCheck.Missing(f.Bindings, "", "TILT", petClass: false));
        f.Next().Paint(AddonCells.BINDING, (int)BindingID.MULTIACTIONBAR1BUTTON1 << 16 | 1 << 15 | (int)ConsoleKey.F1);
        f.Reader.Update();

        List<BindingCheck.Need> missing = BindingCheck.Missing(f.Bindings, "", "TILT", petClass: false)!;

        // Each of the two bindings read takes exactly one entry off the required list.
        Assert.Equal(BindingCheck.Required("", "TILT", false).Count - 2, missing.Count);
        Assert.DoesNotContain(missing, n => n.Id is BindingID.INTERACTTARGET or BindingID.MULTIACTIONBAR1BUTTON1);
        Assert.Contains(missing, n => n.Id == BindingID.CUSTOM_FLUSH);
    }

    [Fact]
    public void BindingsFileCoversAndCustomInteractKeyMustMatch()
    {
        using AddonFixture f = new();
        // The bindings file is looked for under WTF/Account/<account> of the game folder.
        string account = Path.Join(f.Folder, "WTF", "Account", "ACC");
        Directory.CreateDirectory(account);
        File.WriteAllLines(Path.Join(account, GameBindingsFile.FILE_NAME),
            ["bind SHIFT-PAGEDOWN CLICK TILTMacro:flush", "bind F2 MULTIACTIONBAR1BUTTON2"]);
        GameBindingsFile.GameFolder = () => f.Folder;
        try
        {
            f.Next().Paint(AddonCells.BINDING_COUNT, 1)
                .Paint(AddonCells.BINDING, (int)BindingID.INTERACTTARGET << 16 | (int)ModifierKey.Alt << 8 | (int)ConsoleKey.Home);
            f.Reader.Update();

            // Flush and button 2 are bound only in the file, not in the addon's cells, yet they
            // count as covered.
            List<BindingCheck.Need> missing = BindingCheck.Missing(f.Bindings, "Ctrl+F", "TILT", petClass: false)!;

            Assert.DoesNotContain(missing, n => n.Id is BindingID.CUSTOM_FLUSH or BindingID.MULTIACTIONBAR1BUTTON2);
            // Interact is bound, but to Alt+Home, not to the Ctrl+F the bot was told.
            Assert.Contains(missing, n => n.Id == BindingID.INTERACTTARGET && n.WowKey == "CTRL-F");
            Assert.DoesNotContain(BindingCheck.Missing(f.Bindings, "Alt+Home", "TILT", false)!, n => n.Id == BindingID.INTERACTTARGET);
        }
        finally
        {
            // The static is reset so later tests in the collection see no game folder.
            GameBindingsFile.GameFolder = () => string.Empty;
        }
    }
}
