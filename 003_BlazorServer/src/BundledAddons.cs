using Core;

namespace BlazorServer;

/// <summary>
/// At the start, puts the addons that ship in the program's Addons folder into the running game's
/// AddOns folder: the missing ones installed, the installed ones brought up to date (each logged by
/// the installer). Without a running game there is no folder and nothing is done.
/// </summary>
public sealed class BundledAddons(AddonInstaller installer) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        installer.InstallMissingBundled();
        installer.UpdateBundled();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
