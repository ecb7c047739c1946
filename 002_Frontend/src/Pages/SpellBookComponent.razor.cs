/*
 * Builds three cards: the game's action-bar slots, the spellbook and the class-trainer rank list.
 * Each card is drawn from a cached list that is rebuilt from the injected readers, not on every
 * render. OnInitialized subscribes to the addon and texture events and fills all three caches
 * once. After that, those events go through QueueRebuild, which throttles the work and runs it on
 * the renderer's context via InvokeAsync. Rebuild refreshes the action bar first, because
 * spellbook cast times are read from the bar slots, and it re-renders only when a compared value
 * changed. Dispose removes both handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Core;
using Core.Database;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SharedLib;
using SharedLib.Extensions;

namespace Frontend.Pages
{
    /// <summary>
    /// Implementing IDisposable makes the framework call Dispose when the component is removed.
    /// That detaches the handlers, so the readers' events stop holding this instance.
    /// </summary>
    public class SpellBookComponent : ComponentBase, IDisposable
    {
        /// <summary>
        /// The null! initializers only silence nullable warnings. The framework assigns every
        /// [Inject] property before OnInitialized runs.
        /// </summary>
        [Inject] private ForeverCatalog catalog { get; set; } = null!;
        [Inject] private SpellDB spellDB { get; set; } = null!;
        [Inject] private PlayerReader playerReader { get; set; } = null!;
        [Inject] private IBotController botController { get; set; } = null!;
        [Inject] private IAddonReader addonReader { get; set; } = null!;
        [Inject] private WApi api { get; set; } = null!;
        [Inject] private IconDB iconDB { get; set; } = null!;
        [Inject] private ActionBarTextureReader textureReader { get; set; } = null!;
        [Inject] private ActionBarCastTimeReader castTimeReader { get; set; } = null!;
        [Inject] private SpellBookReader spellBookReader { get; set; } = null!;

        /// <summary>
        /// One populated slot. Slot is 1-based, TextureId 0 means no icon, CastTimeMs 0 counts as
        /// instant, and IconUrl is null when TextureId is 0. As a record it compares by value on
        /// every field, which lets Rebuild detect bar changes with SequenceEqual.
        /// </summary>
        private record SlotEntry(
            int Slot,
            int TextureId,
            int CastTimeMs,
            string Name,
            string IconUrl);

        /// <summary>
        /// Results of RebuildActionBar. populatedCount always equals instantCount plus
        /// castbarCount, and all four are replaced together.
        /// </summary>
        private List<SlotEntry> slotEntries = [];
        private int populatedCount;
        private int instantCount;
        private int castbarCount;

        /// <summary>
        /// lastSpellbookHash is the reader hash seen when cachedSpells was last built. Both
        /// OnAddonDataChanged and Rebuild compare against it to decide whether the spellbook is
        /// stale.
        /// </summary>
        private List<SpellDisplayEntry> cachedSpells = [];
        private int lastSpellbookHash;
        /// <summary>
        /// CastTimeMs is null when no bar slot's icon maps to the spell, and 0 when the slot
        /// reports instant. The spellbook table draws these two cases differently.
        /// </summary>
        private record SpellDisplayEntry(
            Spell Spell,
            string IconUrl,
            int? CastTimeMs);

        /// <summary>
        /// The four counters tally entries by state across all groups, whatever the showAllRanks
        /// switch says. lastTrainerLevel holds -1 until RebuildTrainer records the player's level.
        /// showAllRanks is toggled by the switch in the trainer card header.
        /// </summary>
        private List<TrainerGroup> trainerGroups = [];
        private int trainableCount;
        private int knownCount;
        private int supersededCount;
        private int lockedCount;
        private int lastTrainerLevel = -1;
        private bool showAllRanks;

        /// <summary>
        /// RequiredLevel is copied from the spell's Level. The table prints a dash when it is 0 or
        /// less.
        /// </summary>
        private record TrainerEntry(
            int SpellId,
            string Name,
            int RequiredLevel,
            TrainableState State,
            string IconUrl);

        /// <summary>
        /// Variable is the class-config variable name that starts with SPELL_. Entries follow the
        /// order of that variable's id array.
        /// </summary>
        private record TrainerGroup(
            string Variable,
            List<TrainerEntry> Entries);

        /// <summary>
        /// Slots are numbered 1..totalSlots here, while the cast-time reader is indexed
        /// 0..totalSlots-1.
        /// </summary>
        private const int totalSlots = ActionBarTextureReader.SLOTS;
        /// <summary>
        /// Minimum gap between rebuilds. While addon events keep arriving and nothing changes, the
        /// 2000 ms fallback in OnAddonDataChanged still forces a rebuild about every 2 s.
        /// </summary>
        private const int REBUILD_MS = 500;

        /// <summary>
        /// actionBarDirty is set by texture events and cleared only in Rebuild, so a texture change
        /// that the throttle drops stays pending. lastRebuild starts at MinValue so the first
        /// throttle check passes. rebuildQueued is 0 or 1 and is an int so Interlocked can swap it.
        /// </summary>
        private bool actionBarDirty = false;
        private DateTime lastRebuild = DateTime.MinValue;
        private int rebuildQueued = 0;

        /// <summary>
        /// Subscribing before the first build means a change that arrives during these builds still
        /// queues a rebuild. The synchronous builds give the first render data to show.
        /// </summary>
        protected override void OnInitialized()
        {
            addonReader.AddonDataChanged += OnAddonDataChanged;
            textureReader.TextureChanged += OnTextureChanged;
            RebuildActionBar();
            RebuildSpellbook();
            RebuildTrainer();
        }

        /// <summary>
        /// Unsubscribes exactly the two handlers added in OnInitialized.
        /// </summary>
        public void Dispose()
        {
            addonReader.AddonDataChanged -= OnAddonDataChanged;
            textureReader.TextureChanged -= OnTextureChanged;
        }

        // Перемальовка планується через InvokeAsync. Панель перебудовується при змінах
        // панелі, книги заклинань і рівня (перелік з тренера залежить від рівня),
        // а решта - раз на 2 с про запас.
        private void OnAddonDataChanged()
        {
            // A texture event dropped by QueueRebuild's throttle leaves actionBarDirty true. The
            // next addon event then retries it here without needing a new texture event.
            if (actionBarDirty
                || spellBookReader.Hash != lastSpellbookHash
                || lastTrainerLevel != playerReader.Level.Value
                || DateTime.UtcNow - lastRebuild > TimeSpan.FromMilliseconds(2000))
            {
                QueueRebuild();
            }
        }

        /// <summary>
        /// slot and textureId are ignored. RebuildActionBar rereads every slot anyway.
        /// </summary>
        private void OnTextureChanged(int slot, int textureId)
        {
            actionBarDirty = true;
            QueueRebuild();
        }

        // Interlocked - бо події читання приходять з різних потоків пулу
        private void QueueRebuild()
        {
            // A throttled call is dropped, not deferred. Example: a texture event 200 ms after a
            // rebuild returns here, and the next addon event at least 500 ms after that rebuild
            // sees actionBarDirty and queues it.
            if (DateTime.UtcNow - lastRebuild < TimeSpan.FromMilliseconds(REBUILD_MS)) return;

            // Exchange returns the old value, so 1 means a rebuild is already waiting on the
            // dispatcher and this caller backs off.
            if (Interlocked.Exchange(ref rebuildQueued, 1) == 1) return;

            // InvokeAsync runs the delegate on the component's synchronization context, so the
            // rebuild and StateHasChanged cannot overlap a render.
            _ = InvokeAsync(() =>
            {
                try
                {
                    Rebuild();
                }
                finally
                {
                    // These run in finally so a throwing Rebuild still reopens the gate; otherwise
                    // rebuildQueued would stay 1 and block every later rebuild. lastRebuild is
                    // taken after the work, so the 500 ms gap counts from the end of the rebuild.
                    lastRebuild = DateTime.UtcNow;
                    Volatile.Write(ref rebuildQueued, 0);
                }
            });
        }

        private void Rebuild()
        {
            // Snapshot the slots, counters and hash before any rebuild, because RebuildActionBar,
            // RebuildSpellbook and RebuildTrainer replace them. The comparisons below need the
            // values from before this pass.
            int prevHash = lastSpellbookHash;
            int prevTrainable = trainableCount;
            var prevSlots = slotEntries;

            // Clearing the flag before rereading the bar means a texture event that lands during
            // this pass sets it again and is handled next time.
            bool slotsDirty = actionBarDirty;
            actionBarDirty = false;
            RebuildActionBar();
            // Equal slot lists have equal counts; a slot's cast time can also change with its
            // texture and the counts unchanged.
            bool barChanged = !slotEntries.SequenceEqual(prevSlots);

            // The spellbook can also be rebuilt for bar reasons alone, which is why the hash test
            // is kept separate.
            bool spellbookChanged = prevHash != spellBookReader.Hash;
            // The bar is part of this test because cast times in the spellbook come from the bar
            // through BuildSpellCastTimeLookup.
            if (spellbookChanged || slotsDirty || barChanged)
                RebuildSpellbook();

            // Trainer states depend on the known spells and the player's level, not on the bar.
            if (spellbookChanged || lastTrainerLevel != playerReader.Level.Value)
                RebuildTrainer();

            // A level change that leaves trainableCount unchanged rebuilds the trainer lists but
            // does not call StateHasChanged here.
            if (slotsDirty || barChanged || spellbookChanged || prevTrainable != trainableCount)
            {
                StateHasChanged();
            }
        }

        private void RebuildActionBar()
        {
            List<SlotEntry> list = new(totalSlots);
            int populated = 0, instant = 0, cast = 0;

            // Walks every slot in order, so slotEntries stays sorted by Slot.
            for (int slot = 1; slot <= totalSlots; slot++)
            {
                // Only the out value is used here; the bool result is not checked, unlike in
                // BuildSpellCastTimeLookup.
                textureReader.TryGetTexture(slot, out int textureId);
                int castTime = castTimeReader.GetBySlotIndex(slot - 1);
                // A slot is skipped only when both values are zero. Example: textureId 0 with
                // castTime 1500 is still counted as populated and castbar, gets the empty-slot
                // label and has no icon.
                if (textureId == 0 && castTime == 0) continue;

                populated++;
                // Any cast time that is not positive counts as instant.
                if (castTime > 0) cast++; else instant++;

                string name = ResolveSlotName(slot, textureId);
                // A null URL makes the table draw a grey placeholder square.
                string iconUrl = textureId > 0 ? iconDB.GetIconUrl(textureId, 18) : null;

                list.Add(new SlotEntry(slot, textureId, castTime, name, iconUrl));
            }

            // A new list is assigned instead of changing the old one, so prevSlots in Rebuild
            // still holds the previous contents for SequenceEqual.
            slotEntries = list;
            populatedCount = populated;
            instantCount = instant;
            castbarCount = cast;
        }

        /// <summary>
        /// Tries, in order: a placeholder for no texture; the catalog's slot-to-spell map, named
        /// from the catalog or else SpellDB; names registered for the icon; and, when an icon has
        /// several names, a match against the class profile's actions.
        /// </summary>
        private string ResolveSlotName(int slot, int textureId)
        {
            if (textureId == 0) return "(пусто)";

            // If the slot maps to a spell id that neither source can name, the method falls
            // through to the icon lookup below rather than giving up.
            if (catalog.TryGetSlotSpell(slot, out int spellId))
            {
                if (catalog.TryGetSpell(spellId, out var entry) && entry != null)
                    return entry.Name;

                if (spellDB.Spells.TryGetValue(spellId, out var spell))
                    return spell.Name;
            }

            // Кнопки без slot-ID (напр. макроси): icon ID - єдиний ключ назви.
            string[] names = iconDB.GetSpellNamesForDisplay(textureId);
            // No name known for this icon gets a placeholder label, not an empty cell.
            if (names.Length == 0) return "(предмет или неизвестная иконка)";
            if (names.Length == 1) return names[0];

            // Кілька назв на одній текстурі: перевага назві з профілю класу.
            var config = botController.ClassConfig;
            if (config != null)
            {
                // Sections are searched in this order, and each action sequence from start to end.
                // The first action that matches any candidate wins. Example: names [A, B] and a
                // Combat action "!b" return "B", spelled as in names.
                foreach (var actions in new[] { config.Pull, config.Combat, config.Adhoc,
                    config.Parallel, config.Flee, config.Form })
                {
                    foreach (var action in actions.Sequence)
                    {
                        // Leading '!' characters are removed before the case-insensitive
                        // comparison.
                        string planned = action.Name.TrimStart('!');
                        foreach (var name in names)
                            if (name.Equals(planned, StringComparison.OrdinalIgnoreCase)) return name;
                    }
                }
            }

            // With no profile or no matching action, the first registered name is used.
            return names[0];
        }

        private void RebuildSpellbook()
        {
            // The hash is recorded before reading ids, so lastSpellbookHash reflects the data this
            // pass was meant to show.
            lastSpellbookHash = spellBookReader.Hash;
            var castTimes = BuildSpellCastTimeLookup();

            var ids = spellBookReader.SpellIds;
            var list = new List<SpellDisplayEntry>(ids.Length);
            // One Spell variable is filled by ref on each lookup and then stored into the entry.
            Spell spell = default;
            foreach (int id in ids)
            {
                // Ids that cannot be resolved are skipped, so cachedSpells can be shorter than
                // SpellIds. The card header shows spellBookReader.Count, not this list's size.
                if (!spellBookReader.TryGetValue(id, ref spell)) continue;

                string iconUrl = iconDB.GetIconUrlForSpell(id, 18);
                // The cast time is null both when no slot has a mapped texture (lookup is null)
                // and when this id is not mapped.
                int? castTime = castTimes != null && castTimes.TryGetValue(id, out int ms) ? ms : null;

                list.Add(new SpellDisplayEntry(spell, iconUrl, castTime));
            }

            // Groups ranks of one spell together. Example: "Fireball (Rank 2)" at level 6 and
            // "Fireball" at level 1 both sort under "Fireball", then by level 1 before 6.
            cachedSpells = list
                .OrderBy(e => GetBaseSpellName(e.Spell.Name))
                .ThenBy(e => e.Spell.Level)
                .ToList();
        }

        // Якщо два різні spellID використовують одну текстуру, бере каст-тайм зі слота
        private Dictionary<int, int> BuildSpellCastTimeLookup()
        {
            // Created only when a slot yields spell ids. A null return tells RebuildSpellbook that
            // no cast times are known at all.
            Dictionary<int, int> lookup = null;

            for (int slot = 1; slot <= totalSlots; slot++)
            {
                // Unlike RebuildActionBar, a failed texture read or texture 0 is skipped outright,
                // so a slot with a cast time but no icon adds nothing here.
                if (!textureReader.TryGetTexture(slot, out int textureId) || textureId == 0)
                    continue;

                int castTime = castTimeReader.GetBySlotIndex(slot - 1);

                // All spell ids that share this texture, each of which gets this slot's cast time.
                ReadOnlySpan<int> spellIds = iconDB.GetSpellIds(textureId);
                if (spellIds.Length == 0) continue;

                if (lookup == null) lookup = [];

                // A later slot overwrites an earlier one for the same id. Example: slots 2 and 7
                // with the same texture and cast times 0 and 2500 leave 2500 for every id of that
                // texture.
                foreach (int spellId in spellIds)
                    lookup[spellId] = castTime;
            }

            return lookup;
        }

        private void RebuildTrainer()
        {
            // Reset before the config check, so with no class profile the card shows zero counts
            // and its empty-state message.
            trainerGroups = [];
            trainableCount = knownCount = supersededCount = lockedCount = 0;

            int playerLevel = playerReader.Level.Value;
            // The level is recorded before the null-config return. Otherwise, with no profile
            // loaded, OnAddonDataChanged would see a level mismatch on every event.
            lastTrainerLevel = playerLevel;

            ClassConfiguration config = botController.ClassConfig;
            if (config == null) return;

            Spell spell = default;
            foreach (var (variable, ranks) in config.IntVariables)
            {
                // Only variables whose names start with SPELL_, compared case-insensitively, are
                // treated as rank lists. Their values are spell ids.
                if (!variable.StartsWith("SPELL_", StringComparison.OrdinalIgnoreCase)) continue;

                var entries = new List<TrainerEntry>(ranks.Length);
                // Computed once per group and used to override states of the ranks before it.
                int firstUnsettled = TrainerSpells.FirstUnsettledRank(ranks, spellBookReader);
                for (int i = 0; i < ranks.Length; i++)
                {
                    int spellId = ranks[i];

                    // GetState also fills spell by ref, and the name and level below are read from
                    // it.
                    TrainableState state = TrainerSpells.GetState(spellId, spellBookReader, spellDB, playerLevel,
                        ref spell);

                    // Ranks before the first unsettled index that are not Known are shown as
                    // superseded. Example: firstUnsettled 2, rank 0 Trainable becomes Superseded,
                    // and rank 1 Known stays Known.
                    if (state != TrainableState.Known && i < firstUnsettled)
                        state = TrainableState.Superseded;

                    // A state outside these four is not counted in any badge but is still listed,
                    // with the warning badge from the render switch.
                    switch (state)
                    {
                        case TrainableState.Trainable: trainableCount++; break;
                        case TrainableState.Known: knownCount++; break;
                        case TrainableState.Superseded: supersededCount++; break;
                        case TrainableState.Locked: lockedCount++; break;
                    }

                    // A spell with no name is shown as # followed by its id.
                    string name = string.IsNullOrEmpty(spell.Name) ? $"#{spellId}" : spell.Name;
                    string iconUrl = iconDB.GetIconUrlForSpell(spellId, 18);
                    entries.Add(new TrainerEntry(spellId, name, spell.Level, state, iconUrl));
                }

                // A variable with an empty id array produces no group.
                if (entries.Count > 0)
                    trainerGroups.Add(new TrainerGroup(variable, entries));
            }

            // Спочатку групи з тим, що можна вивчити - їх і треба бачити першими
            trainerGroups = trainerGroups
                .OrderByDescending(g => g.Entries.Any(e => e.State == TrainableState.Trainable))
                .ThenBy(g => g.Variable)
                .ToList();
        }

        // Групи з порожнім списком після фільтра не показуються зовсім, щоб
        // список не розпухав нулями.
        private IEnumerable<TrainerEntry> VisibleEntries(TrainerGroup group) => showAllRanks
            ? group.Entries
            : group.Entries.Where(e => e.State == TrainableState.Trainable);

        /// <summary>
        /// With showAllRanks set, this returns trainerGroups itself. Otherwise it builds a new
        /// filtered list on each access.
        /// </summary>
        private List<TrainerGroup> visibleGroups => showAllRanks
            ? trainerGroups
            : trainerGroups.Where(g => VisibleEntries(g).Any()).ToList();

        /// <summary>
        /// Strips a trailing parenthesised part for sorting. A name with no '(' or starting with
        /// '(' is returned whole, and "X (Rank 3)" becomes "X".
        /// </summary>
        private static string GetBaseSpellName(string name)
        {
            int parenIdx = name.IndexOf('(');
            return parenIdx > 0 ? name[..parenIdx].Trim() : name;
        }

        /// <summary>
        /// Hand-built render tree. Each sequence number is a fixed literal tied to its call site,
        /// and Blazor's diff matches frames by it, so numbers must not be computed; a new call
        /// needs its own number. Inside loops the same numbers repeat on each iteration.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "card mt-1");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "card-header d-flex justify-content-between align-items-center");
            __builder.OpenElement(4, "span");
            // Header shows populated slots out of totalSlots, then the instant and castbar badges
            // and the InitButton component.
            __builder.AddMarkupContent(5, "Панель действий (занято ");
            __builder.AddContent(6, populatedCount);
            __builder.AddMarkupContent(7, " из ");
            __builder.AddContent(8, totalSlots);
            __builder.AddContent(9, ")");
            __builder.CloseElement();
            // Whitespace markup frames keep the spacing between inline elements.
            __builder.AddMarkupContent(10, "\r\n        ");
            __builder.OpenElement(11, "div");
            __builder.OpenElement(12, "span");
            __builder.AddAttribute(13, "class", "badge bg-secondary me-1");
            __builder.AddContent(14, instantCount);
            __builder.AddMarkupContent(15, " мгновенных");
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\r\n            ");
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "badge bg-info me-1");
            __builder.AddContent(19, castbarCount);
            __builder.AddMarkupContent(20, " с произнесением");
            __builder.CloseElement();
            __builder.AddMarkupContent(21, "\r\n            ");
            __builder.OpenComponent<InitButton>(22);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "\r\n    ");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "card-body p-0");
            // With no populated slot, a message replaces the table. It says the addon must be
            // running and a class profile loaded, and that cast times come from the game with
            // talents applied.
            if (populatedCount == 0)
            {
                __builder.AddMarkupContent(26,
                    "<div class=\"p-3 text-muted\">\r\n                Кнопки панели ещё не прочитаны. Нужен запущенный аддон и загруженный профиль класса.\r\n                <br>\r\n                <small>Время произнесения аддон берёт из игры, с учётом талантов.</small></div>");
            }
            else
            {
                __builder.OpenElement(27, "div");
                __builder.AddAttribute(28, "class", "table-responsive");
                __builder.OpenElement(29, "table");
                __builder.AddAttribute(30, "class", "table table-sm table-striped table-hover mb-0");
                __builder.AddMarkupContent(31,
                    "<thead class=\"sticky-top bg-dark\"><tr><th style=\"width: 60px;\">Кнопка</th>\r\n                            <th style=\"width: 40px;\"></th>\r\n                            <th>Заклинание / предмет / макрос</th>\r\n                            <th style=\"width: 120px;\">Произнесение</th>\r\n                            <th style=\"width: 100px;\">Тип</th></tr></thead>\r\n                    ");
                __builder.OpenElement(32, "tbody");
                // One row per cached slot, in slot order.
                foreach (var entry in slotEntries)
                {
                    __builder.OpenElement(33, "tr");

                    __builder.OpenElement(34, "td");
                    __builder.AddAttribute(35, "class", "align-middle text-muted");
                    __builder.AddContent(36, entry.Slot);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(37, "\r\n                                ");

                    __builder.OpenElement(38, "td");
                    __builder.AddAttribute(39, "class", "align-middle");
                    // A slot without a texture gets a grey square of the same size, so the columns
                    // stay aligned.
                    if (!string.IsNullOrEmpty(entry.IconUrl))
                    {
                        __builder.OpenElement(40, "img");
                        __builder.AddAttribute(41, "src", entry.IconUrl);
                        __builder.AddAttribute(42, "alt");
                        __builder.AddAttribute(43, "style", "width: 24px; height: 24px; border-radius: 4px;");
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.AddMarkupContent(44, "<div style=\"width: 24px; height: 24px; background: #333; border-radius: 4px;\"></div>");
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(45, "\r\n                                ");

                    __builder.OpenElement(46, "td");
                    __builder.AddAttribute(47, "class", "align-middle");
                    __builder.AddContent(48, entry.Name);
                    // The icon number follows the name only when there is a texture.
                    if (entry.TextureId > 0)
                    {
                        __builder.OpenElement(49, "span");
                        __builder.AddAttribute(50, "class", "text-muted ms-2");
                        __builder.AddAttribute(51, "style", "font-size: 0.75rem;");
                        __builder.AddAttribute(52, "title", "Номер иконки");
                        __builder.AddContent(53, "#");
                        __builder.AddContent(54, entry.TextureId);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(55, "\r\n                                ");

                    __builder.OpenElement(56, "td");
                    __builder.AddAttribute(57, "class", "align-middle");
                    // Exactly 0 shows as instant. Otherwise both units are shown: 1500 gives "1500
                    // мс (1.5 с)", and the decimal separator follows the current culture.
                    if (entry.CastTimeMs == 0)
                    {
                        __builder.AddMarkupContent(58, "<span class=\"text-muted\">мгновенно</span>");
                    }
                    else
                    {
                        __builder.OpenElement(59, "span");
                        __builder.AddContent(60, entry.CastTimeMs);
                        __builder.AddMarkupContent(61, " мс");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(62, "\r\n                                        ");
                        __builder.OpenElement(63, "span");
                        __builder.AddAttribute(64, "class", "text-muted ms-1");
                        __builder.AddContent(65, "(");
                        __builder.AddContent(66, (entry.CastTimeMs / 1000f).ToString("0.0"));
                        __builder.AddMarkupContent(67, " с)");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(68, "\r\n                                ");

                    __builder.OpenElement(69, "td");
                    __builder.AddAttribute(70, "class", "align-middle");
                    // Uses the same positive test as the counters in RebuildActionBar, so badge
                    // totals match the header.
                    if (entry.CastTimeMs > 0)
                    {
                        __builder.AddMarkupContent(71, "<span class=\"badge bg-info\">с полосой</span>");
                    }
                    else
                    {
                        __builder.AddMarkupContent(72, "<span class=\"badge bg-secondary\">мгновенное</span>");
                    }
                    __builder.CloseElement();

                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(73, "\r\n\r\n");

            __builder.OpenElement(74, "div");
            __builder.AddAttribute(75, "class", "card mt-3");
            __builder.OpenElement(76, "div");
            __builder.AddAttribute(77, "class", "card-header d-flex justify-content-between align-items-center");
            __builder.OpenElement(78, "span");
            __builder.AddMarkupContent(79, "Книга заклинаний (");
            // The count comes straight from the reader, so it can differ from the number of rows
            // when some ids could not be resolved.
            __builder.AddContent(80, spellBookReader.Count);
            __builder.AddContent(81, ")");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(82, "\r\n    ");
            __builder.OpenElement(83, "div");
            __builder.AddAttribute(84, "class", "card-body p-0");
            // An empty spellbook gets an explanation that the client gives addons no spellbook
            // access, and that the bot learns spells from the bar instead.
            if (spellBookReader.Count == 0)
            {
                __builder.AddMarkupContent(85,
                    "<div class=\"p-3 text-muted\">\r\n                Клиент WoW Forever 1.60 не даёт аддонам читать книгу заклинаний, поэтому список пуст. Бот узнаёт заклинания по кнопкам на панели действий (таблица выше) - этого ему хватает для боя.\r\n            </div>");
            }
            else
            {
                __builder.OpenElement(86, "div");
                __builder.AddAttribute(87, "class", "table-responsive");
                __builder.OpenElement(88, "table");
                __builder.AddAttribute(89, "class", "table table-sm table-striped table-hover mb-0");
                __builder.AddMarkupContent(90,
                    "<thead class=\"sticky-top bg-dark\"><tr><th style=\"width: 40px;\"></th>\r\n                            <th>Заклинание</th>\r\n                            <th style=\"width: 120px;\">Произнесение</th>\r\n                            <th style=\"width: 80px;\">Уровень</th>\r\n                            <th style=\"width: 80px;\">ID</th></tr></thead>\r\n                    ");
                __builder.OpenElement(91, "tbody");
                foreach (var entry in cachedSpells)
                {
                    __builder.OpenElement(92, "tr");

                    __builder.OpenElement(93, "td");
                    __builder.AddAttribute(94, "class", "align-middle");
                    if (!string.IsNullOrEmpty(entry.IconUrl))
                    {
                        __builder.OpenElement(95, "img");
                        __builder.AddAttribute(96, "src", entry.IconUrl);
                        __builder.AddAttribute(97, "alt", entry.Spell.Name);
                        __builder.AddAttribute(98, "style", "width: 24px; height: 24px; border-radius: 4px;");
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.AddMarkupContent(99, "<div style=\"width: 24px; height: 24px; background: #333; border-radius: 4px;\"></div>");
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(100, "\r\n                                ");

                    __builder.OpenElement(101, "td");
                    __builder.AddAttribute(102, "class", "align-middle");
                    __builder.OpenElement(103, "a");
                    // The link is the api.SpellId prefix followed by the id. The data-wowhead
                    // attribute carries "spell=" and the id.
                    __builder.AddAttribute(104, "href", $"{api.SpellId}{entry.Spell.Id}");
                    __builder.AddAttribute(105, "target", "_blank");
                    __builder.AddAttribute(106, "data-wowhead", "spell=" + entry.Spell.Id.ToString());
                    __builder.AddAttribute(107, "style", "text-decoration: none;");
                    __builder.AddContent(108, entry.Spell.Name);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(109, "\r\n                                ");

                    __builder.OpenElement(110, "td");
                    __builder.AddAttribute(111, "class", "align-middle");
                    // Three cases: positive shows ms and seconds, exactly 0 shows instant, and any
                    // other value, null included, shows a dash whose tooltip says the spell is not
                    // on the bar.
                    if (entry.CastTimeMs is int castMs && castMs > 0)
                    {
                        __builder.OpenElement(112, "span");
                        __builder.AddContent(113, castMs);
                        __builder.AddMarkupContent(114, " мс");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(115, "\r\n                                        ");
                        __builder.OpenElement(116, "span");
                        __builder.AddAttribute(117, "class", "text-muted ms-1");
                        __builder.AddContent(118, "(");
                        __builder.AddContent(119, (castMs / 1000f).ToString("0.0"));
                        __builder.AddMarkupContent(120, " с)");
                        __builder.CloseElement();
                    }
                    else if (entry.CastTimeMs == 0)
                    {
                        __builder.AddMarkupContent(121, "<span class=\"text-muted\">мгновенно</span>");
                    }
                    else
                    {
                        __builder.AddMarkupContent(122, "<span class=\"text-muted\" title=\"Заклинания нет на панели - время произнесения неизвестно\">—</span>");
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(123, "\r\n                                ");

                    __builder.OpenElement(124, "td");
                    __builder.AddAttribute(125, "class", "align-middle text-muted");
                    __builder.AddContent(126, entry.Spell.Level);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(127, "\r\n                                ");

                    __builder.OpenElement(128, "td");
                    __builder.AddAttribute(129, "class", "align-middle text-muted");
                    __builder.AddContent(130, entry.Spell.Id);
                    __builder.CloseElement();

                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(131, "\r\n\r\n");

            __builder.OpenElement(132, "div");
            __builder.AddAttribute(133, "class", "card mt-3");
            __builder.OpenElement(134, "div");
            __builder.AddAttribute(135, "class", "card-header d-flex justify-content-between align-items-center");
            __builder.OpenElement(136, "span");
            // The header count is trainableCount over all groups, whatever the switch says.
            __builder.AddMarkupContent(137, "Тренер класса (можно выучить: ");
            __builder.AddContent(138, trainableCount);
            __builder.AddContent(139, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(140, "\r\n        ");
            __builder.OpenElement(141, "div");
            __builder.AddAttribute(142, "class", "d-flex align-items-center");
            __builder.OpenElement(143, "div");
            __builder.AddAttribute(144, "class", "form-check form-switch me-3 mb-0");
            __builder.OpenElement(145, "input");
            __builder.AddAttribute(146, "class", "form-check-input");
            __builder.AddAttribute(147, "type", "checkbox");
            __builder.AddAttribute(148, "role", "switch");
            __builder.AddAttribute(149, "id", "trainerShowAll");
            // Two-way binding: the change callback writes showAllRanks, and the callback's event
            // handling re-renders the component with the new filter.
            __builder.AddAttribute(150, "checked", BindConverter.FormatValue(showAllRanks));
            __builder.AddAttribute(151, "onchange", EventCallback.Factory.CreateBinder(this,
                (bool value) => showAllRanks = value, showAllRanks));
            // Tells the renderer the browser itself updates "checked", so the diff does not fight
            // the user's click.
            __builder.SetUpdatesAttributeName("checked");
            __builder.CloseElement();
            __builder.AddMarkupContent(152, "\r\n                ");
            __builder.AddMarkupContent(153,
                "<label class=\"form-check-label\" for=\"trainerShowAll\" style=\"font-size: 0.85rem;\">\r\n                    Все ранги\r\n                </label>");
            __builder.CloseElement();
            __builder.AddMarkupContent(154, "\r\n            ");
            __builder.OpenElement(155, "span");
            __builder.AddAttribute(156, "class", "badge bg-success me-1");
            __builder.AddContent(157, trainableCount);
            __builder.AddMarkupContent(158, " к изучению");
            __builder.CloseElement();
            __builder.AddMarkupContent(159, "\r\n            ");
            __builder.OpenElement(160, "span");
            __builder.AddAttribute(161, "class", "badge bg-secondary me-1");
            __builder.AddContent(162, knownCount);
            __builder.AddMarkupContent(163, " изучено");
            __builder.CloseElement();
            // The superseded badge is shown only when there is at least one such entry, unlike the
            // other three badges.
            if (supersededCount > 0)
            {
                __builder.OpenElement(164, "span");
                __builder.AddAttribute(165, "class", "badge bg-secondary bg-opacity-50 me-1");
                __builder.AddContent(166, supersededCount);
                __builder.AddMarkupContent(167, " устарело");
                __builder.CloseElement();
            }
            __builder.OpenElement(168, "span");
            __builder.AddAttribute(169, "class", "badge bg-dark me-1");
            __builder.AddContent(170, lockedCount);
            __builder.AddMarkupContent(171, " по уровню");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(172, "\r\n    ");
            __builder.OpenElement(173, "div");
            __builder.AddAttribute(174, "class", "card-body p-0");
            // Empty when no profile is loaded, when no SPELL_ variable exists, or when every such
            // variable is empty.
            if (trainerGroups.Count == 0)
            {
                __builder.AddMarkupContent(175,
                    "<div class=\"p-3 text-muted\">\r\n                В профиле класса нет списка заклинаний для тренера. Новые ранги бот учит у тренера\r\n                сам - этот список нужен только для подсказки здесь.\r\n            </div>");
            }
            else
            {
                // While lower ranks are still arriving from the addon, a hint warns that a rank
                // already learned may show as trainable.
                if (!spellBookReader.AllRanksReceived)
                {
                    __builder.AddMarkupContent(176,
                        "<div class=\"p-2 text-muted border-bottom\"><small>Жду от аддона младшие ранги - пока их нет, уже изученный ранг может показываться как «к изучению».</small></div>");
                }

                List<TrainerGroup> groups = visibleGroups;
                // Groups exist but none survive the trainable-only filter; the message suggests
                // turning on all ranks.
                if (groups.Count == 0)
                {
                    __builder.AddMarkupContent(177,
                        "<div class=\"p-3 text-muted\">\r\n                    Сейчас учить нечего: всё изучено или выше вашего уровня. Включите\r\n                    <em>Все ранги</em>, чтобы увидеть весь список.\r\n                </div>");
                }
                else
                {
                    __builder.OpenElement(178, "div");
                    __builder.AddAttribute(179, "class", "table-responsive");
                    __builder.OpenElement(180, "table");
                    __builder.AddAttribute(181, "class", "table table-sm table-striped table-hover mb-0");
                    __builder.AddMarkupContent(182,
                        "<thead class=\"sticky-top bg-dark\"><tr><th style=\"width: 40px;\"></th>\r\n                            <th>Заклинание</th>\r\n                            <th style=\"width: 200px;\">Переменная</th>\r\n                            <th style=\"width: 80px;\">Уровень</th>\r\n                            <th style=\"width: 80px;\">ID</th>\r\n                            <th style=\"width: 130px;\">Состояние</th></tr></thead>\r\n                    ");
                    __builder.OpenElement(183, "tbody");
                    // visibleGroups is evaluated again here. It yields the same groups as above
                    // because nothing changes during the render.
                    foreach (var group in visibleGroups)
                    {
                        foreach (var e in VisibleEntries(group))
                        {
                            __builder.OpenElement(184, "tr");

                            __builder.OpenElement(185, "td");
                            __builder.AddAttribute(186, "class", "align-middle");
                            if (!string.IsNullOrEmpty(e.IconUrl))
                            {
                                __builder.OpenElement(187, "img");
                                __builder.AddAttribute(188, "src", e.IconUrl);
                                __builder.AddAttribute(189, "alt", e.Name);
                                __builder.AddAttribute(190, "style", "width: 24px; height: 24px; border-radius: 4px;");
                                __builder.CloseElement();
                            }
                            else
                            {
                                __builder.AddMarkupContent(191, "<div style=\"width: 24px; height: 24px; background: #333; border-radius: 4px;\"></div>");
                            }
                            __builder.CloseElement();
                            __builder.AddMarkupContent(192, "\r\n                                    ");

                            __builder.OpenElement(193, "td");
                            __builder.AddAttribute(194, "class", "align-middle");
                            __builder.OpenElement(195, "a");
                            __builder.AddAttribute(196, "href", $"{api.SpellId}{e.SpellId}");
                            __builder.AddAttribute(197, "target", "_blank");
                            __builder.AddAttribute(198, "data-wowhead", "spell=" + e.SpellId.ToString());
                            __builder.AddAttribute(199, "style", "text-decoration: none;");
                            __builder.AddContent(200, e.Name);
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.AddMarkupContent(201, "\r\n                                    ");

                            __builder.OpenElement(202, "td");
                            __builder.AddAttribute(203, "class", "align-middle text-muted");
                            __builder.AddAttribute(204, "style", "font-size: 0.8rem;");
                            __builder.AddContent(205, group.Variable);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(206, "\r\n                                    ");

                            __builder.OpenElement(207, "td");
                            __builder.AddAttribute(208, "class", "align-middle text-muted");
                            // A required level of 0 or less shows as a dash.
                            __builder.AddContent(209, e.RequiredLevel > 0 ? e.RequiredLevel.ToString() : "—");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(210, "\r\n                                    ");

                            __builder.OpenElement(211, "td");
                            __builder.AddAttribute(212, "class", "align-middle text-muted");
                            __builder.AddContent(213, e.SpellId);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(214, "\r\n                                    ");

                            __builder.OpenElement(215, "td");
                            __builder.AddAttribute(216, "class", "align-middle");
                            // Each state has its own badge, and Superseded carries a tooltip about
                            // a higher rank being learned.
                            switch (e.State)
                            {
                                case TrainableState.Trainable:
                                    __builder.AddMarkupContent(217, "<span class=\"badge bg-success\">к изучению</span>");
                                    break;
                                case TrainableState.Known:
                                    __builder.AddMarkupContent(218, "<span class=\"badge bg-secondary\">изучено</span>");
                                    break;
                                case TrainableState.Superseded:
                                    __builder.AddMarkupContent(219,
                                        "<span class=\"badge bg-secondary bg-opacity-50\" title=\"Уже изучен ранг выше\">\r\n                                                    устарело\r\n                                                </span>");
                                    break;
                                // Locked shows the level at which the rank becomes available.
                                case TrainableState.Locked:
                                    __builder.OpenElement(220, "span");
                                    __builder.AddAttribute(221, "class", "badge bg-dark");
                                    __builder.AddMarkupContent(222, "с ");
                                    __builder.AddContent(223, e.RequiredLevel);
                                    __builder.AddMarkupContent(224, " ур.");
                                    __builder.CloseElement();
                                    break;
                                // Any other state is shown as a spell missing from the client
                                // data.
                                default:
                                    __builder.AddMarkupContent(225,
                                        "<span class=\"badge bg-warning text-dark\" title=\"Этого заклинания нет в данных клиента\">\r\n                                                    нет в клиенте\r\n                                                </span>");
                                    break;
                            }
                            __builder.CloseElement();

                            __builder.CloseElement();
                        }
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
