/*
 * Registers the binding catalog with the keybind framework as three pages, each holding the
 * catalog entries whose RegistryId matches that page, with every shortcut created unassigned.
 * Section heading entries are mixed into the first two pages: they are ordinary bindings with
 * prefixed ids, placed before the first entry and before the first entry of certain groups.
 */
using KeybindFramework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NekLite;

internal static class FrameworkRegistrar
{
    /// <summary>
    /// Set only after all three pages are registered; Dispatcher.Tick does nothing until then.
    /// </summary>
    public static bool IsRegistered { get; private set; }

    public static void Register()
    {
        // Registration happens once per process; a catalog rebuilt later is not registered again
        // here.
        if (IsRegistered) { return; }

        // Register the three pages in order: vanilla menus and tools,
        // vanilla submenus, then all detected mod menus.
        RegisterPage(ModConstants.ModId, "Vanilla: Menus & Tools");
        RegisterPage(ModConstants.SubmenusId, "Vanilla: Submenus");
        RegisterPage(ModConstants.ModMenusId, "Mod: Menus & Submenus");
        IsRegistered = true;
        ModLog.Info("Registered " + BindingCatalog.All.Count + " blank shortcuts across three Keybind Framework pages.");
    }

    private static void RegisterPage(string registryId, string displayName)
    {
        // A page id the framework already knows is skipped whole, entries included.
        if (KeybindFrameworkApi.IsModRegistered(registryId)) { return; }
        BindingDefinition[] definitions = BindingCatalog.All
            .Where((definition) => string.Equals(definition.RegistryId, registryId, StringComparison.Ordinal))
            .ToArray();
        var bindings = new List<KbBinding>(definitions.Length);
        foreach (BindingDefinition definition in definitions)
        {
            AddLayoutMarkersBefore(registryId, definition, bindings);
            // Each real shortcut is a single binding whose default and current value are both the
            // unassigned constant.
            bindings.Add(new KbBinding(definition.Id, definition.Label, KbType.Single, ModConstants.Unassigned, null, definition.Group, ModConstants.Unassigned, definition.Tooltip));
        }
        KeybindFrameworkApi.Register(registryId, displayName, bindings, ModConstants.BundleName, false);
    }

    private static void AddLayoutMarkersBefore(string registryId, BindingDefinition definition,
        List<KbBinding> bindings)
    {
        if (string.Equals(registryId, ModConstants.ModId, StringComparison.Ordinal))
        {
            // Example: the first entry gets a TOOLBAR MENUS heading, and the first entry in group
            // Trains gets TOOLBAR TOOLS just before it.
            if (bindings.Count == 0) { AddLayoutMarker(bindings, registryId, "toolbar_menus", "TOOLBAR MENUS"); }
            if (string.Equals(definition.Group, "Trains", StringComparison.Ordinal))
            { AddLayoutMarkerOnce(bindings, registryId, "toolbar_tools", "TOOLBAR TOOLS"); }
            return;
        }

        // Pages other than these two get no headings.
        if (!string.Equals(registryId, ModConstants.SubmenusId, StringComparison.Ordinal)) { return; }
        if (bindings.Count == 0) { AddLayoutMarker(bindings, registryId, "buildings", "BUILDINGS SECTION"); }
        if (string.Equals(definition.Group, "Storage", StringComparison.Ordinal))
        { AddLayoutMarkerOnce(bindings, registryId, "logistics", "LOGISTICS SECTION"); }
        else if (string.Equals(definition.Group, "Trains", StringComparison.Ordinal))
        { AddLayoutMarkerOnce(bindings, registryId, "trains", "TRAINS SECTION"); }
        else if (string.Equals(definition.Group, "Terraforming", StringComparison.Ordinal))
        { AddLayoutMarkerOnce(bindings, registryId, "beautification", "BEAUTIFICATION SECTION"); }
    }

    private static void AddLayoutMarkerOnce(List<KbBinding> bindings, string registryId,
        string suffix, string title)
    {
        // The id is the marker prefix, the page id, an underscore and the suffix; this must match
        // AddLayoutMarker's id for the duplicate check to work.
        string id = ModConstants.LayoutMarkerPrefix + registryId + "_" + suffix;
        if (bindings.Any((binding) => string.Equals(binding.Id, id, StringComparison.Ordinal))) { return; }
        AddLayoutMarker(bindings, registryId, suffix, title);
    }

    private static void AddLayoutMarker(List<KbBinding> bindings, string registryId,
        string suffix, string title)
    {
        // A heading uses its title as both label and group and has no tooltip.
        bindings.Add(new KbBinding(ModConstants.LayoutMarkerPrefix + registryId + "_" + suffix, title, KbType.Single,
            ModConstants.Unassigned, null, title, ModConstants.Unassigned, null));
    }
}
