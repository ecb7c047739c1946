using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Core.Database;
using Game;
using Microsoft.Extensions.Logging;
using SharedLib;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Core;

/// <summary>
/// Распознаёт баффы на полоске баффов по картинке с экрана: раз в 400 мс копирует область полоски,
/// сравнивает каждую кнопку с эталонами иконок отслеживаемых баффов и с тем, как они уже выглядели
/// на экране. Кто из нужных баффов есть - в <see cref="IsActive"/>.
/// </summary>
public sealed class BuffBarRecognizer
{
    /// <summary>Как часто разбираем полоску.</summary>
    public const int UPDATE_INTERVAL_MS = 400;

    /// <summary>Как долго держим статус без свежего узнавания: редкие вспышки баффа и смена стоек не роняют его.</summary>
    public const int HOLD_MS = 1500;

    /// <summary>Насколько ядро совпадения должно быть уверенным, чтобы бафф посчитался найденным.</summary>
    public const float MIN_CORRELATION = 0.82f;

    /// <summary>Наибольшая средняя разница пикселей, при которой иконка ещё считается совпавшей.</summary>
    public const float MAX_MAD = 70f;

    /// <summary>Сколько секунд расклад полоски считается свежим без обновления.</summary>
    public const int LAYOUT_STALE_S = 180;

    /// <summary>Запас вокруг кнопок на вырезке.</summary>
    private const int MARGIN = 2;

    /// <summary>Как часто повторяем в логе неизменную сводку полоски.</summary>
    private const int SUMMARY_INTERVAL_S = 300;

    /// <summary>Не чаще какого интервала пишем сводку в лог.</summary>
    private const int SUMMARY_MIN_S = 5;

    /// <summary>До какого размера сжимаем вырезку кнопки для картинки.</summary>
    private const int THUMB_SIZE = 32;

    private readonly ILogger<BuffBarRecognizer> logger;
    private readonly RegionCapture? capture;
    private readonly BuffIconStore store;

    // Отслеживаемые баффы по имени
    private readonly ConcurrentDictionary<string, Tracked> tracked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Результат разбора последнего снимка; заменяется целиком под замком <see cref="resultLock"/>.</summary>
    public SlotResult[] Slots
    {
        get
        {
            lock (resultLock)
            {
                return slotResults;
            }
        }
    }

    /// <summary>Замок для результата разбора и копии пикселей последнего снимка.</summary>
    private readonly Lock resultLock = new();

    /// <summary>Пиксели последнего разобранного снимка - по ним строится картинка кнопки.</summary>
    private byte[] lastPixels = [];

    /// <summary>
    /// Область снимка, к которой относятся <see cref="lastPixels"/>.
    /// </summary>
    private Rectangle lastArea = Rectangle.Empty;

    // Работа с кадром
    private readonly BuffBarLayout.Slot[] slots = new BuffBarLayout.Slot[BuffBarLayout.MAX_SLOTS];
    private byte[] pixels = [];
    private long lastFrame;
    private long lastUpdate;
    /// <summary>
    /// -1 never matches a snapshot version, which forces the first crop request.
    /// </summary>
    private long layoutVersion = -1;
    private long lastSummary;
    private string lastSummaryText = string.Empty;
    private SlotResult[] slotResults = [];

    public BuffBarRecognizer(
        ILogger<BuffBarRecognizer> logger,
        IWowScreen screen,
        IconDB iconDB,
        ForeverCatalog catalog,
        DataConfig dataConfig)
    {
        this.logger = logger;
        // Screens that do not provide IBuffBarImageProvider leave capture null, and Update then
        // does nothing.
        capture = (screen as IBuffBarImageProvider)?.BuffBar;
        store = new BuffIconStore(logger, iconDB, catalog, dataConfig);

        if (capture == null)
        {
            logger.LogWarning("Баффы: захват экрана не умеет вырезать строку баффов - распознавание выключено");
        }
    }

    /// <summary>Есть откуда взять картинку и разом с ней - свежий расклад полоски.</summary>
    public bool Available => capture != null && DateTime.UtcNow - BuffBarLayout.Received < TimeSpan.FromSeconds(LAYOUT_STALE_S);

    /// <summary>Виден ли бафф «<paramref name="name"/>» на полоске: узнан не дольше <see cref="HOLD_MS"/> назад и полоска доступна.</summary>
    public bool IsActive(string name)
    {
        Tracked t = Track(name);
        // Staleness of the layout turns every buff inactive, even inside HOLD_MS.
        return t.LastSeen != 0 && Stopwatch.GetElapsedTime(t.LastSeen).TotalMilliseconds < HOLD_MS && Available;
    }

    /// <summary>Запомнить «<paramref name="name"/>» к распознаванию и считать его иконки сразу; false - иконок для него нет.</summary>
    public bool Watch(string name)
    {
        Tracked t = Track(name);
        return t.Textures.Length != 0;
    }

    private Tracked Track(string name)
    {
        if (tracked.TryGetValue(name, out Tracked? t))
        {
            return t;
        }

        // The fast path avoids building the lambda closure. The GetOrAdd factory can run more than
        // once under a race, though only one Tracked is kept.
        return tracked.GetOrAdd(name, n =>
        {
            int[] textures = store.TexturesFor(n);

            if (logger.IsEnabled(LogLevel.Information))
            {
                if (textures.Length == 0)
                {
                    logger.LogInformation("Баффы: для «{Name}» не нашлось иконки - по картинке не узнать", n);
                }
                else
                {
                    logger.LogInformation("Баффы: слежу за «{Name}» по картинке, иконки {Textures}", n, string.Join(",", textures));
                }
            }

            foreach (int texture in textures)
            {
                // Loads the signatures up front so the first Update does not pay for them. The
                // return values are discarded.
                store.Get(texture);
            }

            return new Tracked(n, textures);
        });
    }

    /// <summary>Разбор строки баффов.</summary>
    public void Update()
    {
        if (capture == null || tracked.IsEmpty)
        {
            return;
        }

        if (lastUpdate != 0 && Stopwatch.GetElapsedTime(lastUpdate).TotalMilliseconds < UPDATE_INTERVAL_MS)
        {
            return;
        }

        // The timestamp is taken before the copy, so a failed TryCopy also waits a full interval
        // before retrying.
        lastUpdate = Stopwatch.GetTimestamp();

        // Расклад полоски: при его смене задаём новую вырезку снимка.
        int count = BuffBarLayout.Snapshot(slots, out long version);

        // layoutVersion starts at -1, so the first snapshot always sets Request. An empty layout
        // sets Request to Rectangle.Empty through Bounds.
        if (version != layoutVersion)
        {
            layoutVersion = version;
            capture.Request = Bounds(slots.AsSpan(0, count));
        }

        // Publishing empty results also clears the stored pixels, so SlotPng returns null until
        // the next good frame.
        if (count == 0 || !Available)
        {
            Publish(
                results: [],
                frame: [],
                area: Rectangle.Empty);

            // Без полоски узнавать нечего - прежний результат сброшен.
            return;
        }

        Rectangle area = default;

        // On a failed copy the previous results and pixels stay published. LastSeen is not
        // refreshed, so buffs drop out once HOLD_MS passes.
        if (!capture.TryCopy(ref pixels, ref area, ref lastFrame))
        {
            return;
        }

        // Rows are tightly packed 4-byte pixels. For example, an area 300 wide gives a stride of
        // 1200 bytes.
        int stride = area.Width * 4;
        long now = Stopwatch.GetTimestamp();
        SlotResult[] results = new SlotResult[count];

        for (int i = 0; i < count; i++)
        {
            results[i] = Recognize(i, slots[i], area, stride, now);
        }

        // TryCopy reuses the pixels buffer, which may be longer than this frame, so only
        // stride*Height bytes are passed. Publish copies them, so the next TryCopy can overwrite
        // pixels freely.
        Publish(results, pixels.AsSpan(0, stride * area.Height), area);
        ReportChanges();
        Summary(results);
    }

    /// <summary>Разбор одной кнопки полоски на текущем снимке.</summary>
    private SlotResult Recognize(int index, BuffBarLayout.Slot slot, Rectangle area, int stride, long now)
    {
        int x = slot.X - area.X;
        int y = slot.Y - area.Y;

        // Кнопка слишком мала или не целиком на снимке - не разбираем.
        if (slot.Size < IconSignature.MIN_SIZE || x < 0 || y < 0 || x + slot.Size > area.Width || y + slot.Size > area.Height)
        {
            // Index is one-based, here and in LastSlot.
            return new SlotResult(index + 1, slot.X, slot.Y, slot.Size, slot.Texture, null, 0, null, 0, 0);
        }

        // Подпись кнопки в двух обрезках: внутренняя часть иконки и почти вся иконка.
        IconSignature sig = IconSignature.From(pixels, stride, x, y, slot.Size, IconSignature.CROP);
        IconSignature bar = IconSignature.From(pixels, stride, x, y, slot.Size, IconSignature.ALT_CROP);

        // Текстура кнопки известна и принадлежит отслеживаемому баффу - узнаём по ней, не сравнивая пиксели.
        if (slot.Texture > 0)
        {
            foreach (Tracked owner in tracked.Values)
            {
                if (Array.IndexOf(owner.Textures, slot.Texture) >= 0)
                {
                    Seen(owner, 1.0f, index + 1, now);
                    LearnLive(owner, sig);

                    return new SlotResult(index + 1, slot.X, slot.Y, slot.Size, slot.Texture, owner.Name, 1.0f, owner.Name, 1.0f, 0);
                }
            }
        }

        // Сравниваем с эталонами иконок и с тем, как иконка уже выглядела на экране.
        Tracked? best = null;
        float bestScore = -1, bestMad = 0;

        foreach (Tracked t in tracked.Values)
        {
            foreach (int texture in t.Textures)
            {
                IconSignature? icon = store.Get(texture);

                if (icon == null)
                {
                    continue;
                }

                // Берём лучшее из двух обрезков
                (float score, float mad) = sig.Compare(icon);
                (float barScore, float barMad) = bar.Compare(icon);

                // Reference icons are compared with both crops. Live looks are compared with sig
                // only, because they were learned from sig.
                if (barScore > score)
                {
                    (score, mad) = (barScore, barMad);
                }

                // Strict > keeps the first candidate on ties. The order of tracked.Values is not
                // defined, so ties have no fixed winner.
                if (score > bestScore)
                {
                    best = t;
                    bestScore = score;
                    bestMad = mad;
                }
            }

            foreach (IconSignature live in t.Live)
            {
                (float score, float mad) = sig.Compare(live);

                if (score > bestScore)
                {
                    best = t;
                    bestScore = score;
                    bestMad = mad;
                }
            }
        }

        // Both limits must hold. bestMad is the difference of the highest-scoring candidate, not
        // the lowest difference seen. A score of 0.90 with a difference of 80 is rejected.
        bool found = best != null && bestScore >= MIN_CORRELATION && bestMad <= MAX_MAD;

        if (found)
        {
            Seen(best!, bestScore, index + 1, now);
        }

        // Лучшего кандидата показываем, даже если он не дотянул до порога - по нему видно,
        // почему бафф не узнан.
        return new SlotResult(
            index + 1, slot.X, slot.Y, slot.Size, slot.Texture,
            found ? best!.Name : null,
            found ? bestScore : 0,
            best?.Name,
            Math.Max(0, bestScore),
            bestMad);
    }

    // Сколько видов иконки с экрана держим на бафф и с какого сходства вид считается уже известным.
    private const int MAX_LIVE = 4;
    private const float LIVE_SAME = .97f;

    /// <summary>Запомнить, как иконка бафа выглядит на экране, если такого вида ещё нет.</summary>
    private static void LearnLive(Tracked t, IconSignature sig)
    {
        // Once four looks are stored, the list is never replaced, so the first four distinct looks
        // are kept for good.
        if (t.Live.Count >= MAX_LIVE)
        {
            return;
        }

        foreach (IconSignature icon in t.Live)
        {
            // Corr is the correlation score. The difference value is ignored here.
            if (sig.Compare(icon).Corr >= LIVE_SAME)
            {
                return;
            }
        }

        t.Live.Add(sig);
    }

    private static void Seen(Tracked t, float score, int slot, long now)
    {
        // LastSeen is a Stopwatch timestamp. 0 means never seen, and every reader checks for it.
        t.LastSeen = now;
        t.LastScore = score;
        t.LastSlot = slot;
    }

    /// <summary>Общая рамка всех кнопок полоски с запасом - её и вырезаем со снимка.</summary>
    private static Rectangle Bounds(ReadOnlySpan<BuffBarLayout.Slot> s)
    {
        if (s.IsEmpty)
        {
            return Rectangle.Empty;
        }

        // Slots with Size <= 0 are skipped. If all are skipped, the sentinels remain and Empty is
        // returned.
        int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;

        foreach (BuffBarLayout.Slot slot in s)
        {
            if (slot.Size <= 0)
            {
                continue;
            }

            left = Math.Min(left, slot.X);
            top = Math.Min(top, slot.Y);
            right = Math.Max(right, slot.X + slot.Size);
            bottom = Math.Max(bottom, slot.Y + slot.Size);
        }

        if (left == int.MaxValue)
        {
            return Rectangle.Empty;
        }

        // Only left and top are clamped at 0. For example, a single slot at x=1 with size 30 gives
        // left 0 and width 31+2-0=33.
        left = Math.Max(0, left - MARGIN);
        top = Math.Max(0, top - MARGIN);

        return new Rectangle(left, top, right + MARGIN - left, bottom + MARGIN - top);
    }

    /// <summary>Сохранить разбор последнего снимка вместе с его пикселями под одним замком.</summary>
    private void Publish(SlotResult[] results, ReadOnlySpan<byte> frame, Rectangle area)
    {
        lock (resultLock)
        {
            slotResults = results;

            // Буфер переиспользуем, пока размер снимка тот же.
            if (lastPixels.Length != frame.Length)
            {
                lastPixels = new byte[frame.Length];
            }

            frame.CopyTo(lastPixels);
            lastArea = area;
        }
    }

    /// <summary>Состояние отслеживаемых баффов, по имени.</summary>
    public TrackedInfo[] Watched => tracked.Values
        .OrderBy(t => t.Name)
        .Select(t => new TrackedInfo(
            t.Name,
            t.Textures,
            t.Textures.Count(x => store.Get(x) != null),
            t.LastSeen != 0 && Stopwatch.GetElapsedTime(t.LastSeen).TotalMilliseconds < HOLD_MS,
            t.LastScore,
            t.LastSlot,
            t.LastSeen == 0 ? double.PositiveInfinity : Stopwatch.GetElapsedTime(t.LastSeen).TotalSeconds))
        .ToArray();

    /// <summary>PNG кнопки последнего снимка: вырезка с экрана, не иконка из файлов; null, если кнопки на снимке нет.</summary>
    public byte[] SlotPng(SlotResult r)
    {
        // x and y are computed from r under the lock, so they match the same lastArea the pixels
        // belong to.
        int x, y;

        lock (resultLock)
        {
            x = r.X - lastArea.X;
            y = r.Y - lastArea.Y;

            // Кнопка вне последнего снимка - лучше пусто, чем чужие пиксели
            if (lastArea.Width == 0 || x < 0 || y < 0 || x + r.Size > lastArea.Width || y + r.Size > lastArea.Height)
            {
                // Returns null when the slot is not fully inside the last published frame. Before
                // any frame is published, lastArea is empty with width 0, so every call lands
                // here.
                return null!;
            }

            using Image<Bgra32> source = Image.LoadPixelData<Bgra32>(MemoryMarshal.Cast<byte, Bgra32>(lastPixels), lastArea.Width, lastArea.Height);
            using Image<Bgra32> crop = source.Clone(c => c.Crop(new Rectangle(x, y, r.Size, r.Size)).Resize(THUMB_SIZE, THUMB_SIZE));
            using MemoryStream png = new();
            crop.SaveAsPng(png);
            return png.ToArray();
        }
    }

    /// <summary>Ссылка на иконку с номером <paramref name="texture"/>.</summary>
    public string IconUrl(int texture)
    {
        return store.IconUrl(texture);
    }

    /// <summary>Что разобрано на одной кнопке полоски: где она, что узнано и насколько уверенно.</summary>
    public sealed record SlotResult(
        int Index,
        int X,
        int Y,
        int Size,
        int Texture,
        string? Name,
        float Score,
        string? BestName,
        float BestScore,
        float Mad);

    /// <summary>Состояние отслеживаемого бафа: его иконки, сколько из них загружено и когда он был виден.</summary>
    public sealed record TrackedInfo(
        string Name,
        int[] Textures,
        int Loaded,
        bool Active,
        float LastScore,
        int LastSlot,
        double SecondsSinceSeen);

    /// <summary>Запомнить все баффы из <paramref name="names"/> к распознаванию и подгрузить их иконки сразу.</summary>
    public void WatchAll(IEnumerable<string> names)
    {
        foreach (string name in names)
        {
            Track(name);
        }
    }

    /// <summary>Кого и как узнаём, сменилось ли с прошлого раза.</summary>
    private void ReportChanges()
    {
        if (!logger.IsEnabled(LogLevel.Information))
        {
            return;
        }

        foreach (Tracked t in tracked.Values)
        {
            // Unlike IsActive, this ignores Available.
            bool active = t.LastSeen != 0 && Stopwatch.GetElapsedTime(t.LastSeen).TotalMilliseconds < HOLD_MS;

            if (active != t.Reported)
            {
                t.Reported = active;

                if (active)
                {
                    logger.LogInformation(
                        "Баффы: «{Name}» виден на кнопке {Slot} (сходство {Score:F2})",
                        t.Name, t.LastSlot, t.LastScore);
                }
                else
                {
                    logger.LogInformation("Баффы: «{Name}» пропал из строки баффов", t.Name);
                }
            }
        }
    }

    /// <summary>Сводка по кнопкам полоски в лог: при изменении, но не чаще раза в несколько секунд, а без изменений - раз в пять минут.</summary>
    private void Summary(SlotResult[] results)
    {
        if (!logger.IsEnabled(LogLevel.Information))
        {
            return;
        }

        StringBuilder sb = new();

        foreach (SlotResult r in results)
        {
            if (sb.Length > 0)
            {
                sb.Append(" | ");
            }

            sb.Append(r.Index).Append(": ");

            if (r.Name != null)
            {
                sb.Append(r.Name).Append(' ').Append(r.Score.ToString("F2", CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append("? (").Append(r.BestName ?? "-").Append(' ')
                    .Append(r.BestScore.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" d")
                    .Append(r.Mad.ToString("F0", CultureInfo.InvariantCulture))
                    .Append(')');
            }
        }

        // Одинаковую сводку повторяем только раз в пять минут.
        string text = string.Join(",", results.Select(r => r.Name ?? "?"));

        if (lastSummary != 0)
        {
            double since = Stopwatch.GetElapsedTime(lastSummary).TotalSeconds;

            // A change within 5 seconds is not lost. lastSummaryText keeps the old value, so the
            // change is logged on a later call.
            if (since < SUMMARY_MIN_S || (text == lastSummaryText && since < SUMMARY_INTERVAL_S))
            {
                return;
            }
        }

        lastSummaryText = text;
        lastSummary = Stopwatch.GetTimestamp();

        logger.LogInformation("Баффы по картинке ({Count}): {Slots}", results.Length, sb.ToString());
    }

    private sealed class Tracked(string name, int[] textures)
    {
        public string Name { get; } = name;

        /// <summary>Номера иконок этого бафа.</summary>
        public int[] Textures { get; } = textures;
        public long LastSeen;
        public float LastScore;
        public int LastSlot;
        public bool Reported;

        /// <summary>Как иконка этого бафа выглядела на экране - не больше <see cref="MAX_LIVE"/> видов.</summary>
        public readonly List<IconSignature> Live = [];
    }
}
