using Core;
using Core.Database;
using Frontend.Shared;
using Game;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Serilog;
using SharedLib;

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
        Console.CancelKeyPress += (_, _) => ExitRequested = true;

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
        // The Windows service stops the host on its own; shutdown is this program's call.
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(5));

        AddServices(builder.Services);
        if (desktop) builder.Services.AddHostedService<DesktopWindowService>();
#if WINDOWS
        builder.Services.AddHostedService<HotkeyService>();
#endif
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();

        WebApplication app = builder.Build();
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
        services.AddSingleton<PlayerReader>();
        services.AddSingleton<EquipmentReader>();
        services.AddSingleton<AddonBits>();
        services.AddSingleton<ActionBarTextureReader>();
        services.AddSingleton<AutomationGuard>();
        services.AddSingleton<GatherAutoStarter>();
        services.AddSingleton<SmeltingService>();

        services.AddSingleton<LicenseService>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<LogUploadService>();
        services.AddSingleton<LogCollector>();
    }
}
