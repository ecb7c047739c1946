using Core;
using Core.Database;
using Microsoft.Extensions.Logging.Abstractions;

namespace Tests.Addon;

/// <summary>The addon reader and its readers over a <see cref="PaintedScreen"/>, in a folder of its own that holds the frame configuration.</summary>
internal sealed class AddonFixture : IDisposable
{
    /// <summary>
    /// Kept so that Dispose can return the process to its working directory.
    /// </summary>
    private readonly string previous = Directory.GetCurrentDirectory();
    public readonly string Folder = Directory.CreateTempSubdirectory("tilt-addon").FullName;

    public readonly PaintedScreen Screen = new();
    public readonly DataConfig Data = new(Path.Join(AppContext.BaseDirectory, "Json"));
    public readonly PlayerReader Player;
    public readonly AddonBits Bits = new();
    public readonly BagReader Bags;
    public readonly EquipmentReader Equipment;
    public readonly SpellBookReader SpellBook;
    public readonly TalentReader Talents;
    public readonly ActionBarTextureReader Textures = new();
    public readonly ActionBarCastTimeReader CastTimes = new();
    public readonly ActionBarCostReader Costs = new();
    public readonly GossipReader Gossip = new();
    public readonly KeyBindingsReader Bindings = new();
    public readonly AddonReader Reader;

    public AddonFixture(ColorLut? lut = null)
    {
        // The fixture's folder becomes the working directory before WriteConfig, so each fixture
        // reads and writes its own frame configuration. A null lut writes the configuration
        // without a colour table.
        Directory.SetCurrentDirectory(Folder);
        PaintedScreen.WriteConfig(lut);
        ItemDB items = new(Data, new IconDB(Data, new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build()));
        SpellDB spells = new(Data);
        Player = new(new WorldMapAreaDB(Data));
        Bags = new(items);
        Equipment = new(items);
        SpellBook = new(spells);
        Talents = new(Player, new TalentDB(Data), spells);
        Reader = new(NullLogger<AddonReader>.Instance, new AddonDataProvider(Screen), Screen, Player, Bits, Bags, Equipment,
            SpellBook, Talents, Textures, CastTimes, Costs, Gossip, Bindings);
    }

    /// <summary>Paints the next addon frame number.</summary>
    public int Sample { get; private set; }

    /// <summary>
    /// The number is raised before painting, so the first frame is 1. Painting cells without Next
    /// leaves the frame number as the reader last saw it.
    /// </summary>
    public PaintedScreen Next() => Screen.Paint(AddonCells.SAMPLE, ++Sample);

    public void Dispose()
    {
        // The directory is restored first, because Windows refuses to delete a process's current
        // directory.
        Directory.SetCurrentDirectory(previous);
        Directory.Delete(Folder, true);
    }
}
