/*
 * Holds fixed strings shared across the mod: its identifiers, bundle name, a Harmony id, a layout
 * marker prefix, an unassigned placeholder and a log prefix.
 */
namespace NekLite;

internal static class ModConstants {
    public const string ModId = "nek-lite";
    public const string SubmenusId = "nek-lite.submenus";
    public const string ModMenusId = "nek-lite.mod-menus";
    public const string BundleName = "NEK Lite";
    public const string HarmonyId = "com.ralsavik.neklite.toolbar-capture";
    public const string LayoutMarkerPrefix = "__nekl_layout_";
    public const string Unassigned = "None";
    public const string LogPrefix = "[NEK Lite] ";
}
