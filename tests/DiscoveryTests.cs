/*
 * Checks how the mod turns the game's toolbar into keybind pages. Each test builds a TestSession,
 * mostly with WithToolbar, then either advances the host clock with Host.Wait or calls Registered,
 * and reads back what KeybindFrameworkApi holds for the three page ids in ModConstants. The timing
 * tests check that no page exists too early and that a toolbar change delays registration; the
 * rest check binding ids, labels, groups and the columns KeybindTabBody lays out.
 */
using System.Linq;
using KeybindFramework;
using Xunit;

namespace NekLite.Tests;

public class DiscoveryTests
{
    /// <summary>
    /// If the page's registration is null, reading Bindings throws, and the test fails there rather
    /// than at an assertion.
    /// </summary>
    private static KbBinding[] Bindings(string page) => KeybindFrameworkApi.GetRegistration(page)!.Bindings.ToArray();

    /// <summary>
    /// Single also fails when two bindings share the id, so each lookup checks that the id is
    /// unique on its page.
    /// </summary>
    private static KbBinding Binding(string page, string id) => Bindings(page).Single((binding) => binding.Id == id);

    [Fact]
    public void AStableToolbarRegistersThreePagesOfUnboundShortcuts_AfterFourSeconds()
    {
        using var session = new TestSession().WithToolbar();
        // At 3.5 seconds nothing is registered; the next 2.5 bring the total to 6, past the four
        // seconds in the test name.
        session.Host.Wait(3.5f);
        Assert.False(KeybindFrameworkApi.IsModRegistered(ModConstants.ModId));

        session.Host.Wait(2.5f);

        var ids = Bindings(ModConstants.ModId).Select((binding) => binding.Id).ToArray();
        Assert.Contains("menu_production", ids);
        Assert.Contains("tool_build_track", ids);
        Assert.Contains("tool_entity_treeoak", ids);
        Assert.Contains(Bindings(ModConstants.SubmenusId), (binding) => binding.Id == "submenu_storage_storage_solid");
        Assert.Contains(Bindings(ModConstants.ModMenusId), (binding) => binding.Id == "menu_moripp");
        // Every binding on all three pages resolves to "None", so discovered shortcuts start
        // unbound.
        Assert.All(new[] { ModConstants.ModId, ModConstants.SubmenusId, ModConstants.ModMenusId },
            (page) => Assert.All(Bindings(page), (binding) => Assert.Equal("None", KeybindFrameworkApi.Resolve(page, binding.Id)!.Effective)));
    }

    [Fact]
    public void TheSettingsTabHidesHeaderRows_AndStartsTheRightColumnAtTheChosenSection()
    {
        using var session = new TestSession().WithToolbar().Registered();

        var menus = new KeybindTabBody().Layout(ModConstants.ModId);
        var submenus = new KeybindTabBody().Layout(ModConstants.SubmenusId);

        // Rows containing LayoutMarkerPrefix are layout markers and must not show in any column of
        // either page.
        Assert.DoesNotContain(menus.Concat(submenus).SelectMany((column) => column.Rows), (row) => row.Contains(ModConstants.LayoutMarkerPrefix));
        Assert.Equal("[TOOLBAR MENUS]", menus[0].Rows[0]);
        Assert.Equal("[TOOLBAR TOOLS]", menus[1].Rows[0]);
        Assert.Equal("[LOGISTICS SECTION]", submenus[1].Rows[0]);
    }

    [Fact]
    public void DiscoveryWaitsForThreeEqualPasses_WhileTheToolbarChanges()
    {
        using var session = new TestSession().WithToolbar();
        session.Host.Wait(2.5f);
        session.Host.AddMenu("Bridges", "Bridges");

        // Trace: the menu appears at 2.5 s; at 4.6 s the page is still missing, and by 5.6 s it
        // exists and includes menu_bridges.
        session.Host.Wait(2.1f);
        Assert.False(KeybindFrameworkApi.IsModRegistered(ModConstants.ModId));
        session.Host.Wait(1);
        Assert.Contains(Bindings(ModConstants.ModId), (binding) => binding.Id == "menu_bridges");
    }

    [Fact]
    public void TheAllViewIsKeptOnlyBesideTwoRealSubmenus()
    {
        using var session = new TestSession().WithToolbar();
        session.Host.AddSubmenu("Storage", "fake_all", "All");
        session.Registered();

        var ids = Bindings(ModConstants.SubmenusId).Select((binding) => binding.Id).ToArray();
        // Production's fake_all id must come before its other submenus, while Storage's fake_all,
        // added above, gets no binding.
        Assert.Equal("submenu_production_fake_all", ids.First((id) => id.StartsWith("submenu_production")));
        Assert.Contains("submenu_storage_storage_solid", ids);
        Assert.DoesNotContain("submenu_storage_fake_all", ids);
    }

    [Fact]
    public void KnownModAndUnknownMenusAndSubmenusAreNamed_AndTheModPageSplitsAtItsMiddleGroup()
    {
        using var session = new TestSession().WithToolbar();
        session.Item("entity", "Production", "Production_Iron", "IronSmelter", "Iron Smelter");
        // A menu with no known name; its binding's label and group use the raw menu name, as the
        // later assertions show.
        session.Host.AddMenu("CoolModParent", "");
        session.Item("entity", "CoolModParent", "CoolMod_Fancy", "Fancy", "Fancy Thing");
        session.Registered();

        Assert.Equal("Food Menu", Binding(ModConstants.ModId, "menu_machinesfood").Label);
        Assert.Equal("Transports Menu", Binding(ModConstants.ModId, "menu_transport").Label);
        // Under Production, Production_Iron loses its menu prefix and becomes Iron Submenu; under
        // the unknown CoolModParent, CoolMod_Fancy keeps its whole id.
        Assert.Equal("Iron Submenu", Binding(ModConstants.SubmenusId, "submenu_production_production_iron").Label);
        Assert.Equal("Trees Submenu", Binding(ModConstants.SubmenusId, "submenu_forestry_decorations_trees").Label);
        Assert.Equal("Production - View All", Binding(ModConstants.SubmenusId, "submenu_production_fake_all").Label);
        Assert.Equal("Mori++ Menu", Binding(ModConstants.ModMenusId, "menu_moripp").Label);
        Assert.Equal("Power++ Submenu", Binding(ModConstants.ModMenusId, "submenu_moripp_moripp_power").Label);
        Assert.Equal("Programable Network Menu", Binding(ModConstants.ModMenusId, "menu_programablenetwork").Label);
        var unknown = Binding(ModConstants.ModMenusId, "menu_coolmodparent");
        Assert.Equal(("CoolModParent Menu", "CoolModParent"), (unknown.Label, unknown.Group));
        Assert.Equal("CoolMod_Fancy Submenu", Binding(ModConstants.ModMenusId, "submenu_coolmodparent_coolmod_fancy").Label);

        var columns = new KeybindTabBody().Layout(ModConstants.ModMenusId);
        // Bracketed rows are group headers: column 0 holds Mori++ then CoolModParent, and column 1
        // starts at Programable Network.
        Assert.Equal(new[] { "[Mori++]", "[CoolModParent]" }, columns[0].Rows.Where((row) => row.StartsWith("[")));
        Assert.Equal("[Programable Network]", columns[1].Rows[0]);
    }
}
