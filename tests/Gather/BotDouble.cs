using System.Reflection;
using Core;
using Newtonsoft.Json;

namespace Tests.Gather;

/// <summary>
/// The bot as the starter and the smelter see it, whatever else <see cref="IBotController"/> holds:
/// loads a profile from the class folder as BotController does, and starts when
/// <see cref="Starts"/> (a licensed bot) or stays stopped (the licence refuses).
/// </summary>
public class BotDouble : DispatchProxy
{
    public DataConfig Data = default!;
    public bool Starts = true;
    public bool Active;
    public string? File;
    public ClassConfiguration? Config;

    public static (IBotController Bot, BotDouble State) Create(DataConfig data)
    {
        var bot = DispatchProxy.Create<IBotController, BotDouble>();
        var state = (BotDouble)(object)bot;
        state.Data = data;
        return (bot, state);
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        switch (method!.Name)
        {
            case "get_IsBotActive": return Active;
            case "get_ClassConfig": return Config;
            case "get_SelectedClassFilename": return File;
            case nameof(IBotController.LoadClassProfile):
                File = (string)args![0]!;
                Config = JsonConvert.DeserializeObject<ClassConfiguration>(System.IO.File.ReadAllText(Path.Join(Data.Class, File)));
                Active = false;
                return null;
            case nameof(IBotController.ToggleBotStatus):
                Active = !Active && Starts && Config != null;
                return null;
            default:
                return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
