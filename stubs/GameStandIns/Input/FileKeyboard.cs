// Stand-in for the keys and text posted to the game window (WinAPI.WindowKeyboard) off Windows:
// each key, modifier and chat line is appended as one line to the file that the setting
// TILT_INPUT_LOG names (default: input.log beside the program), in the order given, after the
// time it was given at: "12:00:00.000 down Enter", "... up Enter", "... down Shift", "... text /run ...".
using Game;
using SharedLib;

namespace GameStandIns;

public sealed class FileKeyboard(string path) : IKeyboardInput
{
    public const string ENV_LOG = "TILT_INPUT_LOG";

    private readonly Lock sync = new();

    public string Path { get; } = path;

    public static string Setting()
    {
        string? env = Environment.GetEnvironmentVariable(ENV_LOG);
        return string.IsNullOrWhiteSpace(env) ? System.IO.Path.Join(AppContext.BaseDirectory, "input.log") : env;
    }

    public void KeyDown(ConsoleKey key) => Write("down " + key);
    public void KeyUp(ConsoleKey key) => Write("up " + key);
    public void ModifierDown(ModifierKey modifier) => Write("down " + modifier);
    public void ModifierUp(ModifierKey modifier) => Write("up " + modifier);
    public void SendText(string text) => Write("text " + text);

    private void Write(string line)
    {
        lock (sync)
            File.AppendAllText(Path, $"{DateTime.UtcNow:HH:mm:ss.fff} {line}{Environment.NewLine}");
    }
}
