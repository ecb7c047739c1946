using Core;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace Tests.Gather;

/// <summary>
/// Tests in the same xUnit collection run one after another. This test shares the settings file
/// with the others in it.
/// </summary>
[Collection("Static")]
public sealed class GatherSwitchesTests
{
    [Fact]
    public void Loot_and_skin_switches_are_saved_and_read_back()
    {
        // The real settings file is kept here so the finally block can restore it, or delete it if
        // there was none.
        string? before = File.Exists(AutomationSettings.FilePath) ? File.ReadAllText(AutomationSettings.FilePath) : null;
        try
        {
            var guard = new AutomationGuard(NullLogger<AutomationGuard>.Instance);
            // As the Gather page's switches do: change the shared settings, then save them.
            guard.Settings.LootMobsWhileGathering = false;
            guard.Save(guard.Settings);
            guard.Settings.SkinMobs = false;
            guard.Save(guard.Settings);

            // The raw file must hold both switches: the second save must not lose the first
            // change.
            var file = JObject.Parse(File.ReadAllText(AutomationSettings.FilePath));
            Assert.Equal((false, false), ((bool)file["LootMobsWhileGathering"]!, (bool)file["SkinMobs"]!));
            // A fresh guard reads the file back rather than reusing the shared settings.
            var again = new AutomationGuard(NullLogger<AutomationGuard>.Instance).Settings;
            Assert.Equal((false, false), (again.LootMobsWhileGathering, again.SkinMobs));
        }
        finally
        {
            if (before == null) File.Delete(AutomationSettings.FilePath);
            else File.WriteAllText(AutomationSettings.FilePath, before);
        }
    }
}
