/*
 * Runs semi-automatic smelting by driving the game client from outside it. After its guards pass,
 * SmeltAsync moves the work to a background task. That task puts an addon-generated macro into an
 * action-bar slot and presses the slot's bound key. It then starts SmeltAll batches for as long as
 * each batch produces a cast. Running blocks a second start. macroSlot is kept between runs so the
 * same slot is reused. The method returns null on success, or a message explaining why it did not
 * run.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SharedLib;

namespace Core;

/// <summary>
/// Полуавтомат плавки у горна. Макросы генерирует аддон (MakeSmeltMacro/SmeltAll). Повторный запуск во время
/// плавки отклоняется; бот должен быть остановлен. Цикл: партия SmeltAll → ожидание cast-бара;
/// нет каста → выход.
/// </summary>
public sealed partial class SmeltingService(
    ILogger<SmeltingService> logger,
    IBotController bot,
    ExecGameCommand exec,
    Game.WowProcessInput input,
    ActionBarTextureReader textures,
    AddonConfigurator addonConfigurator,
    PlayerReader playerReader,
    AddonBits bits)
{
    public const int MAX_BATCHES = 8;
    public const int STEP_MS = 1500;   // пауза после каждого /run
    public const int MAX_BATCH_MS = 120_000;   // предельная длительность одной партии

    /// <summary>
    /// Candidate slots in search order: 1–12, 49–58 and 61–72, which is 34 slots.
    /// </summary>
    private static readonly int[] Slots = Enumerable.Range(1, 12).Concat(Enumerable.Range(49, 10)).Concat(Enumerable.Range(61, 12)).ToArray();

    private int macroSlot;

    public bool Running { get; private set; }

    public async Task<string> SmeltAsync(CancellationToken token = default)
    {
        if (Running) return "Плавка уже идёт.";
        if (bot.IsBotActive) return "Сначала остановите бота.";
        if (bits.Combat()) return "Персонаж в бою.";
        var title = addonConfigurator.Config.Title;
        if (string.IsNullOrEmpty(title)) return "Аддон не настроен.";

        Running = true;
        // The finally clears Running on every exit path, including when cancellation makes
        // Task.Run throw.
        try { return await Task.Run(() => Smelt(title, token), token); }
        finally { Running = false; }
    }

    private string? Smelt(string title, CancellationToken token)
    {
        // A slot kept from an earlier run is reused only while it still holds an action. Otherwise
        // a new free slot is searched for, and 0 means none was found.
        if (macroSlot == 0 || !textures.HasAction(macroSlot)) macroSlot = FindFreeSlot();        // reuse: лишний слот не расходуем
        if (macroSlot == 0) return "Нет свободного слота на панелях для макроса плавки.";

        var key = new KeyAction { Slot = macroSlot };
        if (!KeyReader.ResolveFromSlot(key)) return $"У слота {macroSlot} нет клавиши.";

        exec.Run($"/run {title}:MakeSmeltMacro({macroSlot})");                 // создать макрос в слоте
        // WaitOne returns early on cancellation instead of throwing, so the following steps still
        // run, just without the pause.
        token.WaitHandle.WaitOne(STEP_MS);

        // нажать клавишу слота с макросом
        if (key.Modifier != ModifierKey.None) input.PressRandomWithModifier(key.ConsoleKey, key.Modifier, Game.WowProcessInput.DEFAULT_PRESS_MS, token);
        else input.PressRandom(key.ConsoleKey, Game.WowProcessInput.DEFAULT_PRESS_MS, token);
        token.WaitHandle.WaitOne(STEP_MS);

        for (var batch = 0; batch < MAX_BATCHES && !token.IsCancellationRequested; batch++)
        {
            exec.Run($"/run {title}:SmeltAll()"); // следующая партия
            token.WaitHandle.WaitOne(STEP_MS);
            // A batch that starts no cast ends the loop, which normally means nothing is left to
            // smelt.
            if (!playerReader.IsCasting()) break; // каста нет → выход

            // Casting is polled every 500 ms, for at most 120 s per batch. With 8 batches, the
            // loop's waiting is capped at about 16 minutes.
            var end = DateTime.UtcNow.AddMilliseconds(MAX_BATCH_MS);
            while (playerReader.IsCasting() && DateTime.UtcNow < end && !token.IsCancellationRequested)
                token.WaitHandle.WaitOne(500);

            token.WaitHandle.WaitOne(STEP_MS); // пауза после партии
            LogBatch(logger, batch + 1);
        }

        // Escape is pressed however the loop ended: a break, the batch cap or cancellation.
        input.PressRandom(ConsoleKey.Escape, Game.WowProcessInput.DEFAULT_PRESS_MS, token);

        return null;
    }

    // первый свободный слот с клавишей; всё занято — 0
    private int FindFreeSlot()
    {
        foreach (var slot in Slots)
        {
            if (textures.HasAction(slot)) continue;
            // A slot qualifies only if it is empty and has a resolvable key binding.
            if (KeyReader.ResolveFromSlot(new KeyAction { Slot = slot })) return slot;
        }
        return 0;
    }

    [LoggerMessage(390, LogLevel.Information, "Плавка: партия {N} готова")] private static partial void LogBatch(ILogger logger, int n);
}
