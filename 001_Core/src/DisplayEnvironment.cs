using Microsoft.Win32;
using Vortice.DXGI;
using WinAPI;

namespace Core
{
    /// <summary>
    /// What the system does with the game's picture apart from Windows colors.
    /// </summary>
    public static class DisplayEnvironment
    {
        /// <summary>
        /// The advice shown when the bot does not see the addon.
        /// </summary>
        public const string FixAdvice =
            "Выключите HDR (Параметры Windows → Система → Дисплей → «Использовать HDR») и Auto HDR, "
            + "уберите фильтры поверх игры (ReShade, NVIDIA Filters / Alt+F3, AMD Radeon Image Sharpening не мешает), "
            + "поставьте яркость и гамму игры по умолчанию и пройдите калибровку снова.";

        public const string GpuPreferencesKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
        public const string GlobalSettingsValue = "DirectXUserGlobalSettings";
        public const string AutoHdrSetting = "AutoHDREnable";

        /// <summary>
        /// The file names a graphics API replacement (ReShade, SpecialK) is put into the game folder under.
        /// </summary>
        public static readonly string[] InjectorFiles =
        [
            "ReShade.ini", "ReShade64.dll", "dxgi.dll", "d3d11.dll", "d3d12.dll", "d3d9.dll", "opengl32.dll",
        ];

        /// <summary>
        /// The output the window at `hWnd` is, through `IDXGIOutput6::GetDesc1` - whether Windows sends that display pixel values in HDR,
        /// and the monitor's bounds (everything the checks need about `DXGI`). `Found` is off when the window is not on any output.
        /// </summary>
        public static MonitorInfo FindMonitor(nint hWnd)
        {
            // A default MonitorInfo has Found off.
            if (!OperatingSystem.IsWindows() || hWnd == 0)
                return default;

            try
            {
                // The nearest monitor makes a window that spans monitors or sits off-screen still
                // map to exactly one.
                var hmonitor = NativeMethods.MonitorFromWindow(hWnd, 2); // MONITOR_DEFAULTTONEAREST

                using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
                // Every output of every adapter is walked and matched by HMONITOR. The adapter
                // index of the match is kept.
                for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out var adapter).Success; adapterIndex++)
                using (adapter)
                    for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out var output).Success; outputIndex++)
                    using (output)
                    {
                        var description = output.Description;
                        if (description.Monitor != hmonitor)
                            continue;

                        var hdr = false;
                        // Without IDXGIOutput6 the colour space cannot be read, and HDR is
                        // reported as off.
                        var output6 = output.QueryInterfaceOrNull<IDXGIOutput6>();
                        using (output6)
                            if (output6 != null)
                                hdr = output6.Description1.ColorSpace == ColorSpaceType.RgbFullG2084NoneP2020;

                        return new MonitorInfo(true, hdr, description.DeviceName, (int)adapterIndex, description.DesktopCoordinates);
                    }
            }
            catch (SharpGen.Runtime.SharpGenException)
            {
                // DXGI is not available (the DXGI capture does not work on such a system either).
            }
            catch (DllNotFoundException)
            {
            }

            return default;
        }

        /// <summary>
        /// Whether HDR is on where the window is, or null when that could not be determined (nothing to check then).
        /// </summary>
        public static bool? IsHdrActive(nint hWnd)
        {
            var monitor = FindMonitor(hWnd);
            // Null means unknown, not off.
            return monitor.Found ? monitor.Hdr : null;
        }

        /// <summary>
        /// Whether Auto HDR is on for the process at `gameExePath`, read from the same registry settings Windows keeps for it (the
        /// `UserGpuPreferences` key): everything set for that one exe wins, what was never set individually takes the global value.
        /// </summary>
        public static bool IsAutoHdrEnabled(string gameExePath)
        {
            if (!OperatingSystem.IsWindows())
                return false;

            try
            {
                using var settings = Registry.CurrentUser.OpenSubKey(GpuPreferencesKey);
                if (settings == null)
                    return false;

                // The per-exe string wins only when it actually holds AutoHDREnable. Otherwise the
                // global string decides.
                if (!string.IsNullOrEmpty(gameExePath) && settings.GetValue(gameExePath) is string perApp
                    && TryReadSetting(perApp, AutoHdrSetting, out var perAppValue))
                    return perAppValue != 0;

                // A missing value, a missing entry or an unparsable number all read as off.
                return settings.GetValue(GlobalSettingsValue) is string global
                    && TryReadSetting(global, AutoHdrSetting, out var globalValue)
                    && globalValue != 0;
            }
            catch (Exception)
            {
                // Any registry error reads as Auto HDR off.
                return false;
            }
        }

        /// <summary>
        /// Reads one number from a settings string Windows keeps as `Name=value;Name=value`, both for every app
        /// (`DirectXUserGlobalSettings`) and for a single exe (its `UserGpuPreferences` value).
        /// </summary>
        public static bool TryReadSetting(string settings, string name, out int value)
        {
            value = 0;
            // For example, "VRROptimizeEnable=0;AutoHDREnable=1;" gives value 1 for AutoHDREnable.
            // Names match case-insensitively and spaces around parts are trimmed.
            foreach (var entry in settings.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var separator = entry.IndexOf('=');
                // An entry with no name before '=' is skipped. The first matching entry decides,
                // and a non-numeric value returns false, not the next match.
                if (separator > 0
                    && entry.AsSpan(0, separator).Trim().Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    return int.TryParse(entry.AsSpan(separator + 1).Trim(), out value);
            }

            return false;
        }

        /// <summary>
        /// The known injectors (<see cref="InjectorFiles"/>) put next to the game: frame filters like ReShade that change the picture
        /// between the game and the capture. Empty for a missing folder.
        /// </summary>
        public static List<string> FindInjectors(string gameDir)
        {
            List<string> found = [];
            // A null, empty or missing folder gives an empty list.
            if (string.IsNullOrEmpty(gameDir) || !Directory.Exists(gameDir))
                return found;

            // Only file presence is checked, so any file with one of these names counts.
            foreach (var name in InjectorFiles)
                if (File.Exists(Path.Combine(gameDir, name)))
                    found.Add(name);

            return found;
        }

        public readonly record struct MonitorInfo(bool Found, bool Hdr, string Name, int AdapterIndex, Vortice.RawRect DesktopRect);
    }
}
