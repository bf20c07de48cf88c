/*
 * Immutable record of one bindable action: its registry id and own id, display label, group and
 * tooltip, an Execute delegate returning bool, and a flag saying whether gameplay UI is required.
 */
using System;

namespace NekLite;

internal sealed class BindingDefinition
{
    public BindingDefinition(
        string registryId,
        string id,
        string label,
        string group,
        string tooltip,
        Func<bool> execute,
        bool requiresGameplayUi = false)
    {
        RegistryId = registryId;
        Id = id;
        Label = label;
        Group = group;
        Tooltip = tooltip;
        Execute = execute;
        RequiresGameplayUi = requiresGameplayUi;
    }

    public string RegistryId { get; }
    public string Id { get; }
    public string Label { get; }
    public string Group { get; }
    public string Tooltip { get; }
    /// <summary>
    /// Stored as given; nothing here checks it for null or calls it.
    /// </summary>
    public Func<bool> Execute { get; }

    public bool RequiresGameplayUi { get; }
}
