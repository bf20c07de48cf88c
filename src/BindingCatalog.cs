/*
 * Builds and holds the list of keybinding definitions that open toolbar menus, submenus and
 * specific tools, derived from menu descriptors the caller passes in. Build ranks menus by a fixed
 * category order and then fills one list in three passes: main menus plus curated tools, vanilla
 * submenus, then mod menus with their submenus. Add drops any registry-and-id pair it has already
 * seen, so earlier passes win. The finished list, the built flag and the mod group that starts the
 * second half are static state, read through All, IsBuilt and ModFirstRightGroup.
 * TryResolveMainMenuShortcut reads that list, so it finds nothing until Build has succeeded, and
 * most remaining members turn category ids and labels into display names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NekLite;

internal static class BindingCatalog
{
    /// <summary>
    /// Fixed rank order of the vanilla main categories. OrderedMenus sorts by position here and
    /// AddVanillaSubmenuGroups walks it in this order. Any menu matching none of these entries, by
    /// id or by cleaned label, counts as an unknown mod menu.
    /// </summary>
    private static readonly string[] s_knownMainCategoryOrder =
    {
        "Production",
        "Smelting",
        "Water",
        "MachinesFood",
        "Power",
        "Oil",
        "Waste",
        "Buildings",
        "Housing",
        "Storage",
        "Transport",
        "Vehicles",
        "CargoShips",
        "Bridges",
        "Trains",
        "Terraforming",
        "Forestry",
        "Surfaces"
    };

    /// <summary>
    /// Finished binding list, empty until Build gets past its early return. Build then replaces it
    /// as a whole with a new array and never edits it in place.
    /// </summary>
    private static IReadOnlyList<BindingDefinition> s_all = Array.Empty<BindingDefinition>();

    /// <summary>
    /// Group name of the first mod plan in the second half of the sorted mod plans, set by
    /// AddCombinedModGroups. It is empty when there are fewer than two plans.
    /// </summary>
    private static string s_modFirstRightGroup = string.Empty;

    public static IReadOnlyList<BindingDefinition> All => s_all;

    /// <summary>
    /// True only when the last Build that ran produced at least one binding; a rebuild that yields
    /// none sets it back to false.
    /// </summary>
    public static bool IsBuilt { get; private set; }

    public static string ModFirstRightGroup => s_modFirstRightGroup;

    /// <summary>
    /// Finds the menu binding for the category the registry reports for the controller and returns
    /// its effective key, formatted by NiceShortcut. The binding id is rebuilt the same way
    /// AddMainMenu forms it, and the search takes the first match in All regardless of registry, so
    /// vanilla menu bindings, added earlier, are found before mod ones. It fails when the registry
    /// is null, the category is unknown, no binding exists, or the key is blank or the unassigned
    /// marker. Example: effective "LeftControl+Alpha3" gives "CTRL + 3".
    /// </summary>
    public static bool TryResolveMainMenuShortcut(ToolbarRegistry registry, object? controller, out string shortcut)
    {
        // Set to empty first, so every false return leaves it empty.
        shortcut = string.Empty;
        if (registry == null
            || !registry.TryGetMainCategoryId(controller, out string categoryId))
        {
            return false;
        }

        string bindingId = "menu_" + Slug(categoryId);
        BindingDefinition? binding = s_all.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, bindingId, StringComparison.Ordinal));
        if (binding == null)
        {
            return false;
        }

        KeybindFramework.KbResolution? resolved =
            KeybindFramework.KeybindFrameworkApi.Resolve(binding.RegistryId, binding.Id);
        // Resolve may give no result; the null-conditional turns that into a null key, which the
        // next check rejects.
        string? effective = resolved?.Effective;
        if (string.IsNullOrWhiteSpace(effective)
            || string.Equals(effective, ModConstants.Unassigned, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        shortcut = NiceShortcut(effective!);
        // NiceShortcut can still yield empty text, for instance when the key holds only '+'
        // characters, so the result is checked again.
        return !string.IsNullOrWhiteSpace(shortcut);
    }

    /// <summary>
    /// Rebuilds the catalog from the given menus. Once built, later calls do nothing unless
    /// rebuildRuntimeActions is true. A null registry, or null or empty menus, also return the
    /// current IsBuilt without touching the list, so such a call keeps an earlier catalog.
    /// </summary>
    public static bool Build(ToolbarRegistry registry, IReadOnlyList<MenuDescriptor> menus, bool rebuildRuntimeActions = false)
    {
        if ((IsBuilt && !rebuildRuntimeActions) || registry == null || menus == null || menus.Count == 0)
        {
            return IsBuilt;
        }

        // Holds the registry-and-id keys of everything already added. All three passes share it,
        // so a later pass cannot re-add a binding an earlier one produced.
        var bindings = new List<BindingDefinition>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Stable rank sort: known categories come in s_knownMainCategoryOrder order, unknown menus
        // after them, and ties keep their input order. Every pass below sees menus in this order.
        IReadOnlyList<MenuDescriptor> ordered = OrderedMenus(menus);

        // Pass order matters because Add keeps the first binding for a key. Menu and tool rows
        // come first, then vanilla submenus, then mod menus.
        AddMenuAndToolGroups(registry, ordered, bindings, ids);
        AddVanillaSubmenuGroups(registry, ordered, bindings, ids);
        AddCombinedModGroups(registry, ordered, bindings, ids);

        s_all = bindings.ToArray();
        // An empty result leaves IsBuilt false, so a later call without the rebuild flag tries
        // again.
        IsBuilt = s_all.Count > 0;
        return IsBuilt;
    }

    /// <summary>
    /// Comma-joined proto ids of the curated entities in the order Trees, Surfaces, RetainingWalls,
    /// Barriers, MorDecor, each list in discovery order. The string changes whenever the discovered
    /// set or its order changes. A null registry or null menus give an empty string.
    /// </summary>
    public static string GetCuratedToolSignature(ToolbarRegistry registry, IReadOnlyList<MenuDescriptor> menus)
    {
        CuratedEntitySets curated = DiscoverCuratedEntities(registry, menus);
        return string.Join(",", curated.All.Select(entity => entity.ProtoId));
    }

    /// <summary>
    /// Adds the main-menu toggles under fixed section groups, then the tool rows. AddMainMenu skips
    /// menus missing from the list, so each group holds only categories that are present.
    /// </summary>
    private static void AddMenuAndToolGroups(
        ToolbarRegistry registry,
        IReadOnlyList<MenuDescriptor> menus,
        List<BindingDefinition> output,
        HashSet<string> ids)
    {
        AddMainMenuGroup(
            registry,
            menus,
            output,
            ids,
            "Building Section",
            "Production",
            "Smelting",
            "Water",
            "MachinesFood",
            "Power",
            "Oil",
            "Waste",
            "Buildings",
            "Housing");
        AddMainMenuGroup(
            registry,
            menus,
            output,
            ids,
            "Logistics Section",
            "Storage",
            "Transport",
            "Vehicles",
            "CargoShips",
            "Bridges");
        // Terraforming, Forestry and Surfaces share one group label, so their toggles sit side by
        // side in the same section.
        AddMainMenu(registry, FindMenu(menus, "Trains"), output, ids, "Trains Section");
        AddMainMenu(registry, FindMenu(menus, "Terraforming"), output, ids, "Beautification Section");
        AddMainMenu(registry, FindMenu(menus, "Forestry"), output, ids, "Beautification Section");
        AddMainMenu(registry, FindMenu(menus, "Surfaces"), output, ids, "Beautification Section");
        AddTools(registry, menus, output, ids);
    }

    /// <summary>
    /// Categories are added in the order passed, which is the order their toggles appear within the
    /// group.
    /// </summary>
    private static void AddMainMenuGroup(
        ToolbarRegistry registry,
        IReadOnlyList<MenuDescriptor> menus,
        List<BindingDefinition> output,
        HashSet<string> ids,
        string group,
        params string[] categoryIds)
    {
        foreach (string categoryId in categoryIds)
        {
            AddMainMenu(registry, FindMenu(menus, categoryId), output, ids, group);
        }
    }

    /// <summary>
    /// Adds one toggle binding whose id is "menu_" plus the slug of the menu id; for example
    /// "Mod.MachinesFood" gives "menu_mod_machinesfood". The registry defaults to the mod's own id,
    /// and the mod pass supplies another one. With useRawName the label comes from RawCategoryId
    /// instead of the pretty name. The delegate captures registry and menu and toggles by menu id
    /// when it runs.
    /// </summary>
    private static void AddMainMenu(
        ToolbarRegistry registry,
        MenuDescriptor? menu,
        List<BindingDefinition> output,
        HashSet<string> ids,
        string group,
        string? registryId = null,
        bool useRawName = false)
    {
        // Menus without an id get no binding, since the id is needed both for the binding id and
        // for the toggle call.
        if (menu == null || string.IsNullOrWhiteSpace(menu.Id))
        {
            return;
        }

        string name = useRawName ? RawCategoryId(menu.Id, menu.Label) : PrettyMainMenuName(menu.Id, menu.Label);
        Add(
            output,
            ids,
            registryId ?? ModConstants.ModId,
            "menu_" + Slug(menu.Id),
            name + " Menu",
            group,
            "Toggle the " + name + " toolbar menu while preserving its last selected submenu.",
            () => registry.ToggleMenu(menu.Id));
    }

    /// <summary>
    /// Adds the tool rows, all flagged as needing the gameplay UI. The order is: two track tools,
    /// curated barriers, retaining walls and trees, three surface tools, curated surfaces, then Mor
    /// Decor entities. The curated lists come from DiscoverCuratedEntities and may be empty when
    /// menus or entities are missing.
    /// </summary>
    private static void AddTools(
        ToolbarRegistry registry,
        IReadOnlyList<MenuDescriptor> menus,
        List<BindingDefinition> output,
        HashSet<string> ids)
    {
        CuratedEntitySets curated = DiscoverCuratedEntities(registry, menus);
        Add(
            output,
            ids,
            ModConstants.ModId,
            "tool_build_track",
            "Build Track Tool",
            "Trains",
            "Open Trains and activate the normal Build Track tool.",
            () => registry.ActivateToolbarItem("Trains", "Build Track"),
            true);
        Add(
            output,
            ids,
            ModConstants.ModId,
            "tool_build_track_electric",
            "Build Track (electric) Tool",
            "Trains",
            "Open Trains and activate the electric Build Track tool.",
            () => registry.ActivateToolbarItem("Trains", "Build Track (electric)"),
            true);
        AddCuratedEntities(registry, output, ids, curated.Barriers, "Barriers");
        AddCuratedEntities(registry, output, ids, curated.RetainingWalls, "Retaining Walls");
        AddCuratedEntities(registry, output, ids, curated.Trees, "Trees");
        // The three surface tools pass registry methods directly as the Func<bool> delegate
        // instead of wrapping them in a lambda.
        Add(
            output,
            ids,
            ModConstants.ModId,
            "tool_paint_surface",
            "Paint Surface Tool",
            "Surface",
            "Open Surface and activate the Paint Surface tool.",
            registry.ActivatePaintSurface,
            true);
        Add(
            output,
            ids,
            ModConstants.ModId,
            "tool_billboard_letters",
            "Billboard Letters Tool",
            "Surface",
            "Open Surface and activate the Billboard Letters tool.",
            registry.ActivateBillboardLetters,
            true);
        Add(
            output,
            ids,
            ModConstants.ModId,
            "tool_remove_surface",
            "Remove Surface Tool",
            "Surface",
            "Open Surface and activate the Remove Surface tool.",
            registry.ActivateRemoveSurface,
            true);
        // Curated surfaces follow the three surface tools in the same Surface group.
        AddCuratedEntities(registry, output, ids, curated.Surfaces, "Surface");
        // All Mor's Decor rows are emitted under mor_decor_* at the end of this section.
        AddMorDecorEntities(registry, output, ids, curated.MorDecor);
    }

    /// <summary>
    /// Adds one binding per entity, with id "tool_entity_" plus the slug of its proto id. When a
    /// proto id appears in two groups, only the first binding is kept, because Add ignores repeated
    /// keys. A null list acts as empty.
    /// </summary>
    private static void AddCuratedEntities(
        ToolbarRegistry registry,
        List<BindingDefinition> output,
        HashSet<string> ids,
        IReadOnlyList<ToolbarEntityDescriptor> entities,
        string group)
    {
        foreach (ToolbarEntityDescriptor entity in entities ?? Array.Empty<ToolbarEntityDescriptor>())
        {
            // The lambda captures this local, so each binding activates its own entity by main
            // category, subcategory and proto id.
            ToolbarEntityDescriptor captured = entity;
            string label = CuratedDisplayLabel(entity, group);
            Add(
                output,
                ids,
                ModConstants.ModId,
                "tool_entity_" + Slug(entity.ProtoId),
                label,
                group,
                "Open " + group + " and activate " + label + ".",
                () => registry.ActivateToolbarEntity(captured.MainCategoryId, captured.SubcategoryId, captured.ProtoId),
                true);
        }
    }

    /// <summary>
    /// Ids here come from the slug of the label, not the proto id, so two entities with the same
    /// label collapse into one binding; "Rocks" gives "mor_decor_rocks". The tooltip names the
    /// Forestry path as fixed text.
    /// </summary>
    private static void AddMorDecorEntities(
        ToolbarRegistry registry,
        List<BindingDefinition> output,
        HashSet<string> ids,
        IReadOnlyList<ToolbarEntityDescriptor> entities)
    {
        foreach (ToolbarEntityDescriptor entity in entities ?? Array.Empty<ToolbarEntityDescriptor>())
        {
            ToolbarEntityDescriptor captured = entity;
            Add(
                output,
                ids,
                ModConstants.ModId,
                "mor_decor_" + Slug(entity.Label),
                entity.Label,
                "Mor Decor",
                "Open Forestry > Foliage Decor and activate " + entity.Label + ".",
                () => registry.ActivateToolbarEntity(captured.MainCategoryId, captured.SubcategoryId, captured.ProtoId),
                true);
        }
    }

    /// <summary>
    /// Relabels only Cobblestone inside the Surface group, so that row reads "Cobblestone surface"
    /// like its neighbours. Other labels pass through unchanged, and a null entity gives an empty
    /// label.
    /// </summary>
    private static string CuratedDisplayLabel(ToolbarEntityDescriptor? entity, string group)
    {
        if (string.Equals(group, "Surface", StringComparison.Ordinal)
            && string.Equals(entity?.Label, "Cobblestone", StringComparison.OrdinalIgnoreCase))
        {
            return "Cobblestone surface";
        }

        return entity?.Label ?? string.Empty;
    }

    /// <summary>
    /// Picks the curated entities out of four known menus by exact, case-insensitive label. Trees
    /// and Mor Decor also require the entity's submenu to match by name, which relies on
    /// DiscoverMenuEntities keeping a specific submenu over the All view. Missing menus give empty
    /// lists, and each list keeps the Order sort from DiscoverMenuEntities.
    /// </summary>
    private static CuratedEntitySets DiscoverCuratedEntities(
        ToolbarRegistry registry,
        IReadOnlyList<MenuDescriptor> menus)
    {
        if (registry == null || menus == null)
        {
            return CuratedEntitySets.Empty;
        }

        MenuDescriptor? forestry = FindMenu(menus, "Forestry");
        MenuDescriptor? surfaces = FindMenu(menus, "Surfaces");
        MenuDescriptor? terraforming = FindMenu(menus, "Terraforming");
        MenuDescriptor? vehicles = FindMenu(menus, "Vehicles");

        // Forestry is scanned twice, once per filter, and each scan queries the registry again.
        ToolbarEntityDescriptor[] trees = DiscoverMenuEntities(registry, forestry)
            .Where(entity => SubmenuMatches(forestry, entity.SubcategoryId, "Trees")
                && LabelMatches(entity.Label, "Spruce Tree", "Fir Tree", "Birch Tree", "Birch Tree (dry)", "Maple Tree", "Maple Tree (dry)", "Oak Tree", "Oak Tree (dry)", "Palm Tree"))
            .ToArray();
        ToolbarEntityDescriptor[] surfacesEntities = DiscoverMenuEntities(registry, surfaces)
            .Where(entity => LabelMatches(entity.Label, "Concrete surface", "Reinforced surface", "Brick surface", "Cobblestone", "Stone surface", "Metal surface", "Golden surface"))
            .ToArray();
        ToolbarEntityDescriptor[] retainingWalls = DiscoverMenuEntities(registry, terraforming)
            .Where(entity => LabelMatches(entity.Label, "Retaining Wall (short)", "Retaining Wall (long)", "Retaining Wall (corner)", "Retaining Wall (cross)", "Retaining Wall (tee)"))
            .ToArray();
        ToolbarEntityDescriptor[] barriers = DiscoverMenuEntities(registry, vehicles)
            .Where(entity => LabelMatches(entity.Label, "Barrier (straight)", "Barrier (corner)", "Barrier (cross)", "Barrier (tee)", "Barrier (ending)"))
            .ToArray();
        ToolbarEntityDescriptor[] morDecor = DiscoverMenuEntities(registry, forestry)
            .Where(entity => SubmenuMatches(forestry, entity.SubcategoryId, "Foliage Decor")
                && LabelMatches(entity.Label, "Bush", "Flowers", "Grass", "Debris", "Rocks"))
            .ToArray();

        return new CuratedEntitySets(trees, surfacesEntities, retainingWalls, barriers, morDecor);
    }

    /// <summary>
    /// Collects every entity of every submenu, then keeps one copy per proto id. Copies from
    /// non-All submenus beat All copies, and among those the lowest submenu index wins. Example: a
    /// proto found in All at index 0 and in Trees at index 2 keeps the Trees copy, so its
    /// SubcategoryId names Trees. The result is ordered by entity Order; the sort is stable, so
    /// ties stay in first-appearance order.
    /// </summary>
    private static IReadOnlyList<ToolbarEntityDescriptor> DiscoverMenuEntities(ToolbarRegistry registry, MenuDescriptor? menu)
    {
        if (registry == null || menu == null)
        {
            return Array.Empty<ToolbarEntityDescriptor>();
        }

        var candidates = new List<EntityCandidate>();
        IReadOnlyList<SubmenuDescriptor> submenus = menu.Submenus ?? Array.Empty<SubmenuDescriptor>();
        for (int index = 0; index < submenus.Count; index++)
        {
            SubmenuDescriptor submenu = submenus[index];
            foreach (ToolbarEntityDescriptor entity in registry.DiscoverToolbarEntities(menu.Id, submenu.Id))
            {
                candidates.Add(new EntityCandidate(entity, index, submenu.IsAll));
            }
        }

        return candidates
            .GroupBy(candidate => candidate.Entity.ProtoId, StringComparer.Ordinal)
            .Select(group => group
                .OrderBy(candidate => candidate.IsAll ? 1 : 0)
                .ThenBy(candidate => candidate.SubmenuIndex)
                .First()
                .Entity)
            .OrderBy(entity => entity.Order)
            .ToArray();
    }

    /// <summary>
    /// Finds the submenu with exactly this id in the menu, then looks for the expected text in its
    /// normalized id or label as a case-insensitive substring. So "Trees" also matches
    /// "Decorations_Trees". An id not found in the menu gives false.
    /// </summary>
    private static bool SubmenuMatches(MenuDescriptor? menu, string submenuId, string expected)
    {
        SubmenuDescriptor? submenu = (menu?.Submenus ?? Array.Empty<SubmenuDescriptor>())
            .FirstOrDefault(candidate => string.Equals(candidate.Id, submenuId, StringComparison.Ordinal));
        return submenu != null && NameMatches(submenu.Id, submenu.Label, expected);
    }

    /// <summary>
    /// Whole-string, case-insensitive equality, unlike NameMatches, so "Oak Tree" does not match
    /// "Oak Tree (dry)".
    /// </summary>
    private static bool LabelMatches(string label, params string[] expected)
    {
        return expected.Any(value => string.Equals(label, value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds a binding for each usable submenu of each known main category present, in rank order,
    /// under the submenu registry. The group is the menu's pretty name, so every submenu of Power
    /// lands in one "Power" group.
    /// </summary>
    private static void AddVanillaSubmenuGroups(
        ToolbarRegistry registry,
        IReadOnlyList<MenuDescriptor> menus,
        List<BindingDefinition> output,
        HashSet<string> ids)
    {
        foreach (string mainCategoryId in s_knownMainCategoryOrder)
        {
            MenuDescriptor? menu = FindMenu(menus, mainCategoryId);
            if (menu == null)
            {
                continue;
            }

            string mainName = PrettyMainMenuName(menu.Id, menu.Label);
            foreach (SubmenuDescriptor submenu in FilterSubmenus(menu))
            {
                AddSubmenu(registry, output, ids, ModConstants.SubmenusId, menu, submenu, mainName, false);
            }
        }
    }

    /// <summary>
    /// Builds one plan per mod menu, then adds each plan's toggle and submenu bindings under the
    /// mod-menu registry. Only the first menu matching Mori, Programable Network or Vertical
    /// Balancers gets a plan, while every Better Life menu gets one. Menus matching none of those
    /// and no known category get plans with raw names. Plans are sorted Mori first, then by group
    /// name ignoring case.
    /// </summary>
    private static void AddCombinedModGroups(
        ToolbarRegistry registry,
        IReadOnlyList<MenuDescriptor> menus,
        List<BindingDefinition> output,
        HashSet<string> ids)
    {
        var plans = new List<ModMenuPlan>();
        MenuDescriptor? moriMenu = menus.FirstOrDefault(IsMoriMenu);
        if (moriMenu != null)
        {
            plans.Add(new ModMenuPlan(moriMenu, "Mori++", FilterSubmenus(moriMenu), false, true));
        }

        foreach (MenuDescriptor menu in menus.Where(IsBetterLifeMenu))
        {
            plans.Add(new ModMenuPlan(menu, BetterLifeSubmenuGroup(menu), FilterSubmenus(menu), false));
        }

        MenuDescriptor? programableNetworkMenu = menus.FirstOrDefault(IsProgramableNetworkMenu);
        if (programableNetworkMenu != null)
        {
            plans.Add(new ModMenuPlan(
                programableNetworkMenu,
                "Programable Network",
                FilterSubmenus(programableNetworkMenu),
                false));
        }

        MenuDescriptor? verticalBalancersMenu = menus.FirstOrDefault(IsVerticalBalancersMenu);
        if (verticalBalancersMenu != null)
        {
            plans.Add(new ModMenuPlan(
                verticalBalancersMenu,
                "Vertical Balancers",
                FilterSubmenus(verticalBalancersMenu),
                false));
        }

        foreach (MenuDescriptor menu in menus.Where(menu => IsUnknownMainMenu(menu)
                     && !IsMoriMenu(menu)
                     && !IsBetterLifeMenu(menu)
                     && !IsProgramableNetworkMenu(menu)
                     && !IsVerticalBalancersMenu(menu)))
        {
            plans.Add(new ModMenuPlan(
                menu,
                RawCategoryId(menu.Id, menu.Label),
                FilterSubmenus(menu),
                true));
        }

        ModMenuPlan[] orderedPlans = plans
            .OrderByDescending(plan => plan.IsMori)
            .ThenBy(plan => plan.Group, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Index of the first plan in the right half, which is half the count rounded up. Five
        // plans give 3 and four give 2, while one plan gives 1, which is out of range and leaves
        // the group empty.
        int firstRightIndex = (orderedPlans.Length + 1) / 2;
        s_modFirstRightGroup = firstRightIndex < orderedPlans.Length
            ? orderedPlans[firstRightIndex].Group
            : string.Empty;

        foreach (ModMenuPlan plan in orderedPlans)
        {
            // The toggle uses the plan's naming mode too, so raw-name plans label the menu through
            // RawCategoryId.
            AddMainMenu(registry, plan.Menu, output, ids, plan.Group, ModConstants.ModMenusId, plan.UseRawNames);
            foreach (SubmenuDescriptor submenu in plan.Submenus)
            {
                AddSubmenu(registry, output, ids, ModConstants.ModMenusId, plan.Menu, submenu, plan.Group, plan.UseRawNames);
            }
        }
    }

    /// <summary>
    /// Adds one binding that opens the submenu, with id "submenu_" plus both slugs; menu id Power
    /// with submenu id General gives "submenu_power_general". An All submenu is labelled with the
    /// menu name plus " - View All", and others with the submenu name plus " Submenu". Null
    /// descriptors or blank ids add nothing.
    /// </summary>
    private static void AddSubmenu(
        ToolbarRegistry registry,
        List<BindingDefinition> output,
        HashSet<string> ids,
        string registryId,
        MenuDescriptor? menu,
        SubmenuDescriptor? submenu,
        string group,
        bool useRawNames)
    {
        if (menu == null || submenu == null || string.IsNullOrWhiteSpace(menu.Id) || string.IsNullOrWhiteSpace(submenu.Id))
        {
            return;
        }

        string menuName = useRawNames ? RawCategoryId(menu.Id, menu.Label) : PrettyMainMenuName(menu.Id, menu.Label);
        string submenuName = useRawNames
            ? RawCategoryId(submenu.Id, submenu.Label)
            : PrettySubmenuName(menu.Id, menu.Label, submenu.Id, submenu.Label, submenu.IsAll);
        Add(
            output,
            ids,
            registryId,
            "submenu_" + Slug(menu.Id) + "_" + Slug(submenu.Id),
            submenu.IsAll ? menuName + " - View All" : submenuName + " Submenu",
            group,
            TooltipForSubmenu(menuName, submenuName, submenu.IsAll),
            () => registry.OpenSubmenu(menu.Id, submenu.Id));
    }

    /// <summary>
    /// Chooses the tooltip in this order: the All view first, then two cases keyed on pretty names,
    /// then a generic line. The names compared are those PrettyMainMenuName and PrettySubmenuName
    /// return, such as "Transports" for Transport and "Buildings" for the Better Life buildings
    /// menu. Renaming either side means these texts no longer apply.
    /// </summary>
    private static string TooltipForSubmenu(string menuName, string submenuName, bool isAll)
    {
        if (isAll)
        {
            return "Open " + menuName + " with the All categories view.\n"
                + "NEK Lite dynamically detects submenus for future-proofing, even when they may "
                + "currently open the same content as another submenu.";
        }

        if (string.Equals(menuName, "Transports", StringComparison.Ordinal)
            && string.Equals(submenuName, "I/O Markers", StringComparison.Ordinal))
        {
            return "This submenu is disabled by default. Use the add_markers_to_toolbar console command"
                + " to enable it.";
        }

        if (string.Equals(menuName, "Buildings", StringComparison.Ordinal)
            && (string.Equals(submenuName, "BL Buildings All", StringComparison.Ordinal)
                || string.Equals(submenuName, "BL Buildings", StringComparison.Ordinal)))
        {
            return "NEK Lite"
                + " automatically detects every toolbar category. Better Life: Buildings currently exposes one"
                + " content category, so these two binds may open equivalent content. Both are retained in case"
                + " the mod adds another category later.";
        }

        return "Open " + menuName + " with " + submenuName + " selected.";
    }

    /// <summary>
    /// Drops null submenus and those with blank ids. The result is lazy, so a caller that
    /// enumerates it twice runs the filter over Submenus twice.
    /// </summary>
    private static IEnumerable<SubmenuDescriptor> FilterSubmenus(MenuDescriptor? menu)
    {
        return (menu?.Submenus ?? Array.Empty<SubmenuDescriptor>())
            .Where(submenu => submenu != null && !string.IsNullOrWhiteSpace(submenu.Id));
    }

    /// <summary>
    /// Returns the first menu, in the order given, that matches the category by id or by cleaned
    /// label.
    /// </summary>
    private static MenuDescriptor? FindMenu(IEnumerable<MenuDescriptor> menus, string categoryId)
        => menus.FirstOrDefault(menu => IsMainCategory(menu, categoryId));

    /// <summary>
    /// True when no known category matches the menu by id or label; null gives false.
    /// </summary>
    private static bool IsUnknownMainMenu(MenuDescriptor menu)
        => menu != null && !s_knownMainCategoryOrder.Any(known => IsMainCategory(menu, known));

    /// <summary>
    /// Matches when the last dotted segment of the id equals the expected id, ignoring case.
    /// Otherwise it compares the letters and digits of the cleaned label with the known display
    /// name. Example: expected "MachinesFood" maps to "Food", and a label "machines Food" cleans to
    /// "Food", so it matches. For an expected id outside the known list the display name is empty,
    /// so only the id test can match.
    /// </summary>
    private static bool IsMainCategory(MenuDescriptor? menu, string expected)
    {
        if (menu == null)
        {
            return false;
        }

        if (IsCategory(menu.Id, expected))
        {
            return true;
        }

        string expectedName = PrettyKnownMainMenuName(expected);
        string menuName = CleanDisplayName(menu.Label ?? string.Empty);
        return !string.IsNullOrEmpty(expectedName)
            && string.Equals(
                NormalizeDisplayName(menuName),
                NormalizeDisplayName(expectedName),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive substring tests on the normalized id and the raw label.
    /// </summary>
    private static bool IsMoriMenu(MenuDescriptor menu)
    {
        if (menu == null)
        {
            return false;
        }

        string id = NormalizeCategoryId(menu.Id);
        string label = menu.Label ?? string.Empty;
        return ContainsFolded(id, "Mori")
            || ContainsFolded(label, "Mori")
            || ContainsFolded(label, "PP++")
            || ContainsFolded(label, "PP Toolbar");
    }

    /// <summary>
    /// Better Life menus are recognised only by id, comparing the last dotted segment.
    /// </summary>
    private static bool IsBetterLifeMenu(MenuDescriptor menu)
    {
        return menu != null && IsCategory(
            menu.Id,
            "BlbuildParent",
            "Roads",
            "Signs",
            "toolWallParent",
            "TransPORTParent");
    }

    private static bool IsProgramableNetworkMenu(MenuDescriptor menu)
    {
        return menu != null && IsProgramableNetworkName(menu.Id, menu.Label);
    }

    private static bool IsVerticalBalancersMenu(MenuDescriptor menu)
    {
        return menu != null && IsVerticalBalancersName(menu.Id, menu.Label);
    }

    /// <summary>
    /// Group label for a Better Life plan, one per recognised id; any other id falls back to plain
    /// "Better Life".
    /// </summary>
    private static string BetterLifeSubmenuGroup(MenuDescriptor menu)
    {
        if (IsCategory(menu?.Id, "BlbuildParent"))
        {
            return "Better Life: Buildings";
        }
        if (IsCategory(menu?.Id, "Roads"))
        {
            return "Better Life: Roads";
        }
        if (IsCategory(menu?.Id, "Signs"))
        {
            return "Better Life: Signs";
        }
        if (IsCategory(menu?.Id, "TransPORTParent"))
        {
            return "Better Life: Transports";
        }
        if (IsCategory(menu?.Id, "toolWallParent"))
        {
            return "Better Life: Retaining Walls";
        }

        return "Better Life";
    }

    /// <summary>
    /// Checks in a fixed order: Vertical Balancers, Programable Network, Better Life ids, known
    /// categories by id or label, then the trimmed label or, when that is blank, a spaced form of
    /// the id. Any result still containing "Mori" becomes "Mori++"; anything else is cleaned.
    /// Example: "X.CargoShips" gives "Cargo Docks", and an unknown id "MyMod_Stuff" with no label
    /// gives "My Mod Stuff".
    /// </summary>
    private static string PrettyMainMenuName(string? categoryId, string? fallback)
    {
        if (IsVerticalBalancersName(categoryId, fallback))
        {
            return "Vertical Balancers";
        }
        if (IsProgramableNetworkName(categoryId, fallback))
        {
            return "Programable Network";
        }

        string betterLife = BetterLifeMainMenuName(categoryId);
        if (!string.IsNullOrEmpty(betterLife))
        {
            return betterLife;
        }

        foreach (string known in s_knownMainCategoryOrder)
        {
            if (IsCategory(categoryId, known)
                || string.Equals(
                    NormalizeDisplayName(CleanDisplayName(fallback)),
                    NormalizeDisplayName(PrettyKnownMainMenuName(known)),
                    StringComparison.OrdinalIgnoreCase))
            {
                return PrettyKnownMainMenuName(known);
            }
        }

        string displayName = string.IsNullOrWhiteSpace(fallback) ? FriendlyName(categoryId) : fallback!.Trim();
        return ContainsFolded(displayName, "Mori")
            ? "Mori++"
            : CleanDisplayName(displayName);
    }

    /// <summary>
    /// Main-menu names for Better Life ids. Empty means the id is not one of them, and
    /// PrettyMainMenuName then continues. "TransPORTParent" yields singular "Transport", unlike the
    /// vanilla "Transports".
    /// </summary>
    private static string BetterLifeMainMenuName(string? categoryId)
    {
        if (IsCategory(categoryId, "BlbuildParent"))
        {
            return "Buildings";
        }
        if (IsCategory(categoryId, "Roads"))
        {
            return "Roads";
        }
        if (IsCategory(categoryId, "Signs"))
        {
            return "Signs";
        }
        if (IsCategory(categoryId, "TransPORTParent"))
        {
            return "Transport";
        }
        if (IsCategory(categoryId, "toolWallParent"))
        {
            return "Retaining Walls";
        }

        return string.Empty;
    }

    /// <summary>
    /// Display name for a known category. Four ids are renamed and other known ids are returned as
    /// given. Anything else gives empty, which callers treat as no name.
    /// </summary>
    private static string PrettyKnownMainMenuName(string categoryId)
    {
        if (string.Equals(categoryId, "MachinesFood", StringComparison.OrdinalIgnoreCase))
        {
            return "Food";
        }
        if (string.Equals(categoryId, "Transport", StringComparison.OrdinalIgnoreCase))
        {
            return "Transports";
        }
        if (string.Equals(categoryId, "CargoShips", StringComparison.OrdinalIgnoreCase))
        {
            return "Cargo Docks";
        }
        if (string.Equals(categoryId, "Surfaces", StringComparison.OrdinalIgnoreCase))
        {
            return "Surface";
        }
        return !s_knownMainCategoryOrder.Any(known =>
            string.Equals(known, categoryId, StringComparison.OrdinalIgnoreCase))
            ? string.Empty
            : categoryId;
    }

    /// <summary>
    /// Resolves a submenu display name through a cascade in which the first hit wins: Vertical
    /// Balancers names, Programable Network, Better Life, Mori "++" names, a few fixed cases, a
    /// list of common tokens, and finally the cleaned label or spaced id. Because NameMatches looks
    /// for substrings in the id or label, the order of these checks decides the result when several
    /// tokens appear.
    /// </summary>
    private static string PrettySubmenuName(
        string? mainCategoryId,
        string? mainFallback,
        string? submenuCategoryId,
        string? fallback,
        bool isAll)
    {
        if (IsVerticalBalancersName(mainCategoryId, mainFallback))
        {
            // Within Vertical Balancers, an All view, or an id or label containing "fake_all" or
            // "All", is named "All" before the flavour checks.
            if (isAll || NameMatches(submenuCategoryId, fallback, "fake_all", "All"))
            {
                return "All";
            }
            if (NameMatches(submenuCategoryId, fallback, "Flat"))
            {
                return "Vertical - Flat";
            }
            if (NameMatches(submenuCategoryId, fallback, "Loose"))
            {
                return "Vertical - Loose";
            }
            if (NameMatches(submenuCategoryId, fallback, "Fluid"))
            {
                return "Vertical - Fluid";
            }
            if (NameMatches(submenuCategoryId, fallback, "Molten"))
            {
                return "Vertical - Molten";
            }
        }

        if (IsProgramableNetworkName(mainCategoryId, mainFallback))
        {
            // Programable Network submenus are either "Network" or their cleaned label; they never
            // reach the later checks.
            return NameMatches(submenuCategoryId, fallback, "Network")
                ? "Network"
                : CleanDisplayName(string.IsNullOrWhiteSpace(fallback) ? FriendlyName(submenuCategoryId) : fallback);
        }

        string betterLife = BetterLifeSubmenuName(mainCategoryId, submenuCategoryId, fallback, isAll);
        if (!string.IsNullOrEmpty(betterLife))
        {
            return betterLife;
        }

        // Mori is detected by the main id or the main label, so a Mori menu with an unusual id is
        // still renamed when its label names it.
        if (IsMoriCategory(mainCategoryId) || ContainsFolded(mainFallback, "Mori"))
        {
            if (NameMatches(submenuCategoryId, fallback, "Power"))
            {
                return "Power++";
            }
            if (NameMatches(submenuCategoryId, fallback, "Storage"))
            {
                return "Storage++";
            }
            if (NameMatches(submenuCategoryId, fallback, "Machines"))
            {
                return "Machines++";
            }
            if (NameMatches(submenuCategoryId, fallback, "Transport"))
            {
                return "Transport++";
            }
            if (NameMatches(submenuCategoryId, fallback, "Other"))
            {
                return "Other++";
            }
        }

        // Tree submenus are recognised by exact id once the dotted prefix is removed.
        if (IsCategory(submenuCategoryId, "Decorations_Trees", "Trees"))
        {
            return "Trees";
        }
        // A Forestry or Buildings submenu whose id equals its main menu id is named after the main
        // menu.
        if (IsForestryMenu(mainCategoryId, mainFallback) && IsCategory(submenuCategoryId, mainCategoryId))
        {
            return "Forestry";
        }
        if (IsBuildingsMenu(mainCategoryId, mainFallback) && IsCategory(submenuCategoryId, mainCategoryId))
        {
            return "Buildings";
        }
        // Inside Transport, an id or label containing any of these tokens is named "I/O Markers",
        // the name TooltipForSubmenu checks for.
        if (IsTransportMenu(mainCategoryId, mainFallback)
            && NameMatches(submenuCategoryId, fallback, "IO", "I/O", "Markers", "Inf"))
        {
            return "I/O Markers";
        }

        // The first listed token found in the id or label wins; for a label "Iron Copper" the
        // result is "Iron".
        foreach (string known in new[]
        {
            "General", "Maintenance", "Iron", "Copper", "Glass", "Gold", "Silicon", "Aluminum",
            "Titanium", "Nuclear", "Basic", "Distillation", "Derivatives", "Fluid", "Solid",
            "Settlement", "Landmarks", "Rockets", "Tracks", "Structures", "Depots", "Flat",
            "Loose", "Molten"
        })
        {
            if (NameMatches(submenuCategoryId, fallback, known))
            {
                return known;
            }
        }

        return CleanDisplayName(string.IsNullOrWhiteSpace(fallback) ? FriendlyName(submenuCategoryId) : fallback);
    }

    /// <summary>
    /// Returns empty for any main menu that is not a Better Life id, so PrettySubmenuName moves on.
    /// In the buildings menu, the All view and a "Buildings" submenu get "BL" names, while other
    /// All views are "All". The wall menu maps its decoration submenus to singular "Decoration"
    /// ahead of the general plural check. Both "Fluid" and "Pipe" become "Pipe".
    /// </summary>
    private static string BetterLifeSubmenuName(
        string? mainCategoryId,
        string? submenuCategoryId,
        string? fallback,
        bool isAll)
    {
        if (!IsCategory(mainCategoryId, "BlbuildParent", "toolWallParent", "Roads", "Signs", "TransPORTParent"))
        {
            return string.Empty;
        }
        if (IsCategory(mainCategoryId, "BlbuildParent") && isAll)
        {
            return "BL Buildings All";
        }
        if (IsCategory(mainCategoryId, "BlbuildParent") && NameMatches(submenuCategoryId, fallback, "Buildings"))
        {
            return "BL Buildings";
        }
        if (isAll)
        {
            return "All";
        }
        if (NameMatches(submenuCategoryId, fallback, "Road Set 1", "Roads Set 1"))
        {
            return "Road Set 1";
        }
        if (NameMatches(submenuCategoryId, fallback, "Road Set 2", "Roads Set 2"))
        {
            return "Road Set 2";
        }
        if (NameMatches(submenuCategoryId, fallback, "Road Bridge Segments"))
        {
            return "Road Bridge Segments";
        }
        if (NameMatches(submenuCategoryId, fallback, "Speed Limits"))
        {
            return "Speed Limits";
        }
        if (NameMatches(submenuCategoryId, fallback, "Directions"))
        {
            return "Directions";
        }
        if (NameMatches(submenuCategoryId, fallback, "Buildings"))
        {
            return "Buildings";
        }
        if (NameMatches(submenuCategoryId, fallback, "Misc"))
        {
            return "Misc";
        }
        if (NameMatches(submenuCategoryId, fallback, "Legacy"))
        {
            return "Legacy";
        }
        if (NameMatches(submenuCategoryId, fallback, "Extended"))
        {
            return "Extended";
        }
        if (IsCategory(mainCategoryId, "toolWallParent")
            && NameMatches(submenuCategoryId, fallback, "Tool WDecoration", "WDecoration", "Decoration", "Decorations"))
        {
            return "Decoration";
        }
        if (NameMatches(submenuCategoryId, fallback, "Decorations"))
        {
            return "Decorations";
        }
        if (NameMatches(submenuCategoryId, fallback, "Flat"))
        {
            return "Flat";
        }
        if (NameMatches(submenuCategoryId, fallback, "Loose"))
        {
            return "Loose";
        }
        if (NameMatches(submenuCategoryId, fallback, "Fluid", "Pipe"))
        {
            return "Pipe";
        }
        if (NameMatches(submenuCategoryId, fallback, "Molten"))
        {
            return "Molten";
        }
        if (NameMatches(submenuCategoryId, fallback, "Shaft"))
        {
            return "Shaft";
        }
        if (NameMatches(submenuCategoryId, fallback, "Transport Pillars"))
        {
            return "Transport Pillars";
        }

        return CleanDisplayName(string.IsNullOrWhiteSpace(fallback) ? FriendlyName(submenuCategoryId) : fallback);
    }

    /// <summary>
    /// Each of these three tests accepts either the main id or a cleaned label whose letters and
    /// digits equal the fixed name.
    /// </summary>
    private static bool IsTransportMenu(string? id, string? fallback)
        => IsCategory(id, "Transport") || string.Equals(NormalizeDisplayName(CleanDisplayName(fallback)), NormalizeDisplayName("Transports"), StringComparison.OrdinalIgnoreCase);

    private static bool IsBuildingsMenu(string? id, string? fallback)
        => IsCategory(id, "Buildings") || string.Equals(NormalizeDisplayName(CleanDisplayName(fallback)), NormalizeDisplayName("Buildings"), StringComparison.OrdinalIgnoreCase);

    private static bool IsForestryMenu(string? id, string? fallback)
        => IsCategory(id, "Forestry") || string.Equals(NormalizeDisplayName(CleanDisplayName(fallback)), NormalizeDisplayName("Forestry"), StringComparison.OrdinalIgnoreCase);

    private static bool IsMoriCategory(string? id)
        => ContainsFolded(NormalizeCategoryId(id), "Mori");

    /// <summary>
    /// Ids and labels are reduced to upper-case letters and digits, so "Programmable Network" and
    /// "programable-network" both match. Both spellings are accepted, as substrings.
    /// </summary>
    private static bool IsProgramableNetworkName(string? id, string? fallback)
    {
        string normalizedId = NormalizeDisplayName(NormalizeCategoryId(id));
        string normalizedFallback = NormalizeDisplayName(fallback);
        return ContainsFolded(normalizedId, "PROGRAMABLENETWORK")
            || ContainsFolded(normalizedId, "PROGRAMMABLENETWORK")
            || ContainsFolded(normalizedFallback, "PROGRAMABLENETWORK")
            || ContainsFolded(normalizedFallback, "PROGRAMMABLENETWORK");
    }

    /// <summary>
    /// Exact matches only: the id must reduce to "BALANCERS", or the label to "BALANCERS" or
    /// "VERTICALBALANCERS".
    /// </summary>
    private static bool IsVerticalBalancersName(string? id, string? fallback)
    {
        string normalizedId = NormalizeDisplayName(NormalizeCategoryId(id));
        string normalizedFallback = NormalizeDisplayName(fallback);
        return string.Equals(normalizedId, "BALANCERS", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalizedFallback, "BALANCERS", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalizedFallback, "VERTICALBALANCERS", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stable sort by rank, with ties kept in input order; unknown menus rank 1000 and so follow
    /// every known one.
    /// </summary>
    private static IReadOnlyList<MenuDescriptor> OrderedMenus(IReadOnlyList<MenuDescriptor> menus)
    {
        return menus
            .Select((menu, index) => new { Menu = menu, Index = index })
            .OrderBy(item => MainCategoryRank(item.Menu))
            .ThenBy(item => item.Index)
            .Select(item => item.Menu)
            .ToArray();
    }

    /// <summary>
    /// Index of the first known category the menu matches, from 0 to 17, or 1000 when none matches.
    /// </summary>
    private static int MainCategoryRank(MenuDescriptor menu)
    {
        for (int index = 0; index < s_knownMainCategoryOrder.Length; index++)
        {
            if (IsMainCategory(menu, s_knownMainCategoryOrder[index]))
            {
                return index;
            }
        }

        return 1000;
    }

    /// <summary>
    /// Case-insensitive substring test of each value against the last dotted segment of the id and
    /// against the full label. It is true if any value appears in either.
    /// </summary>
    private static bool NameMatches(string? categoryId, string? label, params string[] values)
    {
        string id = NormalizeCategoryId(categoryId);
        string text = label ?? string.Empty;
        return values.Any(value => ContainsFolded(id, value) || ContainsFolded(text, value));
    }

    /// <summary>
    /// Blank input gives "Toolbar". The replacements are case-sensitive and run in order, so "Mori
    /// PP Toolbar" is handled before the shorter "Mori PP". A trailing " Category" is removed, then
    /// words are capitalized. Example: "storages Category" becomes "Storage Category", then
    /// "Storage".
    /// </summary>
    private static string CleanDisplayName(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "Toolbar";
        }

        string clean = text!.Trim()
            .Replace("Mori PP Toolbar", "Mori++")
            .Replace("Mori PP", "Mori++")
            .Replace("machines Water", "Water")
            .Replace("machines Food", "Food")
            .Replace("logistics vehicles", "Vehicles")
            .Replace("logistics cargo Ships", "Cargo Docks")
            .Replace("storages", "Storage")
            .Replace("transports", "Transports");
        if (clean.EndsWith(" Category", StringComparison.OrdinalIgnoreCase))
        {
            clean = clean.Substring(0, clean.Length - " Category".Length);
        }

        return CapitalizeWords(clean.Trim());
    }

    /// <summary>
    /// Splits on spaces and drops empty pieces, so runs of spaces collapse to one. It upper-cases
    /// only the first character of each word and leaves the rest untouched. Words containing "++",
    /// and "I/O", are kept as they are. Example: "cargo docks" gives "Cargo Docks".
    /// </summary>
    private static string CapitalizeWords(string text)
    {
        string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        for (int index = 0; index < parts.Length; index++)
        {
            string part = parts[index];
            if (part == "++" || part.Contains("++") || part == "I/O")
            {
                continue;
            }

            parts[index] = part.Length == 1
                ? part.ToUpperInvariant()
                : char.ToUpperInvariant(part[0]) + part.Substring(1);
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased, so "I/O Markers" becomes "IOMARKERS". Names
    /// compared this way ignore spacing, punctuation and case.
    /// </summary>
    private static string NormalizeDisplayName(string? value)
    {
        var output = new System.Text.StringBuilder();
        string text = value ?? string.Empty;
        for (int index = 0; index < text.Length; index++)
        {
            char c = text[index];
            if (char.IsLetterOrDigit(c))
            {
                output.Append(char.ToUpperInvariant(c));
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// Turns a '+'-joined key string into display text. "Alpha" prefixes are stripped from longer
    /// parts, and names ending in Control, Shift or Alt become CTRL, SHIFT and ALT. Other parts are
    /// trimmed, and all are rejoined with " + ". Example: "LeftShift+Alpha1" gives "SHIFT + 1". A
    /// bare "Alpha" stays, since the length check needs something after the prefix.
    /// </summary>
    private static string NiceShortcut(string serialized)
    {
        string[] parts = (serialized ?? string.Empty).Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
        for (int index = 0; index < parts.Length; index++)
        {
            string part = parts[index].Trim();
            if (part.StartsWith("Alpha", StringComparison.OrdinalIgnoreCase) && part.Length > "Alpha".Length)
            {
                parts[index] = part.Substring("Alpha".Length);
            }
            else if (part.EndsWith("Control", StringComparison.OrdinalIgnoreCase))
            {
                parts[index] = "CTRL";
            }
            else if (part.EndsWith("Shift", StringComparison.OrdinalIgnoreCase))
            {
                parts[index] = "SHIFT";
            }
            else if (part.EndsWith("Alt", StringComparison.OrdinalIgnoreCase))
            {
                parts[index] = "ALT";
            }
            else
            {
                parts[index] = part;
            }
        }

        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Compares the last dotted segment of the value with that of each expected id, ignoring case.
    /// </summary>
    private static bool IsCategory(string? value, params string[] expected)
    {
        string normalized = NormalizeCategoryId(value);
        return expected.Any(item => string.Equals(normalized, NormalizeCategoryId(item), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Keeps the text after the last dot, unless the dot is the final character, then trims.
    /// Example: "Mod.Category.Power" gives "Power", while "Power." stays "Power.".
    /// </summary>
    private static string NormalizeCategoryId(string? value)
    {
        string text = value ?? string.Empty;
        int separator = text.LastIndexOf('.');
        if (separator >= 0 && separator < text.Length - 1)
        {
            text = text.Substring(separator + 1);
        }

        return text.Trim();
    }

    /// <summary>
    /// Raw naming used for unknown mod menus: a curated name if one applies, else the last dotted
    /// segment of the id, else the trimmed label, else "Unknown Category".
    /// </summary>
    private static string RawCategoryId(string? categoryId, string? fallback)
    {
        string curated = CuratedModCategoryName(categoryId, fallback);
        if (!string.IsNullOrEmpty(curated))
        {
            return curated;
        }

        string id = NormalizeCategoryId(categoryId);
        return string.IsNullOrWhiteSpace(id)
            ? (!string.IsNullOrWhiteSpace(fallback) ? fallback!.Trim() : "Unknown Category")
            : id;
    }

    /// <summary>
    /// Both inputs are reduced to upper-case letters and digits. A COI Skylines match must be
    /// exact. Truck parking needs the text anywhere, and then the first matching suffix in the
    /// listed order decides. Example: "Mod.TruckParking_Small" reduces to "TRUCKPARKINGSMALL" and
    /// gives "Small". With no match, empty tells the caller to fall back.
    /// </summary>
    private static string CuratedModCategoryName(string? categoryId, string? fallback)
    {
        string id = NormalizeDisplayName(NormalizeCategoryId(categoryId));
        string text = NormalizeDisplayName(fallback ?? string.Empty);

        if (string.Equals(id, "COISKYLINES", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "COISKYLINES", StringComparison.OrdinalIgnoreCase))
        {
            return "COI Skylines";
        }

        if (!ContainsFolded(id, "TRUCKPARKING") && !ContainsFolded(text, "TRUCKPARKING"))
        {
            return string.Empty;
        }

        if (id.EndsWith("TRANSPARENT", StringComparison.OrdinalIgnoreCase) || text.EndsWith("TRANSPARENT", StringComparison.OrdinalIgnoreCase))
            return "Transparent";
        if (id.EndsWith("PAVED", StringComparison.OrdinalIgnoreCase) || text.EndsWith("PAVED", StringComparison.OrdinalIgnoreCase))
            return "Paved";
        if (id.EndsWith("SMALL", StringComparison.OrdinalIgnoreCase) || text.EndsWith("SMALL", StringComparison.OrdinalIgnoreCase))
            return "Small";
        if (id.EndsWith("MEDIUM", StringComparison.OrdinalIgnoreCase) || text.EndsWith("MEDIUM", StringComparison.OrdinalIgnoreCase))
            return "Medium";
        if (id.EndsWith("LARGE", StringComparison.OrdinalIgnoreCase) || text.EndsWith("LARGE", StringComparison.OrdinalIgnoreCase))
            return "Large";
        if (id.EndsWith("SUPER", StringComparison.OrdinalIgnoreCase) || text.EndsWith("SUPER", StringComparison.OrdinalIgnoreCase))
            return "Super";
        if (id.EndsWith("TOOLBARPARKING", StringComparison.OrdinalIgnoreCase) || text.EndsWith("TOOLBARPARKING", StringComparison.OrdinalIgnoreCase))
            return "Truck Parking";

        return string.Empty;
    }

    /// <summary>
    /// A null text is searched as empty text.
    /// </summary>
    private static bool ContainsFolded(string? text, string value)
        => (text ?? string.Empty).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Turns an id into words: it takes the last dotted segment, turns underscores into spaces, and
    /// inserts a space before an upper-case letter that follows a lower-case letter or digit.
    /// Example: "CargoShips_2" gives "Cargo Ships 2". Consecutive capitals, as in "IOMarkers", stay
    /// together.
    /// </summary>
    private static string FriendlyName(string? value)
    {
        string normalized = NormalizeCategoryId(value).Replace('_', ' ');
        var output = new System.Text.StringBuilder(normalized.Length + 8);
        for (int index = 0; index < normalized.Length; index++)
        {
            char current = normalized[index];
            char previous = index > 0 ? normalized[index - 1] : '\0';
            if (index > 0 && char.IsUpper(current) && char.IsLetterOrDigit(previous) && !char.IsUpper(previous) && previous != ' ')
            {
                output.Append(' ');
            }
            output.Append(current);
        }

        return output.ToString().Trim();
    }

    /// <summary>
    /// Lower-cases letters and digits and collapses each run of other characters into one
    /// underscore. Leading underscores are never written and trailing ones are trimmed. Example:
    /// "Build Track (electric)" gives "build_track_electric".
    /// </summary>
    private static string Slug(string? value)
    {
        var output = new System.Text.StringBuilder();
        string text = value ?? string.Empty;
        for (int index = 0; index < text.Length; index++)
        {
            char current = text[index];
            if (char.IsLetterOrDigit(current))
            {
                output.Append(char.ToLowerInvariant(current));
            }
            else if (output.Length > 0 && output[output.Length - 1] != '_')
            {
                output.Append('_');
            }
        }

        return output.ToString().Trim('_');
    }

    /// <summary>
    /// Appends a binding unless the same registry and id were already added. The first definition
    /// for a key wins, and later ones, including their actions, are dropped silently.
    /// </summary>
    private static void Add(
        List<BindingDefinition> output,
        HashSet<string> ids,
        string registryId,
        string id,
        string label,
        string group,
        string tooltip,
        Func<bool> execute,
        bool requiresGameplayUi = false)
    {
        // The unit-separator character keeps pairs such as ("a", "b_c") and ("a_b", "c") from
        // forming the same key.
        string key = registryId + "\u001F" + id;
        if (!ids.Add(key))
        {
            return;
        }

        output.Add(new BindingDefinition(registryId, id, label, group, tooltip, execute, requiresGameplayUi));
    }

    /// <summary>
    /// Curated entity lists for the tool rows, with nulls replaced by empty lists. All concatenates
    /// them in the fixed order that GetCuratedToolSignature reports.
    /// </summary>
    private sealed class CuratedEntitySets
    {
        public static readonly CuratedEntitySets Empty = new CuratedEntitySets(
            Array.Empty<ToolbarEntityDescriptor>(),
            Array.Empty<ToolbarEntityDescriptor>(),
            Array.Empty<ToolbarEntityDescriptor>(),
            Array.Empty<ToolbarEntityDescriptor>(),
            Array.Empty<ToolbarEntityDescriptor>());

        public CuratedEntitySets(
            IReadOnlyList<ToolbarEntityDescriptor> trees,
            IReadOnlyList<ToolbarEntityDescriptor> surfaces,
            IReadOnlyList<ToolbarEntityDescriptor> retainingWalls,
            IReadOnlyList<ToolbarEntityDescriptor> barriers,
            IReadOnlyList<ToolbarEntityDescriptor> morDecor)
        {
            Trees = trees ?? Array.Empty<ToolbarEntityDescriptor>();
            Surfaces = surfaces ?? Array.Empty<ToolbarEntityDescriptor>();
            RetainingWalls = retainingWalls ?? Array.Empty<ToolbarEntityDescriptor>();
            Barriers = barriers ?? Array.Empty<ToolbarEntityDescriptor>();
            MorDecor = morDecor ?? Array.Empty<ToolbarEntityDescriptor>();
            All = Trees.Concat(Surfaces).Concat(RetainingWalls).Concat(Barriers).Concat(MorDecor).ToArray();
        }

        public IReadOnlyList<ToolbarEntityDescriptor> Trees { get; }

        public IReadOnlyList<ToolbarEntityDescriptor> Surfaces { get; }

        public IReadOnlyList<ToolbarEntityDescriptor> RetainingWalls { get; }

        public IReadOnlyList<ToolbarEntityDescriptor> Barriers { get; }

        public IReadOnlyList<ToolbarEntityDescriptor> MorDecor { get; }

        public IReadOnlyList<ToolbarEntityDescriptor> All { get; }
    }

    /// <summary>
    /// One discovered entity, with the submenu position and All flag that DiscoverMenuEntities uses
    /// to choose between duplicate copies.
    /// </summary>
    private sealed class EntityCandidate
    {
        public EntityCandidate(ToolbarEntityDescriptor entity, int submenuIndex, bool isAll)
        {
            Entity = entity;
            SubmenuIndex = submenuIndex;
            IsAll = isAll;
        }

        public ToolbarEntityDescriptor Entity { get; }

        public int SubmenuIndex { get; }

        public bool IsAll { get; }
    }

    /// <summary>
    /// A mod menu with its group label, naming mode and submenus. The submenus are copied to an
    /// array once because FilterSubmenus returns a lazy sequence. IsMori puts the plan first when
    /// sorting.
    /// </summary>
    private sealed class ModMenuPlan
    {
        public ModMenuPlan(
            MenuDescriptor menu,
            string group,
            IEnumerable<SubmenuDescriptor> submenus,
            bool useRawNames,
            bool isMori = false)
        {
            Menu = menu;
            Group = group;
            Submenus = (submenus ?? Array.Empty<SubmenuDescriptor>()).ToArray();
            UseRawNames = useRawNames;
            IsMori = isMori;
        }

        public MenuDescriptor Menu { get; }

        public string Group { get; }

        public IReadOnlyList<SubmenuDescriptor> Submenus { get; }

        public bool UseRawNames { get; }

        public bool IsMori { get; }
    }
}
