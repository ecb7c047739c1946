/*
 * Lets the user fill in a route request, has the injected RouteGenerator turn it into a context
 * once and sample waypoints from it, then draws the result and can write it to a JSON file in the
 * data folder. Generate builds a fresh context and samples lap 0, Reroll reuses that context with
 * the next lap number, and Save writes the map-coordinate copy of the last sample. All handlers
 * share the page's fields: settings holds the form, context and route hold the last result, and
 * busy, message and error drive what the markup shows. A request can also be copied from a path in
 * the loaded profile, which is re-read whenever the bot controller raises ProfileLoaded.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using BlazorBootstrap;
using Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using SharedLib;

namespace Frontend.Pages;

/// <summary>
/// Route generator page.
///
/// Picks a zone and a mob filter, lets the generator choose the spawns, and draws
/// the route it built. The zone defaults to the character's current one.
/// </summary>
[Route("/RouteGen")]
public class RouteGeneratorPage : ComponentBase, IDisposable
{
    /// <summary>
    /// System.Text.Json options used only when Draw sends the route to the page script; the file
    /// written by Save goes through Newtonsoft instead.
    /// </summary>
    [Inject] private JsonSerializerOptions options { get; set; }
    [Inject] private IJSRuntime jsRuntime { get; set; }
    /// <summary>
    /// Read once at start-up for the character's current area name, which becomes the default zone.
    /// </summary>
    [Inject] private PlayerReader PlayerReader { get; set; }
    /// <summary>
    /// Source of the profile paths offered in the selector and of the ProfileLoaded event this page
    /// subscribes to.
    /// </summary>
    [Inject] private IBotController botController { get; set; }
    /// <summary>
    /// dataConfig.Path is the folder Save writes into and the boundary IsInsideFolder checks
    /// against.
    /// </summary>
    [Inject] private DataConfig dataConfig { get; set; }
    /// <summary>
    /// Converts the sampled route to map coordinates for the copy that gets saved.
    /// </summary>
    [Inject] private WorldMapAreaDB worldMapAreaDB { get; set; }
    /// <summary>
    /// Builds the context from settings and samples routes from it; see Generate and SampleAndDraw.
    /// </summary>
    [Inject] private RouteGenerator generator { get; set; }
    [Inject] private ILogger logger { get; set; }

    /// <summary>
    /// Form state bound two-way to the inputs; LoadFromProfile replaces the whole object rather
    /// than patching it.
    /// </summary>
    private RouteGenSettings settings = new();
    /// <summary>
    /// Null until a Generate succeeds and set back to null when one fails; Reroll, the stats card
    /// and DefaultSaveName all check it.
    /// </summary>
    private RouteGenerator.Context context;
    /// <summary>
    /// Waypoints of the last sample as returned by Sample, sent to the map and counted in the
    /// stats; while it is empty Save stays disabled.
    /// </summary>
    private Vector3[] route = [];
    private Vector3[] mapRoute = [];                    // same, flipped for the map
    /// <summary>
    /// Seed typed by the user; null means a new random seed on every sample.
    /// </summary>
    int? seed;
    /// <summary>
    /// Re-roll counter passed to RouteSeed.For; Generate resets it to 0 and each Reroll adds one,
    /// so with a fixed seed 7 the samples use (7, 0, 0), then (7, 0, 1), then (7, 0, 2).
    /// </summary>
    int lap;
    /// <summary>
    /// Seed actually used by the last sample, whether typed or drawn at random; shown in the
    /// message and used in the default file name.
    /// </summary>
    int effectiveSeed;
    /// <summary>
    /// Id of the profile path last copied into the form, -1 for none; it decides which option
    /// renders as selected.
    /// </summary>
    int loadedPathId = -1;
    /// <summary>
    /// Only paths that carry a Generate block, paired with their Id for the selector.
    /// </summary>
    private List<(int Id, PathSettings Path)> profilePaths = [];
    /// <summary>
    /// Blank means DefaultSaveName is used at save time.
    /// </summary>
    string saveName = "";
    string message = "";
    string error = "";
    /// <summary>
    /// True while Generate or Reroll runs; it disables both buttons so a second click cannot start
    /// another sample over the same fields.
    /// </summary>
    bool busy;

    /// <summary>
    /// Runs before the first render, so the zone input starts filled with the current area and the
    /// profile selector already has its entries.
    /// </summary>
    protected override void OnInitialized()
    {
        // A later change of area does not update the form; the value is taken once here.
        settings.Zone = PlayerReader.WorldMapArea.AreaName;
        RefreshProfilePaths();
        // Paired with the unsubscribe in Dispose.
        botController.ProfileLoaded += OnProfileLoaded;
    }

    /// <summary>
    /// Removes the handler added in OnInitialized; without it the controller would keep calling
    /// into, and holding on to, a page that is gone.
    /// </summary>
    public void Dispose() => botController.ProfileLoaded -= OnProfileLoaded;

    /// <summary>
    /// The event is raised by the controller, not by the UI, so InvokeAsync moves the work onto the
    /// component's dispatcher, and StateHasChanged is needed because nothing else would trigger a
    /// render.
    /// </summary>
    private void OnProfileLoaded()
        => InvokeAsync(() => { RefreshProfilePaths(); StateHasChanged(); });

    /// <summary>Paths carrying a generation request, labelled by id.</summary>
    private void RefreshProfilePaths()
    {
        // With no class config loaded the list is empty, and the markup then hides the profile
        // selector entirely.
        profilePaths = botController.ClassConfig == null
            ? []
            : [.. botController.ClassConfig.Paths
                .Where(p => p.Generate != null)
                .Select(p => (p.Id, p))];
    }

    /// <summary>Copies a profile entry into the form. Only the request: the entry
    /// and its route file are the profile's, and we never write either back.</summary>
    private void LoadFromProfile(ChangeEventArgs e)
    {
        // The "custom" option has value -1 and an unparsable value also lands here: both clear the
        // selection marker but leave the current form untouched.
        if (!int.TryParse(e.Value?.ToString(), out var id) || id < 0)
        {
            loadedPathId = -1;
            return;
        }

        // When no entry matches, FirstOrDefault returns the default tuple whose Path is null,
        // which the next check turns into a silent return; with duplicate ids the first one wins.
        var path = profilePaths.FirstOrDefault(x => x.Id == id).Path;
        if (path?.Generate == null) return;

        loadedPathId = id;
        var g = path.Generate;

        // Every field of the request is copied into a fresh RouteGenSettings, so later edits in
        // the form touch only this copy and not the profile's Generate block.
        settings = new RouteGenSettings
        {
            Zone = g.Zone, Subzone = g.Subzone, UIMapId = g.UIMapId, Name = g.Name,
            Mobs = g.Mobs, Mode = g.Mode, Focus = g.Focus,
            MinClusterShare = g.MinClusterShare, DensityBias = g.DensityBias,
            WaypointSpacingYards = g.WaypointSpacingYards, Stops = g.Stops,
            PaddingYards = g.PaddingYards, MaxVerticalDelta = g.MaxVerticalDelta,
            MinSpacingYards = g.MinSpacingYards, Seed = g.Seed
        };
        // Also loads the seed into the page's own seed field, because that field, not
        // settings.Seed, is what SampleAndDraw reads.
        seed = g.Seed;

        // Shown in the info alert until the next Generate or load replaces it.
        message = $"Loaded path [{id}] {path.DisplayName}";
    }

    /// <summary>File name used when none is given: the target, the mode and the
    /// seed that was actually used.</summary>
    string DefaultSaveName()
        => context != null ? $"{context.Target.Name}_{settings.Mode}_{effectiveSeed}" : "generated";

    /// <summary>
    /// Starts from scratch: cleans the zone fields, builds a new context and samples lap 0; a
    /// failure at any step is reported in error rather than thrown to the renderer.
    /// </summary>
    private async Task Generate()
    {
        // Set before the first await, so the render that happens while the handler awaits already
        // shows both buttons disabled.
        busy = true;
        message = error = "";
        // Resetting the lap means a typed seed gives the same RouteSeed.For input as the first
        // sample of any earlier Generate.
        lap = 0;

        try
        {
            // A whitespace-only zone or subzone becomes null, so the generator gets null rather
            // than a blank string.
            settings.Zone = Blank(settings.Zone);
            settings.Subzone = Blank(settings.Subzone);

            // Returns null instead of throwing for the failures listed in the error text below,
            // which points the user to the log for the reason.
            context = generator.TryBuildContext(settings);
            if (context == null)
            {
                error = "Generation failed - check the log for the reason (unknown zone, no spawn data, bad filter, or no baked navmesh).";
                // Clearing both arrays and the drawn path keeps a stale route from being shown or
                // saved next to a failed request; with context now null, Re-roll is disabled and
                // the stats card disappears.
                route = mapRoute = [];
                await Draw();
                return;
            }

            // Only reached with a non-null context, which SampleAndDraw needs for both the sample
            // and the map conversion.
            await SampleAndDraw();
        }
        catch (Exception ex)
        {
            // Unexpected exceptions end up both in the red alert and in the log with the stack
            // trace.
            error = ex.Message;
            logger.LogError(ex, "Route generation failed");
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Samples again from the existing context with the next lap, skipping the context build;
    /// current form values are passed to Sample, but the context itself is not rebuilt.
    /// </summary>
    private async Task Reroll()
    {
        // With no context there is nothing to sample from; the button is disabled in that state as
        // well.
        if (context == null) return;
        busy = true;
        // The lap is bumped before sampling so each re-roll passes a new lap to RouteSeed.For even
        // when the seed is fixed.
        try { error = ""; lap++; await SampleAndDraw(); }
        catch (Exception ex)
        {
            error = ex.Message;
            logger.LogError(ex, "Route generation failed");
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Shared by Generate and Reroll: picks the seed, samples, derives the map copy, sets the
    /// status text and redraws, in that order, because both the message and the drawing read the
    /// new route.
    /// </summary>
    private async Task SampleAndDraw()
    {
        // A typed seed is reused on every call; a blank one draws a fresh value each time, kept in
        // effectiveSeed so the status and file name can report it.
        effectiveSeed = seed ?? Random.Shared.Next();
        // The middle argument to RouteSeed.For is always 0 on this page; only the seed and the lap
        // vary.
        route = generator.Sample(context, settings, RouteSeed.For(effectiveSeed, 0, lap));

        // Map-coordinate copy of the route, the one that gets saved.
        mapRoute = new Vector3[route.Length];
        // The copy keeps route, which Draw sends to the map, apart from the array passed to
        // ToMap_FlipXY, so the drawn and the saved path come from one sample but live in separate
        // arrays.
        Array.Copy(route, mapRoute, route.Length);
        // The conversion uses the UIMapId of the target the context resolved, not the zone text
        // typed in the form.
        worldMapAreaDB.ToMap_FlipXY(context.Target.UIMapId, mapRoute);

        // Loop mode leaves lap and seed out of the message; a Wander result reads e.g. "48
        // waypoints (lap 2, seed 12345)".
        message = settings.Mode == RouteGenMode.Loop
            ? $"{route.Length} waypoints (Loop - deterministic, seed not used)"
            : $"{route.Length} waypoints (lap {lap}, seed {effectiveSeed})";

        // Drawing comes last so the map only changes once route and mapRoute hold the same sample.
        await Draw();
    }

    /// <summary>
    /// Pushes route to the page script under the layer name "Generated", or clears that layer when
    /// there is nothing to show so no old path stays on the map.
    /// </summary>
    private async Task Draw()
    {
        if (route.Length == 0)
        {
            // Reached after a failed Generate, where route was just emptied.
            await jsRuntime.InvokeVoidAsync("clearPolyPath", "Generated");
            return;
        }

        // The route goes over as one JSON string serialised with the injected options; the layer
        // name must match the one used for clearing.
        await jsRuntime.InvokeVoidAsync(
            "setPolyPath", "Generated", System.Text.Json.JsonSerializer.Serialize(route, options), true);
    }

    /// <summary>
    /// Synchronous: resolves the file name, checks it stays inside the data folder, then writes
    /// mapRoute, the map-coordinate copy, rather than route.
    /// </summary>
    private void Save()
    {
        // message is left as it was, so on failure the last status stays visible beside the error.
        error = "";

        try
        {
            // Example: with saveName blank and the last sample from a target named Glade in Wander
            // mode with seed 42, the name is "Glade_Wander_42" and the file
            // "Glade_Wander_42.json".
            var name = Blank(saveName) ?? DefaultSaveName();
            // The name is user input and may hold separators or "..", so the joined path has to be
            // resolved and checked before anything is written.
            var path = Path.Join(dataConfig.Path, name + ".json");
            // For instance "../x" with data folder /d gives /d/../x.json, which resolves to
            // /x.json and is rejected with an ArgumentException that ends up in error.
            if (!IsInsideFolder(dataConfig.Path, path))
                throw new ArgumentException($"'{name}' does not name a file inside the data folder.");

            // Overwrites any file of the same name without asking.
            File.WriteAllText(path, JsonConvert.SerializeObject(mapRoute));
            // Reports the path actually written so the user can find the file.
            message = $"Saved {mapRoute.Length} points to {path}";
        }
        catch (Exception ex) { error = ex.Message; }
    }

    /// <summary>
    /// Whitespace-only counts as absent: "  " becomes null, so callers can fall back with ??.
    /// </summary>
    private static string Blank(string s)
        => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// True when path resolves to a location under baseDir; an empty or null baseDir means the
    /// current directory.
    /// </summary>
    private static bool IsInsideFolder(string baseDir, string path)
    {
        // GetFullPath resolves "." and ".." segments, so the comparison is made on the path that
        // would really be written.
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        // The trailing separator stops a sibling such as /data2/x.json from passing a prefix check
        // against /data.
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;

        var full = Path.GetFullPath(path);
        // Windows paths are compared without regard to case, others exactly, matching how each
        // platform usually treats file names.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return full.StartsWith(root, comparison);
    }

    /// <summary>
    /// Renders a two-column row: the request form and, once a context exists, its statistics on the
    /// left, the map on the right. Each sequence number marks one call site for render-tree
    /// diffing, so the numbers must stay literal and in order, and entries built in the foreach
    /// reuse the same numbers on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "row");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "col-md-4");
        // Left card: the request form with its buttons and status alerts.
        __builder.OpenComponent<global::BlazorBootstrap.Card>(4);
        __builder.AddAttribute(5, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
            __builder3.OpenComponent<global::BlazorBootstrap.CardHeader>(6);
            __builder3.AddAttribute(7, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                __builder4.AddMarkupContent(8, "Построить маршрут");
            }
            ));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(9, "\r\n            ");
            __builder3.OpenComponent<global::BlazorBootstrap.CardBody>(10);
            __builder3.AddAttribute(11, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder
             __builder4) => {
                // The selector appears only when the loaded profile has at least one path with a
                // Generate block.
                if (profilePaths.Count > 0)
                {
                    __builder4.OpenElement(12, "div");
                    __builder4.AddAttribute(13, "class", "mb-2");
                    __builder4.AddMarkupContent(14, "<label class=\"form-label\">Из загруженного профиля</label>\r\n                        ");
                    __builder4.OpenElement(15, "select");
                    __builder4.AddAttribute(16, "class", "form-select");
                    // Picking an option copies that path's request into the form through
                    // LoadFromProfile.
                    __builder4.AddAttribute(17, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, LoadFromProfile));
                    __builder4.OpenElement(18, "option");
                    // Value -1 is the "no profile path" choice, which LoadFromProfile treats as
                    // clearing the selection.
                    __builder4.AddAttribute(19, "value", "-1");
                    __builder4.AddMarkupContent(20, "-- свой --");
                    __builder4.CloseElement();
                    // Each entry shows as "[id] DisplayName"; the option value is the id that
                    // LoadFromProfile parses back.
                    foreach (var (id, path) in profilePaths)
                    {
                        __builder4.OpenElement(21, "option");
                        __builder4.AddAttribute(22, "value", id);
                        // Marks the option last loaded, so a re-render after ProfileLoaded keeps
                        // the selector on it while that id is still present.
                        __builder4.AddAttribute(23, "selected", id == loadedPathId);
                        __builder4.AddMarkupContent(24, "\r\n                                    [");
                        __builder4.AddContent(25, id);
                        __builder4.AddContent(26, "] ");
                        __builder4.AddContent(27, path.DisplayName);
                        __builder4.CloseElement();
                    }
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(28, "\r\n                        ");
                    __builder4.AddMarkupContent(29, "<small class=\"text-muted\">\r\n                            Показаны только маршруты с блоком <code>Generate</code>.\r\n                            Editing here does not change the profile.\r\n                        </small>");
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(30, "\r\n                    <hr>");
                }
                __builder4.OpenElement(31, "div");
                __builder4.AddAttribute(32, "class", "mb-2");
                __builder4.AddMarkupContent(33, "<label class=\"form-label\">Зона</label>\r\n                    ");
                __builder4.OpenElement(34, "input");
                __builder4.AddAttribute(35, "class", "form-control");
                __builder4.AddAttribute(36, "placeholder", "Elwynn Forest");
                // Each input below pairs a value attribute with an onchange binder, so settings is
                // updated on the browser's change event, not on each keystroke.
                __builder4.AddAttribute(37, "value", settings.Zone);
                __builder4.AddAttribute(38, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => settings.Zone = __value, settings.Zone), settings.Zone));
                __builder4.SetUpdatesAttributeName("value");
                __builder4.CloseElement();
                __builder4.AddMarkupContent(39, "\r\n                    ");
                __builder4.AddMarkupContent(40, "<small class=\"text-muted\">Пусто - текущая зона персонажа.</small>");
                __builder4.CloseElement();
                __builder4.AddMarkupContent(41, "\r\n\r\n                ");
                __builder4.OpenElement(42, "div");
                __builder4.AddAttribute(43, "class", "mb-2");
                __builder4.AddMarkupContent(44, "<label class=\"form-label\">Подзона</label>\r\n                    ");
                __builder4.OpenElement(45, "input");
                __builder4.AddAttribute(46, "class", "form-control");
                __builder4.AddAttribute(47, "placeholder", "Northshire Valley");
                __builder4.AddAttribute(48, "value", settings.Subzone);
                // Bound the same way as the zone; Generate turns a whitespace-only entry into
                // null.
                __builder4.AddAttribute(49, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => settings.Subzone = __value, settings.Subzone), settings.Subzone));
                __builder4.SetUpdatesAttributeName("value");
                __builder4.CloseElement();
                __builder4.AddMarkupContent(50, "\r\n                    ");
                __builder4.AddMarkupContent(51, "<small class=\"text-muted\">Уже зоны; если заданы обе - берётся подзона.</small>");
                __builder4.CloseElement();
                __builder4.AddMarkupContent(52, "\r\n\r\n                ");
                __builder4.OpenElement(53, "div");
                __builder4.AddAttribute(54, "class", "mb-2");
                __builder4.AddMarkupContent(55, "<label class=\"form-label\">Мобы</label>\r\n                    ");
                __builder4.OpenElement(56, "input");
                __builder4.AddAttribute(57, "class", "form-control");
                __builder4.AddAttribute(58, "placeholder", "Level >= PlayerLevel - 3 && Level <= PlayerLevel + 2 && !Elite");
                // The page does not parse the mob filter; a filter the generator rejects shows up
                // as a failed Generate.
                __builder4.AddAttribute(59, "value", settings.Mobs);
                __builder4.AddAttribute(60, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => settings.Mobs = __value, settings.Mobs), settings.Mobs));
                __builder4.SetUpdatesAttributeName("value");
                __builder4.CloseElement();
                __builder4.AddMarkupContent(61, "\r\n                    ");
                __builder4.AddMarkupContent(62, "<small class=\"text-muted\">\r\n                        Creature scope, not player scope: <code>Level</code> is the mob's level,\r\n                        the player's is <code>PlayerLevel</code>.\r\n                        Keys: <code>Type:</code> <code>Name:</code> <code>Faction:</code>\r\n                        <code>Family:</code> <code>NpcId</code> <code>Rank</code>\r\n                        <code>SpawnCount</code> <code>Elite</code> <code>Skinnable</code>\r\n                        <code>Hostile</code>.\r\n                    </small>");
                __builder4.CloseElement();
                __builder4.AddMarkupContent(63, "\r\n\r\n                ");
                __builder4.OpenElement(64, "div");
                __builder4.AddAttribute(65, "class", "row");
                __builder4.OpenElement(66, "div");
                __builder4.AddAttribute(67, "class", "col mb-2");
                __builder4.AddMarkupContent(68, "<label class=\"form-label\">Режим</label>\r\n                        ");
                __builder4.OpenElement(69, "select");
                __builder4.AddAttribute(70, "class", "form-select");
                // Enum select: option values are the RouteGenMode names, and the binder parses the
                // chosen one back into settings.Mode.
                __builder4.AddAttribute(71, "value", settings.Mode);
                __builder4.AddAttribute(72, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<global::Core.RouteGenMode>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => settings.Mode = __value, settings.Mode), settings.Mode));
                __builder4.SetUpdatesAttributeName("value");
                __builder4.OpenElement(73, "option");
                __builder4.AddAttribute(74, "value", RouteGenMode.Wander);
                __builder4.AddMarkupContent(75, "Блуждание");
                __builder4.CloseElement();
                __builder4.AddMarkupContent(76, "\r\n                            ");
                __builder4.OpenElement(77, "option");
                __builder4.AddAttribute(78, "value", RouteGenMode.Loop);
                __builder4.AddMarkupContent(79, "Круг");
                __builder4.CloseElement();
                __builder4.CloseElement();
                __builder4.CloseElement();
                __builder4.AddMarkupContent(80, "\r\n                    ");
                __builder4.OpenElement(81, "div");
                __builder4.AddAttribute(82, "class", "col mb-2");
                __builder4.AddMarkupContent(83, "<label class=\"form-label\">Точек</label>\r\n                        ");
                __builder4.OpenElement(84, "input");
                __builder4.AddAttribute(85, "type", "number");
                __builder4.AddAttribute(86, "class", "form-control");
                // Numbers are formatted and parsed with the invariant culture, so the decimal
                // point is '.' whatever the server culture.
                __builder4.AddAttribute(87, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(settings.Stops, CultureInfo.InvariantCulture));
                __builder4.AddAttribute(88, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => settings.Stops = __value, settings.Stops), settings.Stops, CultureInfo.InvariantCulture));
                __builder4.SetUpdatesAttributeName("value");
                __builder4.CloseElement();
                __builder4.CloseElement();
                __builder4.CloseElement();
                __builder4.AddMarkupContent(89, "\r\n\r\n                ");
                __builder4.OpenElement(90, "div");
                __builder4.AddAttribute(91, "class", "row");
                __builder4.OpenElement(92, "div");
                __builder4.AddAttribute(93, "class", "col mb-2");
                __builder4.AddMarkupContent(94, "<label class=\"form-label\">Упор</label>\r\n                        ");
                __builder4.OpenElement(95, "select");
                __builder4.AddAttribute(96, "class", "form-select");
                // Same enum binding as the mode select, here for RouteFocus.
                __builder4.AddAttribute(97, "value", settings.Focus);
                __builder4.AddAttribute(98, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<global::Core.RouteFocus>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => settings.Focus = __value, settings.Focus), settings.Focus));
                __builder4.SetUpdatesAttributeName("value");
                __builder4.OpenElement(99, "option");
                __builder4.AddAttribute(100, "value", RouteFocus.Density);
                __builder4.AddMarkupContent(101, "Плотность");
                __builder4.CloseElement();
                __builder4.AddMarkupContent(102, "\r\n                            ");
                __builder4.OpenElement(103, "option");
                __builder4.AddAttribute(104, "value", RouteFocus.Balanced);
                __builder4.AddMarkupContent(105, "Баланс");
                __builder4.CloseElement();
                __builder4.AddMarkupContent(106, "\r\n                            ");
                __builder4.OpenElement(107, "option");
                __builder4.AddAttribute(108, "value", RouteFocus.Coverage);
                __builder4.AddMarkupContent(109, "Охват");
                __builder4.CloseElement();
                __builder4.CloseElement();
                __builder4.AddMarkupContent(110, "\r\n                        ");
                __builder4.AddMarkupContent(111, "<small class=\"text-muted\">\r\n                            Density sticks to the packs and drops isolated spawns;\r\n                            Coverage takes in everything that matched.\r\n                        </small>");
                __builder4.CloseElement();
                __builder4.AddMarkupContent(112, "\r\n                    ");
                __builder4.OpenElement(113, "div");
                __builder4.AddAttribute(114, "class", "col mb-2");
                __builder4.AddMarkupContent(115, "<label class=\"form-label\">Шаг точек (ярды)</label>\r\n                        ");
                __builder4.OpenElement(116, "input");
                __builder4.AddAttribute(117, "type", "number");
                __builder4.AddAttribute(118, "class", "form-control");
                __builder4.AddAttribute(119, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(settings.WaypointSpacingYards, CultureInfo.InvariantCulture));
                __builder4.AddAttribute(120, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<float>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => settings.WaypointSpacingYards = __value, settings.WaypointSpacingYards), settings.WaypointSpacingYards, CultureInfo.InvariantCulture));
                __builder4.SetUpdatesAttributeName("value");
                __builder4.CloseElement();
                __builder4.CloseElement();
                __builder4.CloseElement();
                __builder4.AddMarkupContent(121, "\r\n\r\n                ");
                __builder4.OpenElement(122, "div");
                __builder4.AddAttribute(123, "class", "row");
                __builder4.OpenElement(124, "div");
                __builder4.AddAttribute(125, "class", "col mb-2");
                __builder4.AddMarkupContent(126, "<label class=\"form-label\">Отступ (ярды)</label>\r\n                        ");
                __builder4.OpenElement(127, "input");
                __builder4.AddAttribute(128, "type", "number");
                __builder4.AddAttribute(129, "class", "form-control");
                __builder4.AddAttribute(130, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(settings.PaddingYards, CultureInfo.InvariantCulture));
                __builder4.AddAttribute(131, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<float>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => settings.PaddingYards = __value, settings.PaddingYards), settings.PaddingYards, CultureInfo.InvariantCulture));
                __builder4.SetUpdatesAttributeName("value");
                __builder4.CloseElement();
                __builder4.CloseElement();
                __builder4.AddMarkupContent(132, "\r\n                    ");
                __builder4.OpenElement(133, "div");
                __builder4.AddAttribute(134, "class", "col mb-2");
                __builder4.AddMarkupContent(135, "<label class=\"form-label\">Макс. перепад высоты (ярды)</label>\r\n                        ");
                __builder4.OpenElement(136, "input");
                __builder4.AddAttribute(137, "type", "number");
                __builder4.AddAttribute(138, "class", "form-control");
                __builder4.AddAttribute(139, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(settings.MaxVerticalDelta, CultureInfo.InvariantCulture));
                __builder4.AddAttribute(140, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<float>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => settings.MaxVerticalDelta = __value, settings.MaxVerticalDelta), settings.MaxVerticalDelta, CultureInfo.InvariantCulture));
                __builder4.SetUpdatesAttributeName("value");
                __builder4.CloseElement();
                __builder4.CloseElement();
                __builder4.CloseElement();
                __builder4.AddMarkupContent(141, "\r\n\r\n                ");
                __builder4.OpenElement(142, "div");
                __builder4.AddAttribute(143, "class", "row");
                __builder4.OpenElement(144, "div");
                __builder4.AddAttribute(145, "class", "col mb-2");
                __builder4.AddMarkupContent(146, "<label class=\"form-label\">Мин. расстояние (ярды)</label>\r\n                        ");
                __builder4.OpenElement(147, "input");
                __builder4.AddAttribute(148, "type", "number");
                __builder4.AddAttribute(149, "class", "form-control");
                __builder4.AddAttribute(150, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(settings.MinSpacingYards, CultureInfo.InvariantCulture));
                __builder4.AddAttribute(151, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<float>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => settings.MinSpacingYards = __value, settings.MinSpacingYards), settings.MinSpacingYards, CultureInfo.InvariantCulture));
                __builder4.SetUpdatesAttributeName("value");
                __builder4.CloseElement();
                __builder4.CloseElement();
                __builder4.AddMarkupContent(152, "\r\n                    ");
                __builder4.OpenElement(153, "div");
                __builder4.AddAttribute(154, "class", "col mb-2");
                __builder4.AddMarkupContent(155, "<label class=\"form-label\">Зерно</label>\r\n                        ");
                __builder4.OpenElement(156, "input");
                __builder4.AddAttribute(157, "type", "number");
                __builder4.AddAttribute(158, "class", "form-control");
                __builder4.AddAttribute(159, "placeholder", "blank = random");
                __builder4.AddAttribute(160, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(seed, CultureInfo.InvariantCulture));
                // Bound as int? so clearing the box sets seed to null, which SampleAndDraw
                // replaces with a random value.
                __builder4.AddAttribute(161, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int?>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => seed = __value, seed), seed, CultureInfo.InvariantCulture));
                __builder4.SetUpdatesAttributeName("value");
                __builder4.CloseElement();
                __builder4.AddMarkupContent(162, "\r\n                        ");
                __builder4.OpenElement(163, "small");
                __builder4.AddAttribute(164, "class", "text-muted");
                // The hint follows the selected mode on each render, since Loop does not use the
                // seed.
                __builder4.AddContent(165,
                    settings.Mode == RouteGenMode.Loop
                        ? "Loop ignores the seed - it is the same route every time."
                        : "Blank draws a fresh one each Generate.");
                __builder4.CloseElement();
                __builder4.CloseElement();
                __builder4.CloseElement();
                __builder4.AddMarkupContent(166, "\r\n\r\n                <hr>\r\n\r\n                ");
                __builder4.OpenElement(167, "button");
                __builder4.AddAttribute(168, "class", "btn btn-primary");
                __builder4.AddAttribute(169, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Generate));
                // Disabled while a sample is running.
                __builder4.AddAttribute(170, "disabled", busy);
                __builder4.AddMarkupContent(171, "\r\n                    Generate\r\n                ");
                __builder4.CloseElement();
                __builder4.AddMarkupContent(172, "\r\n                ");
                __builder4.OpenElement(173, "button");
                __builder4.AddAttribute(174, "class", "btn btn-secondary");
                __builder4.AddAttribute(175, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Reroll));
                // Re-roll needs a context from a successful Generate.
                __builder4.AddAttribute(176, "disabled", busy || context == null);
                __builder4.AddMarkupContent(177, "\r\n                    Re-roll\r\n                ");
                __builder4.CloseElement();
                __builder4.AddMarkupContent(178, "\r\n\r\n                <hr>\r\n\r\n                ");
                __builder4.OpenElement(179, "div");
                __builder4.AddAttribute(180, "class", "mb-2");
                __builder4.AddMarkupContent(181, "<label class=\"form-label\">Сохранить как</label>\r\n                    ");
                __builder4.OpenElement(182, "input");
                __builder4.AddAttribute(183, "class", "form-control");
                // The placeholder shows the name Save would use if the box stays blank; it changes
                // with each sample.
                __builder4.AddAttribute(184, "placeholder", DefaultSaveName());
                __builder4.AddAttribute(185, "value", saveName);
                __builder4.AddAttribute(186, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => saveName = __value, saveName), saveName));
                __builder4.SetUpdatesAttributeName("value");
                __builder4.CloseElement();
                __builder4.CloseElement();
                __builder4.AddMarkupContent(187, "\r\n                ");
                __builder4.OpenElement(188, "button");
                __builder4.AddAttribute(189, "class", "btn btn-success");
                __builder4.AddAttribute(190, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Save));
                // Nothing to save until a sample produced at least one waypoint.
                __builder4.AddAttribute(191, "disabled", route.Length == 0);
                __builder4.AddMarkupContent(192, "\r\n                    Save to Json/path\r\n                ");
                __builder4.CloseElement();
                // Info and error alerts can show together, e.g. a failed Save keeps the last
                // status beside its error.
                if (!string.IsNullOrEmpty(message))
                {
                    __builder4.OpenElement(193, "div");
                    __builder4.AddAttribute(194, "class", "alert alert-info mt-2 mb-0 py-2");
                    __builder4.AddContent(195, message);
                    __builder4.CloseElement();
                }
                if (!string.IsNullOrEmpty(error))
                {
                    __builder4.OpenElement(196, "div");
                    __builder4.AddAttribute(197, "class", "alert alert-danger mt-2 mb-0 py-2");
                    __builder4.AddContent(198, error);
                    __builder4.CloseElement();
                }
            }
            ));
            __builder3.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        // Statistics card only after a successful Generate; it reads the context and the current
        // route.
        if (context != null)
        {
            __builder.OpenComponent<global::BlazorBootstrap.Card>(199);
            __builder.AddComponentParameter(200, "Class", "mt-2");
            __builder.AddAttribute(201, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<global::BlazorBootstrap.CardHeader>(202);
                __builder3.AddAttribute(203, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    // Header is the target the context resolved, not the typed zone text.
                    __builder4.AddContent(204, context.Target.Name);
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(205, "\r\n                ");
                __builder3.OpenComponent<global::BlazorBootstrap.CardBody>(206);
                __builder3.AddAttribute(207, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.OpenElement(208, "table");
                    __builder4.AddAttribute(209, "class", "table table-sm mb-0");
                    __builder4.OpenElement(210, "tbody");
                    __builder4.OpenElement(211, "tr");
                    // Shows both ids of the target area; the UIMapId is the one used for the map
                    // conversion.
                    __builder4.AddMarkupContent(212, "<td>UIMapId / MapId</td>");
                    __builder4.OpenElement(213, "td");
                    __builder4.AddContent(214, context.Target.UIMapId);
                    __builder4.AddContent(215, " / ");
                    __builder4.AddContent(216, context.Target.MapId);
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(217, "\r\n                            ");
                    __builder4.OpenElement(218, "tr");
                    __builder4.AddMarkupContent(219, "<td>Подошло видов мобов</td>");
                    __builder4.OpenElement(220, "td");
                    __builder4.AddContent(221, context.MatchedCreatures);
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(222, "\r\n                            ");
                    __builder4.OpenElement(223, "tr");
                    __builder4.AddMarkupContent(224, "<td>Точек появления</td>");
                    __builder4.OpenElement(225, "td");
                    // Spawn count next to the number dropped, both as reported by the context's
                    // Polygon.
                    __builder4.AddContent(226, context.Polygon.Spawns.Length);
                    __builder4.AddMarkupContent(227, " (отброшено ");
                    __builder4.AddContent(228, context.Polygon.PrunedSpawns);
                    __builder4.AddContent(229, ")");
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(230, "\r\n                            ");
                    __builder4.OpenElement(231, "tr");
                    __builder4.AddMarkupContent(232, "<td>Скоплений</td>");
                    __builder4.OpenElement(233, "td");
                    __builder4.AddContent(234, context.Polygon.ClusterCount);
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(235, "\r\n                            ");
                    __builder4.OpenElement(236, "tr");
                    __builder4.AddMarkupContent(237, "<td>Клеток области</td>");
                    __builder4.OpenElement(238, "td");
                    __builder4.AddContent(239, context.Polygon.CellCount);
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(240, "\r\n                            ");
                    __builder4.OpenElement(241, "tr");
                    __builder4.AddMarkupContent(242, "<td>Полигонов сетки</td>");
                    __builder4.OpenElement(243, "td");
                    __builder4.AddContent(244, context.Connectivity.PolyCount);
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(245, "\r\n                            ");
                    __builder4.OpenElement(246, "tr");
                    __builder4.AddMarkupContent(247, "<td>Участков сетки (маршрут на)</td>");
                    __builder4.OpenElement(248, "td");
                    // Number of mesh components and, after '#', the one the context chose for the
                    // route.
                    __builder4.AddContent(249, context.Connectivity.ComponentCount);
                    __builder4.AddContent(250, " (#");
                    __builder4.AddContent(251, context.Component);
                    __builder4.AddContent(252, ")");
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(253, "\r\n                            ");
                    __builder4.OpenElement(254, "tr");
                    __builder4.AddMarkupContent(255, "<td>Точек маршрута</td>");
                    __builder4.OpenElement(256, "td");
                    // Length of the current sample, which changes on each Re-roll while the other
                    // rows stay as the context was built.
                    __builder4.AddContent(257, route.Length);
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
        // Closes the left column; the right column follows.
        __builder.CloseElement();
        __builder.AddMarkupContent(258, "\r\n\r\n    ");
        __builder.OpenElement(259, "div");
        __builder.AddAttribute(260, "class", "col-md-8");
        // The map takes the right column; Draw reaches the page script by function name through
        // jsRuntime rather than through this component.
        __builder.OpenComponent<global::LeafletComponent>(261);
        __builder.AddComponentParameter(262, "Size", "80vh");
        __builder.AddComponentParameter(263, "Edit", true);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
