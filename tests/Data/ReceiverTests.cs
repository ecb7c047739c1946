using Core;
using Xunit;

namespace Tests.Data;

/// <summary>The add-on's text lines reach these static receivers; their readers answer from them.</summary>
[Collection("Static")]
public class ReceiverTests
{
    [Fact]
    public void BuffBarLayout_takes_slot_lines_and_fills_sizeless_slots_from_the_row_geometry()
    {
        var cwd = Environment.CurrentDirectory;
        // Receive writes GEOMETRY_FILE relative to the working directory. The test runs in a
        // scratch folder and restores the directory afterwards.
        Environment.CurrentDirectory = TestData.Scratch();
        try
        {
            // Fields are slot index, slot count, x, y, size and texture id.
            Assert.True(BuffBarLayout.Receive("0;3;0;0;0;0"));
            Assert.True(BuffBarLayout.Receive("1;3;500;20;30;136078"));
            Assert.True(BuffBarLayout.Receive("2;3;468;20;30;135932"));
            Assert.True(BuffBarLayout.Receive("3;3;0;0;0;135987"));
            long before = BuffBarLayout.Version;
            Assert.True(BuffBarLayout.Receive("3;3;0;0;0;135987"));
            // An identical line is accepted but leaves Version unchanged.
            Assert.Equal(before, BuffBarLayout.Version);

            var slots = new BuffBarLayout.Slot[BuffBarLayout.MAX_SLOTS];
            // Fills the caller's array and returns the slot count along with the version it read.
            Assert.Equal(3, BuffBarLayout.Snapshot(slots, out long version));

            Assert.Equal(before, version);
            Assert.Equal(new BuffBarLayout.Geometry(500, 20, 30, 32), BuffBarLayout.Row);
            // Slots 1 and 2 are 32 px apart (500 - 468), which gives row (500, 20, 30, 32).
            // Sizeless slot 3 goes to 500 - 2 * 32 = 436.
            Assert.Equal(new BuffBarLayout.Slot(436, 20, 30, 135987), slots[2]);
            Assert.True(File.Exists(BuffBarLayout.GEOMETRY_FILE));
            // Lines with a wrong field count, numbers or range are refused.
            Assert.False(BuffBarLayout.Receive("1;3;500;20;30"));
            Assert.False(BuffBarLayout.Receive("1;3;500;20;30;x"));
            // Index 4 lies past a count of 3, and a count of 33 is refused too.
            Assert.False(BuffBarLayout.Receive("4;3;0;0;0;0"));
            Assert.False(BuffBarLayout.Receive("1;33;0;0;0;0"));
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
        }
    }

    [Fact]
    public void ForeCastCue_takes_the_advised_button_and_how_to_press_it()
    {
        // R asks for button 3 to be pressed now, so PressNow is 3.
        ForeCastCue.Receive("F 3|R");
        Assert.Equal(3, ForeCastCue.PressNow);
        Assert.True(ForeCastCue.HasTimelyDecision && ForeCastCue.Present && ForeCastCue.Installed);
        Assert.Equal("/click ForeCastClick3 LeftButton 1", ForeCastCue.ClickCommand(3));
        // Older than STALE_MS the decision is no longer timely.
        Assert.False(ForeCastCue.HasTimelyDecisionAt(DateTime.UtcNow.AddMilliseconds(ForeCastCue.STALE_MS + 100)));

        // Waiting, embedded in chat, with a known key.
        ForeCastCue.Receive("F 4|W|K");
        // W is a wait: the decision is timely but there is nothing to press.
        Assert.Equal(0, ForeCastCue.PressNow);
        Assert.True(ForeCastCue.HasTimelyDecision && ForeCastCue.KeyBound);
        Assert.Equal("/click TILTRotationClick4 LeftButton 1", ForeCastCue.ClickCommand(4));

        // A malformed line clears the decision and the key flag.
        ForeCastCue.Receive("F 13|R|K");
        Assert.False(ForeCastCue.HasTimelyDecision || ForeCastCue.KeyBound);
        ForeCastCue.Receive("F 5|R");
        ForeCastCue.Receive("F |R");
        // Whatever "F 5|R" set, a line with no button leaves PressNow at 0.
        Assert.Equal(0, ForeCastCue.PressNow);
    }

    [Fact]
    public void BattlegroundState_takes_status_lines_and_refuses_unknown_ones()
    {
        // Status, then flags. Here both InPvp and Preparation come out true.
        Assert.True(BattlegroundState.Receive("B active|1|1"));
        Assert.Equal(BattlegroundState.Status.Active, BattlegroundState.Current);
        Assert.Equal(BattlegroundState.Status.Active, BattlegroundState.Held);
        Assert.True(BattlegroundState.InPvp && BattlegroundState.Preparation);

        Assert.False(BattlegroundState.Receive("B bogus|0"));
        Assert.False(BattlegroundState.Receive("B queued"));
        // A refused line, whether an unknown status or too few fields, leaves Current untouched.
        Assert.Equal(BattlegroundState.Status.Active, BattlegroundState.Current);

        // The bare payload is taken too; a missing third field clears the preparation flag.
        Assert.True(BattlegroundState.Receive("none|0"));
        Assert.Equal(BattlegroundState.Status.None, BattlegroundState.Recent);
        Assert.True(BattlegroundState.Idle);
        Assert.False(BattlegroundState.InPvp || BattlegroundState.Preparation);
    }

    [Fact]
    public void GuideMobs_takes_names_and_the_live_target()
    {
        // Static state. Clearing first keeps the result independent of test order, and the Static
        // collection keeps these tests from running in parallel.
        GuideMobs.Clear();
        Assert.False(GuideMobs.Known);

        // Of five entries only Young Wolf and Mottled Boar survive. After reversing, Mottled Boar
        // comes first.
        GuideMobs.Receive("M Young Wolf|Kobold 2|Timber Wolf;x| |Mottled Boar");
        // Malformed entries dropped, farthest-first order reversed, names translated.
        Assert.Equal(["Пятнистый вепрь", "Молодой волк"], GuideMobs.Names);
        // A corrupted record that leaves nothing keeps the list.
        GuideMobs.Receive("M \uFFFDxx");
        Assert.Equal(2, GuideMobs.Names.Length);

        // The second field is dropped: Near keeps only the name.
        GuideMobs.Receive("N Timber Wolf|12");
        Assert.Equal("Timber Wolf", GuideMobs.Near);
        Assert.True(GuideMobs.NearSupported);
        GuideMobs.Receive("N ");
        Assert.Null(GuideMobs.Near);

        GuideMobs.Clear();
        Assert.Empty(GuideMobs.Names);
    }
}
