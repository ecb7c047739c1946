using Core;
using SharedLib;
using Xunit;

namespace Tests.Addon;

/// <summary>
/// The working directory and the readers' static state are process-wide. One xUnit collection keeps
/// these tests from running in parallel.
/// </summary>
[Collection("Static")]
public sealed class AddonReaderTests
{
    [Fact]
    public void PaintedFrameFillsTheReadersAndRaisesDataChanged()
    {
        using AddonFixture f = new();
        int changed = 0;
        f.Reader.AddonDataChanged += () => changed++;

        // Packed cells, as the asserts below read them. RACE_CLASS is race << 8 | class, and Gnome
        // gives Alliance. Money is high × 1,000,000 + low, so 1 and 234,567 give 1,234,567. MAP_X
        // 45,500 gives 45.5. WORLD_X is taken from WORLD_OFFSET in hundredths, so OFFSET - 123,450
        // gives -1234.5. BITS 0b11 sets combat and target. BAG 16 << 8 means bag 0 with 16 slots,
        // and one item leaves 15 free. ACTION_CAST 3 << 17 | 2500 gives slot 3 and 2500 ms, read
        // back at zero-based index 2. The low nibble of TALENT, 2, is the rank.
        f.Next()
            .Paint(AddonCells.LEVEL, 12)
            .Paint(AddonCells.RACE_CLASS, (int)UnitRace.Gnome << 8 | (int)UnitClass.Mage)
            .Paint(AddonCells.HEALTH, 50).Paint(AddonCells.HEALTH_MAX, 200)
            .Paint(AddonCells.MONEY_HIGH, 1).Paint(AddonCells.MONEY_LOW, 234_567)
            .Paint(AddonCells.MAP_X, 45_500).Paint(AddonCells.UI_MAP_ID, 1411).Paint(AddonCells.WORLD_X, AddonCells.WORLD_OFFSET - 123_450)
            .Paint(AddonCells.BITS, 0b11)
            .PaintText(AddonCells.TARGET_NAME, AddonCells.TARGET_NAME_CELLS, "Кабан")
            .Paint(AddonCells.BAG, 0 << 16 | 16 << 8).Paint(AddonCells.BAG_SLOT, 0 << 16 | 3 << 8 | 5).Paint(AddonCells.BAG_SLOT_ITEM, 2589)
            .Paint(AddonCells.EQUIP_SLOT, (int)InventorySlotId.MainHand).Paint(AddonCells.EQUIP_ITEM, 6256)
            .Paint(AddonCells.SPELLBOOK_COUNT, 1).Paint(AddonCells.SPELLBOOK_SPELL, 133)
            .Paint(AddonCells.TALENT, 1 << 12 | 1 << 8 | 1 << 4 | 2).Paint(AddonCells.TALENT_COUNT, 7)
            .Paint(AddonCells.ACTION_SLOT, 3).Paint(AddonCells.ACTION_TEXTURE, 135808)
            .Paint(AddonCells.ACTION_CAST, 3 << 17 | 2500)
            .Paint(AddonCells.ACTION_COST, 3 << 8 | 1 << 4 | (int)PowerType.Mana).Paint(AddonCells.ACTION_COST_VALUE, 30)
            .Paint(AddonCells.GOSSIP, 1)
            .Paint(AddonCells.MINIMAP, 140 << 12 | 3 << 8 | 6 << 4 | 1)
            .Paint(AddonCells.BINDING, (int)BindingID.INTERACTTARGET << 16 | (int)ModifierKey.Alt << 8 | (int)ConsoleKey.Home)
            .Paint(AddonCells.BINDING_COUNT, 1);

        // A new frame number with a good control cell is accepted, and the readers raise
        // AddonDataChanged once.
        Assert.True(f.Reader.Update());

        Assert.Equal(1, changed);
        Assert.Equal(12, f.Player.Level.Value);
        Assert.Equal((UnitClass.Mage, Faction.Alliance), (f.Player.Class, f.Player.Faction));
        Assert.Equal(25, f.Player.HealthPercent());
        Assert.Equal(1_234_567, f.Player.Money.Value);
        Assert.Equal(45.5f, f.Player.MapPos.X);
        Assert.Equal("Durotar", f.Player.WorldMapArea.AreaName);
        Assert.Equal(-1234.5f, f.Player.WorldPos.X);
        Assert.True(f.Bits.Combat() && f.Bits.Target() && !f.Bits.Dead());
        Assert.Equal("Кабан", f.Reader.TargetName);
        BagItem linen = Assert.Single(f.Bags.BagItems);
        Assert.Equal((0, 3, 5, "Linen Cloth"), (linen.Bag, linen.Slot, linen.Count, linen.Item.Name));
        Assert.Equal((16, 15), (f.Bags.SlotCount, f.Bags.Bags[0].FreeSlot));
        Assert.Equal("Fishing Pole", f.Equipment.Items[(int)InventorySlotId.MainHand].Name);
        Assert.True(f.SpellBook.AllRanksReceived);
        Assert.Equal(12592, f.Talents.Spells.Single().Value);
        Assert.Equal((2, 7), (f.Talents.Talents.Single().Value.CurrentRank, f.Talents.ExpectedCount));
        Assert.True(f.Textures.TryGetTexture(3, out int texture) && texture == 135808);
        Assert.Equal(2500, f.CastTimes.GetBySlotIndex(2));
        Assert.Equal(new ActionBarCost(PowerType.Mana, 30), f.Costs.Costs[2 * ActionBarCostReader.COSTS_PER_SLOT + 1]);
        Assert.True(f.Gossip.AuctionSelling());
        Assert.Equal(new global::Game.MinimapSettings(140, 3, 6, true), f.Screen.MinimapSettings);
        Assert.Equal((ConsoleKey.Home, ModifierKey.Alt), f.Bindings.Bindings[BindingID.INTERACTTARGET]);
    }

    [Fact]
    public void FrameWithWrongControlColourIsRefused()
    {
        using AddonFixture f = new();
        f.Next().Paint(AddonCells.LEVEL, 10);
        Assert.True(f.Reader.Update());

        // Only the control colour is wrong, so the whole frame is refused and the level stays 10.
        f.Next().Paint(AddonCells.LEVEL, 11).Paint(AddonCells.CONTROL, 0x102030);

        Assert.False(f.Reader.Update());
        Assert.Equal(10, f.Player.Level.Value);
        ColorCalibration.State health = ColorCalibration.Health();
        Assert.Equal((0x10, 0x20, 0x30), health.SeenLast);
        // One refused frame after a good one does not yet mark the health check as failing.
        Assert.True(health.Active && health.EverOk && !health.Failing);
    }

    [Fact]
    public void SameFrameAgainChangesNothingUntilFullReset()
    {
        using AddonFixture f = new();
        int changed = 0;
        f.Reader.AddonDataChanged += () => changed++;
        f.Next().Paint(AddonCells.SPELLBOOK_COUNT, 2).Paint(AddonCells.SPELLBOOK_SPELL, 133);
        f.Reader.Update();

        // The screen shows the same addon frame again: stale, nothing is raised.
        Assert.False(f.Reader.Update());
        Assert.Equal(1, changed);

        // The queued cells accumulate over frames.
        f.Next().Paint(AddonCells.SPELLBOOK_SPELL, 116);
        f.Reader.Update();
        // Spell ids queued over frames accumulate, in arrival order.
        Assert.Equal([133, 116], f.SpellBook.SpellIds);

        f.Reader.FullReset();
        Assert.Equal(0, f.SpellBook.Count);
        // After the reset the addon's resend fills the book again, even on the frame last seen.
        Assert.True(f.Reader.Update());
        Assert.Equal([116], f.SpellBook.SpellIds);
    }

    [Fact]
    public void ColourTableCorrectsAShiftingScreen()
    {
        // The screen adds 4 to every channel; the calibrated table takes it off again.
        byte[] back = [.. Enumerable.Range(0, 256).Select(o => (byte)(o < 4 ? o + 252 : o - 4))];
        using AddonFixture f = new(new ColorLut(back, back, back));
        f.Screen.Shift = 4;
        f.Screen.Paint(AddonCells.CONTROL, PaintedScreen.Control());
        // 0x0A0B0C uses all three channels, so the correction of each channel is checked.
        f.Next().Paint(AddonCells.LEVEL, 0x0A0B0C);

        Assert.True(f.Reader.Update());
        Assert.Equal(0x0A0B0C, f.Player.Level.Value);

        // Without the table the control cell is off and the frame is refused.
        PaintedScreen.WriteConfig();
        using AddonFixture plain = new();
        plain.Screen.Shift = 4;
        plain.Screen.Paint(AddonCells.CONTROL, PaintedScreen.Control());
        plain.Next();
        Assert.False(plain.Reader.Update());
    }

    [Fact]
    public void DescribeLutTellsExactShiftedAndMergedTables()
    {
        // Every value moves up by one and 255 wraps to 0. All 256 outputs stay distinct, so the
        // table is exact.
        byte[] shifted = [.. Enumerable.Range(0, 256).Select(o => (byte)((o + 1) % 256))];
        // Each pair 2k and 2k+1 shares one output: 128 distinct values, so the table is lossy.
        byte[] merged = [.. Enumerable.Range(0, 256).Select(o => (byte)(o | 1))];

        Assert.Contains("без искажений", FrameConfigurator.DescribeLut(ColorLut.Identity));
        ColorLut shift = new(shifted, ColorLut.Identity.G, ColorLut.Identity.B);
        Assert.True(shift.IsExact);
        Assert.Contains("(256)", FrameConfigurator.DescribeLut(shift));
        ColorLut lossy = new(merged, ColorLut.Identity.G, ColorLut.Identity.B);
        Assert.False(lossy.IsExact);
        Assert.Contains("(128)", FrameConfigurator.DescribeLut(lossy));
    }
}
