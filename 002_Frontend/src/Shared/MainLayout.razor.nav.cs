using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using BlazorBootstrap;
using Core;

namespace Frontend.Shared
{
    public partial class MainLayout
    {
        /// <summary>
        /// Both the config file and the installed addon are required before the last setup steps
        /// appear.
        /// </summary>
        bool AddonConfigExists => Core.AddonConfig.Exists() && addonConfigurator.Installed();

        bool HideClassConfig => botController.IsBotActive || botController.ClassConfig == null;
            
        /// <summary>
        /// Decides between the full menu and the setup steps; both configs must exist for the full
        /// menu.
        /// </summary>
        bool ConfigExists => Core.AddonConfig.Exists() && Core.FrameConfig.Exists();

        /// <summary>
        /// Matches "/License" anywhere in the URI and ignores case.
        /// </summary>
        bool onLicensePage => navigation.Uri.Contains("/License", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Both services raise Changed from their own code, so the re-render is marshalled through
        /// InvokeAsync.
        /// </summary>
        private void OnLicenseChanged() => InvokeAsync(StateHasChanged);

        void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
        {
                // Перерисовать страницу при переходе по ссылке
                InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Every handler added here has a matching removal in Dispose.
        /// </summary>
        protected override void OnInitialized()
        {
            license = services.GetService<LicenseService>();
            updates = services.GetService<UpdateService>();
            if (license != null) license.Changed += OnLicenseChanged;
            if (updates != null) updates.Changed += OnLicenseChanged;

            navigation.LocationChanged += OnLocationChanged;
            UiPrefs.Changed += OnLanguageChanged;
            addonConfigurator.OnChange += OnChanged;
            botController.ProfileLoaded += OnProfileLoaded;
            botController.StatusChanged += OnChanged;
            Loc.Changed += OnLanguageChanged;
        }

        /// <summary>
        /// A forced full reload makes every Loc.T text render again. Both UiPrefs.Changed and
        /// Loc.Changed come here, so any preference change reloads the page.
        /// </summary>
        private void OnLanguageChanged() =>
            InvokeAsync(() => navigation.NavigateTo(navigation.Uri, forceLoad: true));

        bool firstRenderComplete = false;

        /// <summary>
        /// JS interop is only usable after the first render, so storage is read here and not during
        /// initialization.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Set before the loads so OnProfileLoaded knows the browser side is ready.
                firstRenderComplete = true;
                // Load email settings from localStorage after client is ready
                await LoadMailRecipientFromStorage();
                await LoadCdnRegion();
            }
        }

        // Регион CDN для иконок: сохранённый выбор; если ещё не выбран — сразу
        // определяем по часовому поясу браузера.
        private async Task LoadCdnRegion()
        {
            try
            {
                var region = await JSRuntime.InvokeAsync<int>("LocalStorageHelper.getCdnRegion");
                // 0 means no saved choice, so the region is detected from the browser instead.
                if (region == 0)
                    region = await JSRuntime.InvokeAsync<int>("LocalStorageHelper.detectCdnRegion");
                // Cast without a range check; on any JS error the current region is kept.
                iconDB.Region = (SharedLib.CdnRegion)region;
            }
            catch { }
        }

        /// <summary>
        /// Removes the handlers so services that outlive the layout stop calling into it.
        /// </summary>
        public void Dispose()
        {
            addonConfigurator.OnChange -= OnChanged;
            botController.ProfileLoaded -= OnProfileLoaded;
            botController.StatusChanged -= OnChanged;
            Loc.Changed -= OnLanguageChanged;
            if (license != null) license.Changed -= OnLicenseChanged;
            if (updates != null) updates.Changed -= OnLicenseChanged;
            navigation.LocationChanged -= OnLocationChanged;
            UiPrefs.Changed -= OnLanguageChanged;
        }

        /// <summary>
        /// The refresh runs Sidebar2DataProvider again, which rebuilds the menu from current state.
        /// </summary>
        void OnChanged() => InvokeAsync(async () =>
        {
            await sidebar!.RefreshDataAsync();
        });

        /// <summary>
        /// Before the first render the storage read is skipped, but the sidebar is still refreshed.
        /// </summary>
        private async void OnProfileLoaded()
        {
            // Reload settings from localStorage when profile is loaded
            if (firstRenderComplete)
            {
                await LoadMailRecipientFromStorage();
            }

            OnChanged();
        }

        private async Task LoadMailRecipientFromStorage()
        {
            try
            {
                // localStorage is only accessible from the browser, not during prerendering
                var savedRecipient = await JSRuntime.InvokeAsync<string>("LocalStorageHelper.getItem", "mailRecipient");
                // A blank stored value leaves the current recipient unchanged.
                if (!string.IsNullOrWhiteSpace(savedRecipient))
                {
                    mailSettings.SetRecipient(savedRecipient);
                }

                var excludedItems = await JSRuntime.InvokeAsync<int[]>("LocalStorageHelper.getExcludedItems");
                // A missing or empty list never clears exclusions already set.
                if (excludedItems != null && excludedItems.Length > 0)
                {
                    mailSettings.SetExclusions(excludedItems);
                }
            }
            catch
            {
                // localStorage not available (or during prerendering)
            }
        }

        /// <summary>
        /// Sidebar data provider: picks the right item set (full app vs. setup
        /// wizard) and returns them through request.ApplyTo.
        /// </summary>
        private async Task<Sidebar2DataProviderResult> Sidebar2DataProvider(Sidebar2DataProviderRequest request)
        {
            // The setup steps show until both configs exist.
            navItems = ConfigExists ? GetNormalNavItems() : GetConfigNavItems();
            return await Task.FromResult(request.ApplyTo(navItems));
        }

        string groupId = string.Empty;
        string tone = string.Empty;

        /// <summary>Section header; following items are placed under it.</summary>
        private void AddGroup(string id, string text, string icon, string t)
        {
            groupId = id;
            tone = t;
            navItems.Add(new NavItem { Id = id, Text = Loc.T(text), CustomIconName = "ti ti-" + icon + " tc-" + t });
        }

        /// <summary>Section item under the most recent header.</summary>
        private void AddItem(string id, string href, string text, string icon, NavLinkMatch match = NavLinkMatch.Prefix)
        {
            // Example: after AddGroup("g1", …, "play"), AddItem("0", "/", "Старт", "play") gives
            // CustomIconName "ti ti-play tc-play" and ParentId "g1".
            navItems.Add(new NavItem { Id = id, Href = href, Text = Loc.T(text), CustomIconName = "ti ti-" + icon + " tc-" + tone, Match = match, ParentId = groupId });
        }
        private List<NavItem> GetNormalNavItems()
        {
            // True when no profile is loaded or the current preset leads to gathering,
            // milling or disenchanting, so the matching screens show.
            bool hasLeaflet = DataConfig.HasLeaflet(client.Version.ToString()); //game type
            // With no profile loaded this is true, so the gathering screens are shown.
            bool gatheringPresets = botController.ClassConfig == null || botController.ClassConfig.GatheringMode
                || botController.ClassConfig.Mode is Core.Mode.MillAndSell or Core.Mode.MillAndSellBuyNewMaterials or Core.Mode.Disenchant;

            // Every item carries ParentId of its section header.
            navItems = new();
            // Reset so items are not attached to the header of a previous build.
            groupId = string.Empty;   // ParentId stamped onto subsequent items
            tone = string.Empty;   // section colour (tc-<tone>), set by AddGroup

            // --- Играть ---
            AddGroup("g1", "Играть", "play", "play");

            // All match keeps "/" from being active on every page, because every path starts with
            // "/".
            AddItem("0", "/", "Старт", "play", NavLinkMatch.All);
            if (gatheringPresets)        // see comment above
            {
                AddItem("22", "/Leveling", "Прокачка", "guide");
                AddItem("8", "/Gather", "Профессии", "ore");
            }
            if (!HideClassConfig) AddItem("2", "/ClassConfigPage", "Свой профиль", "custom");

            // --- Сессия ---
            AddGroup("g2", "Сессия", "session", "session");

            AddItem("16", "/History", "История", "history");
            AddItem("4", "/Swag", "Сумки и экипировка", "bag");
            AddItem("13", "/Log", "Журнал", "journal");
            // A null ClassConfig counts as no mail. The Mode check only runs when Mail is true, so
            // ClassConfig is not null there.
            if ((botController.ClassConfig?.Mail ?? false) &&
                botController.ClassConfig.Mode != Core.Mode.MillAndSell)
            {
                AddItem("17", "/Mail", "Почта", "mail");
            }

            // --- Персонаж ---
            AddGroup("g3", "Персонаж", "character", "char");

            AddItem("18", "/Talents", "Таланты", "talents");
            AddItem("15", "/SpellBook", "Заклинания", "spellbook");

            // --- Мир ---
            AddGroup("g4", "Мир", "world", "world");

            if (hasLeaflet) AddItem("6", "/Leaflet", "Карта", "world");
            if (!HideClassConfig) AddItem("5", "/RecordPath", "Редактор пути", "signpost");

            // --- Настройки ---
            AddGroup("g5", "Настройки", "settings", "set");

            AddItem("24", "/Setup", "Готовность", "check");

            AddItem("23", "/Automation", "Поведение бота", "cup");

            AddItem("11", "/KeyBindings", "Клавиши", "keyboard");

            AddItem("10", "/FrameConfiguration", "Калибровка", "calibrate");

            AddItem("14", "/Settings", "Интерфейс", "settings");

            // Always listed, so the key can be reached from the full menu.
            AddItem("26", "/License", "Ключ и обновления", "key");

            AddItem("27", "/Help", "Помощь", "journal");

            // Developer items appear only while DevMode is on. The Leaflet-based route page also
            // needs a Leaflet client.
            if (UiPrefs.DevMode)
            {
                AddGroup("g6", "Для разработчика", "dev", "dev");
                AddItem("3", "/Screenshot", "Экран игры", "screen");
                AddItem("25", "/Buffs", "Баффы", "buffs");
                if (hasLeaflet) AddItem("21", "/RouteGen", "Маршруты", "route");
                AddItem("7", "/RawPlayerReader", "Сырые данные", "dev");
                AddItem("20", "/RestartServer", "Перезапуск", "restart");
            }

            return navItems;
        }

        private List<NavItem> GetConfigNavItems()
        {
            // Without a running game process, the list is a single notice item and the numbered
            // steps are not shown.
            if (!process.IsRunning)
            {
                navItems = [
                    new NavItem { Id = "0", IconName = IconName.QuestionCircle, Text = "Процесс не запущен" }
                ];
                return navItems;
            }

            // Setup items have no Href, so they show progress and are not links.
            navItems = [
                new NavItem { Id = "1", Text = "1. Перезапустить игру" }
            ];

            if (process.IsRunning)
                navItems.Add(new NavItem { Id = "2", Text = "2. Настройка аддона" });

            // Steps 3 to 5 appear only after AddonConfigExists.
            if (AddonConfigExists)
            {
                navItems.Add(new NavItem { Id = "3", Text = "3. Перезапустить игру" });
                navItems.Add(new NavItem { Id = "4", Text = "4. Войти в мир" });
                navItems.Add(new NavItem { Id = "5", Text = "5. Калибровка кадров" });
            }

            return navItems;
        }
    }
}
