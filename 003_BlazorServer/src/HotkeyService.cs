using System.Windows.Forms;
using Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BlazorServer;

/// <summary>
/// Горячие клавиши работают, даже когда окно не в фокусе. Ctrl+Shift+F9 — пауза, Ctrl+Shift+F10 — показать окно
/// (на случай, когда всё спряталось в трей и не найти).
/// <para>
/// Зарегистрированная горячая клавиша присылает сообщение <c>WM_HOTKEY</c> невидимому окну только для сообщений,
/// созданному в отдельном потоке с собственным циклом сообщений. Выход — <c>PostMessageW</c> с
/// <see cref="WM_QUIT_HOTKEYS"/> из <see cref="StopAsync"/>, тогда как регистрация освобождается уже в рабочем
/// потоке — <c>UnregisterHotKey</c> должен вызываться тем же потоком, что и <c>RegisterHotKey</c>.
/// </para>
/// </summary>
public sealed partial class HotkeyService : IHostedService, IDisposable
{
    /// <summary>
    /// Used as log text, so it must match the modifiers and keys passed to Register.
    /// </summary>
    public const string PAUSE_TEXT = "Ctrl+Shift+F9";
    public const string SHOW_TEXT = "Ctrl+Shift+F10";

    /// <summary>
    /// Ids only need to be unique for this window.
    /// </summary>
    private const int ID_PAUSE = 0x7101;
    private const int ID_SHOW = 0x7102;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_NOREPEAT = 0x4000;
    private const uint VK_F9 = 0x78;
    private const uint VK_F10 = 0x79;
    private const int WM_HOTKEY = 0x0312;

    /// <summary>
    /// Своё сообщение для <c>PostMessageW</c> (из <see cref="StopAsync"/>) — значение из диапазона WM_APP,
    /// с системными сообщениями не совпадёт.
    /// </summary>
    private const uint WM_QUIT_HOTKEYS = 0x8071;

    private readonly ILogger<HotkeyService> logger;
    private readonly IServiceProvider services;
    private Thread? thread;
    private HotkeyWindow? window;

    public HotkeyService(ILogger<HotkeyService> logger, IServiceProvider services)
    {
        this.logger = logger;
        this.services = services;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        thread = new Thread(Run) { IsBackground = true, Name = "Hotkeys" };
        // The message loop runs WinForms code on this thread, so it needs a single-threaded
        // apartment like any UI thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The field is read once into a local because Dispose may clear it meanwhile. If Run has
        // not created the window yet, nothing is posted, but the background thread won't keep the
        // process alive.
        HotkeyWindow? currentWindow = window;
        if (currentWindow != null && currentWindow.Handle != IntPtr.Zero)
            PostMessageW(currentWindow.Handle, WM_QUIT_HOTKEYS, IntPtr.Zero, IntPtr.Zero);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        window = null;
    }

    private void Run()
    {
        var current = new HotkeyWindow(OnHotkey);
        window = current;
        Register(current.Handle, ID_PAUSE, VK_F9, PAUSE_TEXT);
        Register(current.Handle, ID_SHOW, VK_F10, SHOW_TEXT);

        // This blocks and pumps this thread's messages until WM_QUIT_HOTKEYS calls ExitThread.
        // WM_HOTKEY arrives only while it runs.
        Application.Run();

        // Unregistering happens here, after the loop ends, because it must be done on the thread
        // that registered.
        UnregisterHotKey(current.Handle, ID_PAUSE);
        UnregisterHotKey(current.Handle, ID_SHOW);
        current.DestroyHandle();
    }

    private void Register(IntPtr handle, int id, uint vk, string text)
    {
        // MOD_NOREPEAT stops a held key combination from sending repeated WM_HOTKEY messages,
        // which would flip the pause several times. A failed registration, for example when
        // another program owns the keys, is only logged, and the other key still works.
        if (RegisterHotKey(handle, id, MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT, vk))
            LogRegistered(logger, text);
        else
            LogTaken(logger, text);
    }

    private void OnHotkey(int id)
    {
        // An exception here would escape WndProc into the hotkey thread's loop. Logging it keeps
        // the keys working.
        try
        {
            switch (id)
            {
                case ID_PAUSE:
                    TogglePause();
                    break;
                case ID_SHOW:
                    AppWindow.BringToFront();
                    break;
            }
        }
        catch (Exception e)
        {
            LogFailed(logger, e.Message);
        }
    }

    /// <summary>
    /// Переключает бота на паузу/продолжение — той же кнопкой «Работаем/На паузе» с вкладки состояния. Если режим
    /// ни разу не запускали из интерфейса (конфига нет), звучит сигнал ошибки и об этом пишется в лог.
    /// </summary>
    private void TogglePause()
    {
        // A missing service gives null and is handled the same way as a missing config.
        IBotController? controller = services.GetService<IBotController>();
        if (controller?.ClassConfig == null)
        {
            System.Media.SystemSounds.Hand.Play();
            LogNothing(logger);
            return;
        }

        bool wasActive = controller.IsBotActive;
        controller.ToggleBotStatus(showNotification: false);
        bool becameActive = controller.IsBotActive;

        // If the toggle leaves the state unchanged, the error sound plays instead of the resume or
        // pause sound.
        if (becameActive == wasActive)
        {
            System.Media.SystemSounds.Hand.Play();
            return;
        }

        (becameActive ? System.Media.SystemSounds.Exclamation : System.Media.SystemSounds.Asterisk).Play();
        LogToggled(logger, becameActive ? "продолжает" : "на паузе");
    }

    private sealed class HotkeyWindow : NativeWindow
    {
        private readonly Action<int> onHotkey;

        public HotkeyWindow(Action<int> onHotkey)
        {
            this.onHotkey = onHotkey;
            // HWND_MESSAGE — до установки окна (CreateHandle): только сообщения, без видимости, не мешает фокусу.
            CreateHandle(new CreateParams { Parent = new IntPtr(-3) });
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY)
                onHotkey((int)m.WParam);
            else if (m.Msg == (int)WM_QUIT_HOTKEYS)
                Application.ExitThread();
            base.WndProc(ref m);
        }
    }

    #region Logging
    [LoggerMessage(EventId = 398, Level = LogLevel.Information,
        Message = "Горячая клавиша {Keys} включена")]
    private static partial void LogRegistered(ILogger logger, string keys);

    [LoggerMessage(EventId = 399, Level = LogLevel.Warning,
        Message = "Горячая клавиша {Keys} занята другой программой")]
    private static partial void LogTaken(ILogger logger, string keys);

    [LoggerMessage(EventId = 400, Level = LogLevel.Information,
        Message = "Горячая клавиша: бот {State}")]
    private static partial void LogToggled(ILogger logger, string state);

    [LoggerMessage(EventId = 401, Level = LogLevel.Information,
        Message = "Горячая клавиша паузы: режим ещё не запускали")]
    private static partial void LogNothing(ILogger logger);

    [LoggerMessage(EventId = 402, Level = LogLevel.Warning,
        Message = "Горячая клавиша: {Error}")]
    private static partial void LogFailed(ILogger logger, string error);
    #endregion

    #region Native
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool PostMessageW(nint hWnd, uint msg, nint wParam, nint lParam);
    #endregion
}
