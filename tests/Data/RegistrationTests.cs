using Core;
using Core.Database;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests.Data;

public class RegistrationTests
{
    [Fact]
    public void The_start_registers_the_databases_over_the_shipped_data_folder()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(TestData.Settings());
        // Registers as the program's start does, so a missing registration or data file fails here
        // rather than at run time.
        BlazorServer.Program.AddServices(services);
        using var sp = services.BuildServiceProvider();

        // Each lookup makes the singleton read its data. One non-empty answer per database shows
        // the files were found.
        Assert.NotEmpty(sp.GetRequiredService<SpellDB>().Spells);
        Assert.NotEmpty(sp.GetRequiredService<ItemDB>().Items);
        Assert.NotEmpty(sp.GetRequiredService<KnownTaxiNodes>().Nodes);
        Assert.NotNull(sp.GetRequiredService<IconDB>().GetIconUrlForSpell(133, 56));
        Assert.NotEmpty(sp.GetRequiredService<TalentDB>().GetTalentTreesForClass(SharedLib.UnitClass.Warrior));
        Assert.True(sp.GetRequiredService<ForeverCatalog>().TryGetSlotSpell(1, out _));
        Assert.NotNull(sp.GetRequiredService<AuctioneerDB>().GetNearest(1429, new(-9464, 62, 56), SharedLib.Faction.Alliance));
        Assert.NotEmpty(sp.GetRequiredService<FishingPools>().ZonesFor(null, 1));
        Assert.NotNull(sp.GetRequiredService<GatherMateRoutes>());
        Assert.NotNull(sp.GetRequiredService<WApi>());
    }
}
