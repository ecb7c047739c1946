using Core;
using Core.Database;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Tests.Addon;

[Collection("Static")]
public sealed class BuffBarTests
{
    [Fact]
    public void RecognizerUpdatedOnEachFrameKnowsAWatchedBuffOnTheBar()
    {
        using AddonFixture f = new();
        // Icon downloads go to a closed port on this machine: only the texture the addon names can match.
        IconDB icons = new(f.Data, new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { [IconDB.HOST_SETTING] = "http://127.0.0.1:9" }).Build());
        BuffBarRecognizer recognizer = new(NullLogger<BuffBarRecognizer>.Instance, f.Screen, icons, new ForeverCatalog(f.Data), f.Data);
        f.Reader.AddonDataChanged += recognizer.Update; // as the start joins them
        Assert.True(recognizer.Watch("Arcane Intellect"));

        // The addon's layout line: button 1 of 1 at (100, 10), 24 px, texture 135932.
        f.Next().Paint(AddonCells.TEXT_PART, 3 << 16 | 0 << 8 | 1)
            .PaintText(AddonCells.TEXT, AddonCells.TEXT_CELLS, "U1;1;100;10;24;135932");
        f.Reader.Update();
        Assert.True(recognizer.Available);

        // The next frame is captured with the bar's region the recognizer asked for.
        Thread.Sleep(BuffBarRecognizer.UPDATE_INTERVAL_MS + 50);
        f.Next();
        f.Reader.Update();

        BuffBarRecognizer.SlotResult slot = Assert.Single(recognizer.Slots);
        Assert.Equal(("Arcane Intellect", 135932), (slot.Name, slot.Texture));
        Assert.True(recognizer.IsActive("Arcane Intellect"));
        Assert.NotNull(recognizer.SlotPng(slot));
    }
}
