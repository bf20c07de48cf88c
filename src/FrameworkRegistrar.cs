using KeybindFramework;
using System.Collections.Generic;
using System.Linq;

namespace NekLite;

/// <summary>
/// Registers the blank shortcut pages once per process; IsRegistered gates the dispatcher.
/// </summary>
internal static class FrameworkRegistrar
{
    public static bool IsRegistered { get; private set; }

    public static void Register()
    {
        if (IsRegistered) { return; }

        // Register the three pages in order: vanilla menus and tools,
        // vanilla submenus, then all detected mod menus.
        RegisterPage("nek-lite", "Vanilla: Menus & Tools");
        RegisterPage("nek-lite.submenus", "Vanilla: Submenus");
        RegisterPage("nek-lite.mod-menus", "Mod: Menus & Submenus");
        IsRegistered = true;
        ModLog.Info("Registered " + BindingCatalog.All.Count + " blank shortcuts across three Keybind Framework pages.");
    }

    private static void RegisterPage(string registryId, string displayName)
    {
        // A page that is already registered is skipped, so repeated registration cannot add
        // duplicates.
        if (KeybindFrameworkApi.IsModRegistered(registryId)) { return; }
        BindingDefinition[] definitions = BindingCatalog.All
            .Where((definition) => string.Equals(definition.RegistryId, registryId, System.StringComparison.Ordinal))
            .ToArray();
        var bindings = new List<KbBinding>(definitions.Length);
        foreach (BindingDefinition definition in definitions)
        {
            AddLayoutMarkersBefore(registryId, definition, bindings);
            // Every shortcut starts unbound ("None") so the pages never claim keys on their own.
            bindings.Add(new KbBinding(definition.Id, definition.Label, KbType.Single, "None", null, definition.Group, "None", definition.Tooltip));
        }
        KeybindFrameworkApi.Register(registryId, displayName, bindings, "NEK Lite", false);
    }

    /// <summary>
    /// Inserts section-header entries into the page as it is built. Header placement depends on the
    /// catalog order: a section begins at the first definition of its group.
    /// </summary>
    private static void AddLayoutMarkersBefore(string registryId, BindingDefinition definition,
        List<KbBinding> bindings)
    {
        if (System.String.Equals(registryId, "nek-lite", System.StringComparison.Ordinal))
        {
            if (bindings.Count == 0) { AddLayoutMarker(bindings, registryId, "toolbar_menus", "TOOLBAR MENUS"); }
            if (System.String.Equals(definition.Group, "Trains", System.StringComparison.Ordinal))
            { AddLayoutMarkerOnce(bindings, registryId, "toolbar_tools", "TOOLBAR TOOLS"); }
            return;
        }

        if (!System.String.Equals(registryId, "nek-lite.submenus", System.StringComparison.Ordinal)) { return; }
        if (bindings.Count == 0) { AddLayoutMarker(bindings, registryId, "buildings", "BUILDINGS SECTION"); }
        if (System.String.Equals(definition.Group, "Storage", System.StringComparison.Ordinal))
        { AddLayoutMarkerOnce(bindings, registryId, "logistics", "LOGISTICS SECTION"); }
        else if (System.String.Equals(definition.Group, "Trains", System.StringComparison.Ordinal))
        { AddLayoutMarkerOnce(bindings, registryId, "trains", "TRAINS SECTION"); }
        else if (System.String.Equals(definition.Group, "Terraforming", System.StringComparison.Ordinal))
        { AddLayoutMarkerOnce(bindings, registryId, "beautification", "BEAUTIFICATION SECTION"); }
    }

    private static void AddLayoutMarkerOnce(List<KbBinding> bindings, string registryId,
        string suffix, string title)
    {
        // The id comes only from registry and suffix, so each header appears at most once per
        // page.
        string id = "__nekl_layout_" + registryId + "_" + suffix;
        if (bindings.Any((binding) => System.String.Equals(binding.Id, id, System.StringComparison.Ordinal))) { return; }
        AddLayoutMarker(bindings, registryId, suffix, title);
    }

    private static void AddLayoutMarker(List<KbBinding> bindings, string registryId,
        string suffix, string title)
    {
        bindings.Add(new KbBinding("__nekl_layout_" + registryId + "_" + suffix, title, KbType.Single,
            "None", null, title, "None", null));
    }
}
