/*
 * Immutable description of one submenu: id, label, an IsAll flag and a vanilla flag.
 */
namespace NekLite;

internal sealed class SubmenuDescriptor
{
    public SubmenuDescriptor(
        string id,
        string label,
        bool isAll,
        bool isVanilla)
    {
        Id = id;
        Label = label;
        IsAll = isAll;
        IsVanilla = isVanilla;
    }

    public string Id { get; }
    public string Label { get; }
    public bool IsAll { get; }
    public bool IsVanilla { get; }
}
