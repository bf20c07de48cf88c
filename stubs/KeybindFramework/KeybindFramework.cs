// Small working replacement for the Keybind Framework mod: a registry of pages of bindings with the player's
// combos, and the settings tab that lays a page out in two columns of sections.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace KeybindFramework;

public enum KbType
{
    Single,
    Hold,
}

public sealed class KbBinding
{
    public KbBinding(string id, string label, KbType type, string defaultCombo, string? iconPath, string group,
        string defaultSecondary, string? tooltip)
    {
        Id = id;
        Label = label;
        Type = type;
        DefaultCombo = defaultCombo;
        IconPath = iconPath;
        Group = group;
        DefaultSecondary = defaultSecondary;
        Tooltip = tooltip;
    }

    public string Id { get; }
    public string Label { get; }
    public KbType Type { get; }
    public string DefaultCombo { get; }
    public string? IconPath { get; }
    public string Group { get; }
    public string DefaultSecondary { get; }
    public string? Tooltip { get; }
}

public sealed class KbResolution
{
    public KbResolution(string effective) => Effective = effective;

    /// <summary>The player's combo, else the binding's default.</summary>
    public string Effective { get; }
}

/// <summary>One mod's page: its bindings in order and the combos the player chose.</summary>
public sealed class KbRegistration
{
    internal readonly Dictionary<string, (string Primary, string Secondary)> PlayerCombos = new(StringComparer.Ordinal);

    internal KbRegistration(string modId, string displayName, IReadOnlyList<KbBinding> bindings, string modName)
    {
        ModId = modId;
        DisplayName = displayName;
        Bindings = bindings;
        ModName = modName;
    }

    public string ModId { get; }
    public string DisplayName { get; }
    public IReadOnlyList<KbBinding> Bindings { get; }
    public string ModName { get; }
}

public static class KeybindFrameworkApi
{
    private static readonly Dictionary<string, KbRegistration> s_registrations = new(StringComparer.Ordinal);

    /// <summary>Raised when a page is registered and when the player rebinds a key.</summary>
    public static event Action? RegistryChanged;

    public static bool IsModRegistered(string registryId) => s_registrations.ContainsKey(registryId);

    public static KbRegistration? GetRegistration(string registryId) =>
        s_registrations.TryGetValue(registryId, out var registration) ? registration : null;

    /// <summary>Adds a page; an existing page is kept unless replaceExisting is set.</summary>
    public static bool Register(string registryId, string displayName, IEnumerable<KbBinding> bindings, string modName,
        bool replaceExisting)
    {
        if (IsModRegistered(registryId) && !replaceExisting) { return false; }
        s_registrations[registryId] = new KbRegistration(registryId, displayName, bindings.ToArray(), modName);
        RegistryChanged?.Invoke();
        return true;
    }

    public static KbResolution? Resolve(string registryId, string id)
    {
        if (Find(registryId, id) is not { } found) { return null; }
        return found.Registration.PlayerCombos.TryGetValue(id, out var combos)
            ? new KbResolution(combos.Primary)
            : new KbResolution(found.Binding.DefaultCombo);
    }

    public static string? GetComboSecondary(string registryId, string id)
    {
        if (Find(registryId, id) is not { } found) { return null; }
        return found.Registration.PlayerCombos.TryGetValue(id, out var combos) ? combos.Secondary : found.Binding.DefaultSecondary;
    }

    /// <summary>The player sets a binding's keys in the settings tab.</summary>
    public static bool Rebind(string registryId, string id, string primary, string secondary = "None")
    {
        if (Find(registryId, id) is not { } found) { return false; }
        found.Registration.PlayerCombos[id] = (primary, secondary);
        RegistryChanged?.Invoke();
        return true;
    }

    private static (KbRegistration Registration, KbBinding Binding)? Find(string registryId, string id)
    {
        var registration = GetRegistration(registryId);
        var binding = registration?.Bindings.FirstOrDefault((candidate) => candidate.Id == id);
        return binding is null ? null : (registration!, binding);
    }
}

/// <summary>A run of bindings under one group header; Weight decides the column split.</summary>
public sealed class KbSection
{
    public KbSection(string title) => Title = title;

    public string Title { get; }
    public List<KbBinding> Bindings { get; } = new();
    public int Weight;
}

public sealed class KbColumn
{
    public List<string> Rows { get; } = new();
}

/// <summary>Keybind Framework's settings tab: lays each page out in a left and a right column.</summary>
public sealed class KeybindTabBody
{
    private string m_registryId = string.Empty;

    /// <summary>Sections fill the left column in order until it holds at least half of the total weight.</summary>
    public KbColumn[] Layout(string registryId)
    {
        var registration = KeybindFrameworkApi.GetRegistration(registryId)
            ?? throw new ArgumentException($"No page '{registryId}' is registered.");
        m_registryId = registryId;
        var columns = new[] { new KbColumn(), new KbColumn() };
        var sections = BuildModSections(registration);
        int total = sections.Sum((section) => section.Weight);
        int left = 0;
        foreach (var section in sections)
        {
            var column = left * 2 < total ? columns[0] : columns[1];
            if (column == columns[0]) { left += section.Weight; }
            if (section.Title.Length > 0) { column.Rows.Add("[" + section.Title + "]"); }
            section.Bindings.ForEach((binding) => BuildBinding(column, section, binding));
        }
        return columns;
    }

    public string Render(string registryId)
    {
        var registration = KeybindFrameworkApi.GetRegistration(registryId)!;
        var columns = Layout(registryId);
        return $"== {registration.DisplayName} ({registryId}) ==\n-- left column --\n" + string.Join("\n", columns[0].Rows)
            + "\n-- right column --\n" + string.Join("\n", columns[1].Rows);
    }

    /// <summary>A new section starts where a non-empty group differs from the last one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<KbSection> BuildModSections(KbRegistration registration)
    {
        var sections = new List<KbSection>();
        string? lastGroup = null;
        foreach (var binding in registration.Bindings)
        {
            bool newGroup = binding.Group.Length > 0 && binding.Group != lastGroup;
            if (sections.Count == 0 || newGroup)
            {
                if (newGroup) { lastGroup = binding.Group; }
                sections.Add(new KbSection(newGroup ? binding.Group : string.Empty));
            }
            sections[sections.Count - 1].Bindings.Add(binding);
        }
        sections.ForEach((section) => section.Weight = section.Bindings.Count);
        return sections;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuildBinding(KbColumn column, KbSection section, KbBinding binding)
    {
        string primary = KeybindFrameworkApi.Resolve(m_registryId, binding.Id)!.Effective;
        column.Rows.Add($"  {binding.Label} [{binding.Id}]: {primary} | {KeybindFrameworkApi.GetComboSecondary(m_registryId, binding.Id)}");
    }
}
