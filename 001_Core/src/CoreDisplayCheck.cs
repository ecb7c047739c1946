/*
 * Builds the list of diagnostics shown to the user about whether the captured game colors can be
 * trusted. Run first looks up the game process and its window, the saved frame config and the
 * monitor the window is on. It then adds checks in a fixed order: window state, addon colors, HDR
 * and Auto HDR, and injector files in the game folder. HDR and Auto HDR appear only when a monitor
 * was found. A process or config that cannot be obtained becomes null, which leaves out or softens
 * the checks that need it.
 */
using Game;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using WinAPI;

namespace Core
{
    /// <summary>
    /// One line of diagnostics: a short title, whether the setting is as it should be, and text with the reason
    /// and a hint on how to fix it. A check may block parsing (`Blocking`): readings without the right settings would be silently wrong.
    /// </summary>
    public sealed record DisplayCheck(string Title, bool Ok, bool Blocking, string Text);

    /// <summary>
    /// Collects the checks of whether the game's colors are read correctly.
    /// </summary>
    public sealed class DisplayDiagnostics(IServiceProvider services)
    {
        public const string ColorsTitle = "Цвета аддона";
        public const string HdrTitle = "HDR";
        public const string AutoHdrTitle = "Auto HDR";
        public const string FiltersTitle = "Фильтры поверх игры";
        public const string WindowTitle = "Окно игры";

        public IReadOnlyList<DisplayCheck> Run()
        {
            List<DisplayCheck> checks = [];

            var process = TryGetProcess();
            // The handle stays zero when there is no process or it is not running; FindMonitor is
            // then skipped, monitor keeps Found false, and the HDR checks are omitted.
            var hWnd = process is { IsRunning: true } ? process.MainWindowHandle : nint.Zero;

            var config = TryLoadConfig();
            // A loaded config without Colors counts as an identity table, while no config at all
            // gives null, which the checks read as "not calibrated yet".
            var calibrated = config?.Colors ?? (config != null ? ColorLut.Identity : null);
            var calibratedHdr = config?.Hdr;

            var monitor = default(DisplayEnvironment.MonitorInfo);
            if (hWnd != nint.Zero)
            {
                monitor = DisplayEnvironment.FindMonitor(hWnd);
                // CheckWindow returns null when the window is fine, so only problems are listed.
                var windowCheck = CheckWindow(hWnd, monitor);
                if (windowCheck != null)
                    checks.Add(windowCheck);
            }

            // The colors check is added in every case, even with no game running.
            checks.Add(CheckColors(calibrated));

            if (monitor.Found)
            {
                checks.Add(CheckHdr(monitor.Hdr, calibrated, calibratedHdr));
                // Auto HDR is checked only on an HDR monitor; when GameExePath yields null,
                // IsAutoHdrEnabled skips the per-exe value and reads only the global setting.
                if (monitor.Hdr && DisplayEnvironment.IsAutoHdrEnabled(GameExePath(process)))
                    checks.Add(new DisplayCheck(
                        AutoHdrTitle, false, false,
                        "Auto HDR включён: Windows переделывает цвета игры в HDR. Если бот не видит аддон - выключите его (Параметры → Система → Дисплей → HDR → Auto HDR) и пройдите калибровку снова."));
            }

            // A null path makes FindInjectors return an empty list, so no filter check is added.
            var injectors = DisplayEnvironment.FindInjectors(process?.Path);
            if (injectors.Count > 0)
                checks.Add(new DisplayCheck(
                    FiltersTitle, false, false,
                    "В папке игры есть " + string.Join(", ", injectors) + " - это похоже на ReShade или другой фильтр. "
                    + "Калибровка замерит, как он меняет цвета, но фильтры с размытием и резкостью могут ломать чтение. "
                    + "Если бот не видит аддон - отключите фильтр."));

            return checks;
        }

        private static DisplayCheck CheckColors(ColorLut calibrated)
        {
            var health = ColorCalibration.Health();
            // A failing live reading overrides any calibration state and blocks, because the
            // control cell's seen color no longer matches the expected one.
            if (health.Failing)
            {
                var (seenR, seenG, seenB) = health.SeenLast;
                return new DisplayCheck(
                    ColorsTitle, false, true,
                    "Бот не узнаёт аддон уже больше 5 с: контрольная ячейка "
                    + $"должна быть ({IAddonDataProvider.LastColor.R}, {IAddonDataProvider.LastColor.G}, {IAddonDataProvider.LastColor.B}), а видна ({seenR}, {seenG}, {seenB}). "
                    + "Если игра на экране загрузки - подождите. "
                    + "Иначе после калибровки поменялись настройки экрана (HDR, фильтр, яркость, масштаб интерфейса) - "
                    + "пройдите калибровку снова. Выключите HDR (Параметры Windows → Система → Дисплей → «Использовать HDR») и Auto HDR, "
                    + "уберите фильтры поверх игры (ReShade, NVIDIA Filters / Alt+F3, AMD Radeon Image Sharpening не мешает), "
                    + "поставьте яркость и гамму игры по умолчанию и пройдите калибровку снова.");
            }

            // Missing calibration is reported as not Ok but not blocking.
            if (calibrated == null)
                return new DisplayCheck(ColorsTitle, false, false,
                    "Калибровки ещё нет - при калибровке бот замерит, как экран передаёт цвета, и поправит сдвиги сам.");

            var text = FrameConfigurator.DescribeLut(calibrated);
            if (health.Active && health.EverOk)
                text += " Аддон читается.";

            // Ok and Blocking are always opposite here: an exact table passes, and an inexact one
            // blocks.
            return new DisplayCheck(ColorsTitle, calibrated.IsExact, !calibrated.IsExact, text);
        }

        private static DisplayCheck CheckHdr(bool hdrNow, ColorLut calibrated, bool? calibratedHdr)
        {
            // A mismatch is checked first and only when both a calibration and its recorded HDR
            // state exist. For example, calibrating with HDR off and now running with it on gives
            // the blocking "switched on" text.
            if (calibrated != null && calibratedHdr.HasValue && calibratedHdr.Value != hdrNow)
                return new DisplayCheck(
                    HdrTitle, false, true,
                    hdrNow
                        ? "HDR включили после калибровки - цвета на захвате стали другими. Выключите HDR или пройдите калибровку снова."
                        : "HDR выключили после калибровки - цвета на захвате стали другими. Пройдите калибровку снова.");

            // With HDR off, the check passes whatever the calibration.
            if (!hdrNow)
                return new DisplayCheck(HdrTitle, true, false, "Выключен - цвета передаются без пересчёта.");

            if (calibrated == null)
                return new DisplayCheck(
                    HdrTitle, false, false,
                    "Включён. Калибровка замерит, как HDR меняет цвета, и бот будет их поправлять. "
                    + "Если калибровка не пройдёт - выключите HDR на время игры.");

            // HDR on with an inexact table means some shades merged on capture, so this blocks.
            if (!calibrated.IsExact)
                return new DisplayCheck(
                    HdrTitle, false, true,
                    "Включён, и часть оттенков на захвате слилась - бот может читать данные неверно. Выключите HDR "
                    + "(Параметры → Система → Дисплей) или уменьшите «Яркость SDR-содержимого», затем пройдите калибровку снова.");

            return new DisplayCheck(HdrTitle, true, false, "Включён, но цвета на захвате точные - бот проверил это при калибровке.");
        }

        private DisplayCheck CheckWindow(nint hWnd, DisplayEnvironment.MonitorInfo monitor)
        {
            // A minimized window is checked before anything else and blocks, whatever the capture
            // type.
            if (NativeMethods.IsIconic(hWnd))
                return new DisplayCheck(WindowTitle, false, true,
                    "Окно игры свёрнуто - его не видно захвату. Разверните игру (можно держать её за другими окнами).");

            Rectangle rect = default;
            // The bounds test runs only for the DXGI capture and a known monitor; otherwise rect
            // is never read.
            if (monitor.Found && services.GetService<IWowScreen>() is WowScreenDXGI)
            {
                NativeMethods.GetWindowRect(hWnd, ref rect);
                var screen = monitor.DesktopRect;
                // Any edge past the monitor's desktop rectangle blocks. For example, rect.Left of
                // -8 against screen.Left of 0 fails.
                if (rect.Left < screen.Left || rect.Top < screen.Top || rect.Right > screen.Right || rect.Bottom > screen.Bottom)
                    return new DisplayCheck(WindowTitle, false, true,
                        "Окно игры выходит за край монитора - часть экрана не захватывается. Разверните игру на весь экран или окном без рамки на одном мониторе.");
            }

            return null;
        }

        private WowProcess TryGetProcess()
        {
            try
            {
                // Errors while resolving the process are swallowed, and the caller treats the
                // result like no running game.
                return services.GetService<WowProcess>();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string GameExePath(WowProcess process)
        {
            if (process == null || string.IsNullOrEmpty(process.Path))
                return null;
            try
            {
                // For example, a folder C:\Game and process name Game give C:\Game\Game.exe.
                return Path.Join(process.Path, process.ProcessName + ".exe");
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static DataFrameConfig? TryLoadConfig()
        {
            try
            {
                // Both a missing file and a load failure give null, so a broken config is reported
                // the same as no calibration.
                return FrameConfig.Exists() ? FrameConfig.Load() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
