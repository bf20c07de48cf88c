/*
 * Immutable record of one toolbar entry: main category and subcategory ids, proto id, display
 * label and an integer Order, each stored exactly as passed in.
 */
namespace NekLite;

internal sealed class ToolbarEntityDescriptor
{
    public ToolbarEntityDescriptor(
        string mainCategoryId,
        string subcategoryId,
        string protoId,
        string label,
        int order)
    {
        MainCategoryId = mainCategoryId;
        SubcategoryId = subcategoryId;
        ProtoId = protoId;
        Label = label;
        Order = order;
    }

    public string MainCategoryId { get; }
    public string SubcategoryId { get; }
    public string ProtoId { get; }
    public string Label { get; }
    public int Order { get; }
}
