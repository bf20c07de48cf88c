/*
 * Immutable description of one menu: an id, a display label, a vanilla flag, and the submenu list,
 * kept as the same list reference the caller passed in.
 */
using System.Collections.Generic;

namespace NekLite;

internal sealed class MenuDescriptor
{
    public MenuDescriptor(
        string id,
        string label,
        bool isVanilla,
        IReadOnlyList<SubmenuDescriptor> submenus)
    {
        Id = id;
        Label = label;
        IsVanilla = isVanilla;
        Submenus = submenus;
    }

    public string Id { get; }
    public string Label { get; }
    public bool IsVanilla { get; }
    public IReadOnlyList<SubmenuDescriptor> Submenus { get; }
}
