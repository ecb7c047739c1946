using System.Runtime.InteropServices;
using Core;
using Core.Database;
using Core.Session;
using Frontend.Shared;
using Game;
using GameStandIns;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Serilog;
using SharedLib;
using WinAPI;

namespace BlazorServer;

public static class Program
{
    /// <summary>
    /// Set when the user ends the program (window closed, Ctrl+C). A host that stops without it,
    /// as /RestartServer stops it, is started again.
    /// </summary>
    public static volatile bool ExitRequested;

    public static void Main(string[] args)
    {
        UpdateService.WaitForPreviousProcess(args);
        if (CrashGuard.TryRollback()) return;

        Log.Logger = new LoggerConfiguration()
            .WriteTo.Console()
            .WriteTo.Sink(RecentLog.Shared)
            .WriteTo.File(Path.Combine(TiltLogFiles.LogsDirectory(), TiltLogFiles.FILE_STEM + TiltLogFiles.FILE_EXT),
                rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true,
                fileSizeLimitBytes: TiltLogFiles.FILE_LIMIT_BYTES, retainedFileCountLimit: TiltLogFiles.FILES_KEPT,
                shared: true)
            .CreateLogger();

        bool desktop = DesktopWindowService.Enabled(args);
        if (desktop) DesktopWindowService.OpenEarly();
        // Ctrl+C and a stop request from the system end the program; the host's own handlers stop it.
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => ExitRequested = true);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => ExitRequested = true);

        try
        {
            do
            {
                using WebApplication app = Build(args, desktop);
                app.Lifetime.ApplicationStarted.Register(CrashGuard.MarkHealthy);
                app.Run();
            }
            while (!ExitRequested);
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    public static WebApplication Build(string[] args, bool desktop)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(Program).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // The libraries' wwwroot (Frontend, the BlazorBootstrap stand-in) are served from the build too.
        builder.WebHost.UseStaticWebAssets();
        // --urls (a test's free port) wins over the window's fixed address.
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DesktopWindowService.URL);
        builder.Host.UseSerilog(Log.Logger, dispose: false);
        // A restart from /RestartServer waits at most this long for the old host.
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(5));
        // The vendor server and the Telegram Bot API: the settings VendorServer and TelegramApi
        // (appsettings.json, environment, --VendorServer=...) point them elsewhere, e.g. at the
        // stand-in on 127.0.0.1; without them the constants hold.
        LicenseService.Server = builder.Configuration["VendorServer"] ?? LicenseService.SERVER;
        TelegramNotifier.Api = builder.Configuration["TelegramApi"] ?? TelegramNotifier.API;

        AddServices(builder.Services);
        if (desktop) builder.Services.AddHostedService<DesktopWindowService>();
#if WINDOWS
        builder.Services.AddHostedService<HotkeyService>();
#endif
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();

        WebApplication app = builder.Build();
        // Created at the start, not at the first page: the automation settings go to
        // TelegramNotifier.Settings, the licence sets TelegramNotifier.Relay and the gate, the other
        // two run their timers; the log upload sends what is left on the way out.
        app.Services.GetRequiredService<AutomationGuard>();
        app.Services.GetRequiredService<LicenseService>();
        app.Services.GetRequiredService<UpdateService>();
        app.Lifetime.ApplicationStopping.Register(app.Services.GetRequiredService<LogUploadService>().Flush);
        WowProcess process = app.Services.GetRequiredService<WowProcess>();
        GameBindingsFile.GameFolder = () => process.Path;
        // The recognizer expects Update() often; it runs after each addon frame, on the reader's thread.
        app.Services.GetRequiredService<IAddonReader>().AddonDataChanged += app.Services.GetRequiredService<BuffBarRecognizer>().Update;
        app.UseExceptionHandler("/error");
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(typeof(MainLayout).Assembly);
        return app;
    }

    /// <summary>Every service that a page, a component or another service asks for.</summary>
    public static void AddServices(IServiceCollection services)
    {
        services.AddSingleton(sp => sp.GetRequiredService<ILoggerFactory>().CreateLogger("TILT"));
        services.AddSingleton<UiConnectionTracker>();
        services.AddScoped<CircuitHandler, UiCircuitHandler>();

        services.AddSingleton(DataConfig.Load());
        services.AddSingleton<WowProcess>();
        // The game's screen and input: captured and posted on Windows, the stand-ins in stubs/ elsewhere.
        services.AddSingleton<IWowScreen>(sp => OperatingSystem.IsWindows() ? ActivatorUtilities.CreateInstance<WowScreenDXGI>(sp) : new FileScreen(FileScreen.Setting()));
        services.AddSingleton<IScreenImageProvider>(sp => sp.GetRequiredService<IWowScreen>());
        services.AddSingleton<IMinimapImageProvider>(sp => (IMinimapImageProvider)sp.GetRequiredService<IWowScreen>());
        services.AddSingleton<IKeyboardInput>(sp => OperatingSystem.IsWindows() ? ActivatorUtilities.CreateInstance<WindowKeyboard>(sp) : new FileKeyboard(FileKeyboard.Setting()));
        services.AddSingleton<WowProcessInput>();
        services.AddSingleton<IMouseInput>(sp => sp.GetRequiredService<WowProcessInput>());
        services.AddSingleton<CancellationTokenSource>();
        services.AddSingleton<AddonInstaller>();
        services.AddHostedService<BundledAddons>();
        services.AddSingleton<ExecGameCommand>();
        services.AddSingleton<GameSettingsGuard>();
        services.AddSingleton<DisplayDiagnostics>();
        services.AddSingleton<StartupClientVersion>();
        services.AddSingleton<IconDB>();
        services.AddSingleton<SpellDB>();
        services.AddSingleton<ItemDB>();
        services.AddSingleton<TalentDB>();
        services.AddSingleton<ForeverCatalog>();
        services.AddSingleton<WorldMapAreaDB>();
        services.AddSingleton<AuctioneerDB>();
        services.AddSingleton<KnownTaxiNodes>();
        services.AddSingleton<WApi>();
        services.AddSingleton<FishingPools>();
        services.AddSingleton<GatherMateRoutes>();
        services.AddSingleton<AddonConfigurator>();
        services.AddSingleton<IMailSettingsService, MailSettingsService>();
        services.AddSingleton<BotController>();
        services.AddSingleton<IBotController>(sp => sp.GetRequiredService<BotController>());
        services.AddSingleton<IGrindSessionDAO, LocalGrindSessionDAO>();
        services.AddSingleton<AutomationGuard>();
        services.AddSingleton<IPPather, PPather.StraightPather>();
        services.AddSingleton<GatherAutoStarter>();
        services.AddSingleton<SmeltingService>();
        // The route generator page draws Vector3 points, whose X, Y and Z are fields.
        services.AddSingleton(new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
        services.AddSingleton<RouteGenerator>();

        services.AddSingleton<LicenseService>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<LogUploadService>();
        services.AddSingleton<LogCollector>();

        // The addon's data: the frame's cells, the readers they feed, and the reader's thread started with the host.
        services.AddSingleton<IAddonDataProvider, AddonDataProvider>();
        services.AddSingleton<PlayerReader>();
        services.AddSingleton<AddonBits>();
        services.AddSingleton<BagReader>();
        services.AddSingleton<EquipmentReader>();
        services.AddSingleton<SpellBookReader>();
        services.AddSingleton<TalentReader>();
        services.AddSingleton<ActionBarTextureReader>();
        services.AddSingleton<ActionBarCastTimeReader>();
        services.AddSingleton<ActionBarCostReader>();
        services.AddSingleton<GossipReader>();
        services.AddSingleton<KeyBindingsReader>();
        services.AddSingleton<AddonReader>();
        services.AddSingleton<IAddonReader>(sp => sp.GetRequiredService<AddonReader>());
        services.AddHostedService(sp => sp.GetRequiredService<AddonReader>());
        services.AddSingleton<BuffBarRecognizer>();
    }
}
