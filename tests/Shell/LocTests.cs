using Frontend.Shared;

namespace Tests.Shell;

[Collection("Static")]
public sealed class LocTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fresh prefs file.
    /// </summary>
    private readonly string file = Path.Combine(Path.GetTempPath(), "tilt-prefs-" + Guid.NewGuid().ToString("N") + ".json");
    private readonly string before = UiPrefs.FilePath;

    public LocTests() => UiPrefs.FilePath = file;

    public void Dispose()
    {
        UiPrefs.FilePath = before;
        File.Delete(file);
    }

    [Fact]
    public void ChoosingALanguagePersistsItAndTranslates()
    {
        Assert.False(Loc.Chosen);
        int changed = 0;
        Action count = () => changed++;
        Loc.Changed += count;
        try { Loc.Set("en"); }
        finally { Loc.Changed -= count; }

        // Set raises Changed once.
        Assert.Equal(1, changed);
        Assert.True(File.Exists(file));
        Assert.True(Loc.Chosen);
        Assert.True(Loc.IsEnglish);
        // Translations are keyed by the Russian text.
        Assert.Equal("Interface language", Loc.T("Язык интерфейса"));
        // A text with no entry stays as written.
        Assert.Equal("нет такой строки", Loc.T("нет такой строки"));

        Loc.Set("ru");
        Assert.False(Loc.IsEnglish);
        Assert.Equal("Язык интерфейса", Loc.T("Язык интерфейса"));
    }

    [Fact]
    public void DevModeKeepsTheLanguage()
    {
        Loc.Set("en");
        int changed = 0;
        Action count = () => changed++;
        UiPrefs.Changed += count;
        try
        {
            UiPrefs.SetDevMode(true);
            // Setting the same value twice raises Changed only once.
            UiPrefs.SetDevMode(true);
        }
        finally { UiPrefs.Changed -= count; }

        Assert.True(UiPrefs.DevMode);
        Assert.Equal(1, changed);
        // Switching dev mode does not reset the chosen language.
        Assert.True(Loc.IsEnglish);
    }
}
