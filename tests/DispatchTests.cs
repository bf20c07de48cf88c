/*
 * Drives keybinds through a test session that registers the toolbar, rebinds actions through the
 * framework API and presses key combos. It then asserts on the "[game]" lines that the presses
 * return or log. Each test builds and disposes its own session, so no test relies on bindings made
 * in another. The tests cover toggling, submenus, tools, placements, exact modifier matching,
 * single firing on a held key, refusal of hidden or locked entries and picking the newest
 * available item.
 */
using System.Reflection;
using Mafi.Unity.Ui.Hud.Toolbar;
using Mafi.Unity.Ui.Hud.Toolbar.MenuItems;
using Xunit;

namespace NekLite.Tests;

public class DispatchTests
{
    private const string Page = ModConstants.ModId;

    [Fact]
    public void BoundKeysToggleAMenu_OpenASubmenu_ActivateATool_AndAPlacement()
    {
        using var session = new TestSession().WithToolbar().Registered();

        // Pressing the same combo twice shows that a menu binding toggles: the first press makes
        // Production active and the second makes it inactive.
        session.BindAndPress(Page, "menu_production", "LeftControl+Alpha1");
        Assert.True(session.Host.Menu("Production").IsActive);
        session.Press("LeftControl+Alpha1");
        Assert.False(session.Host.Menu("Production").IsActive);

        Assert.Contains("[game] Menu 'Storage' shows submenu 'Solid'.",
            session.BindAndPress(ModConstants.SubmenusId, "submenu_storage_storage_solid", "LeftAlt+S"));
        Assert.True(session.Host.Menu("Storage").IsActive);
        Assert.Contains("[game] Tool 'Build Track' activated.", session.BindAndPress(Page, "tool_build_track", "B"));
        Assert.Contains("[game] Placing 'Oak Tree'.", session.BindAndPress(Page, "tool_entity_treeoak", "O"));

        // A new session's keys wait for its own catalog rather than run the last session's toolbar.
        session.Host.Restart();
        Assert.DoesNotContain("[game]", session.Press("LeftControl+Alpha1"));
        session.Host.Wait(6);
        Assert.Contains("[game] Menu 'Production' opened.", session.Press("LeftControl+Alpha1"));
    }

    [Fact]
    public void TheMenuButtonShowsTheBoundShortcut_AndTheGamesTextWhileUnbound()
    {
        using var session = new TestSession().WithToolbar().Registered();
        Assert.Equal(string.Empty, session.Host.Label("Production"));

        // Rebinding alone, with no key press, updates the button label, and LeftControl+Alpha1 is
        // shown as "CTRL + 1".
        KeybindFramework.KeybindFrameworkApi.Rebind(Page, "menu_production", "LeftControl+Alpha1");

        Assert.Equal("CTRL + 1", session.Host.Label("Production"));
    }

    [Fact]
    public void ACombosModifiersMustBeHeldExactly_WithAltGrAsRightAlt()
    {
        using var session = new TestSession().WithToolbar().Registered();
        KeybindFramework.KeybindFrameworkApi.Rebind(Page, "menu_production", "LeftControl+Alpha1");
        KeybindFramework.KeybindFrameworkApi.Rebind(Page, "menu_storage", "RightAlt+T");

        // Alpha1 alone lacks Control, and Control+Shift adds a key, so neither one matches. The
        // modifiers must equal the binding's, not be a subset or superset of them.
        Assert.DoesNotContain("[game]", session.Press("Alpha1"));
        Assert.DoesNotContain("[game]", session.Press("LeftControl+LeftShift+Alpha1"));
        // AltGr counts as RightAlt, so AltGr+T matches RightAlt+T, while adding LeftAlt to it
        // breaks the match.
        Assert.DoesNotContain("[game]", session.Press("LeftAlt+AltGr+T"));
        Assert.Contains("[game] Menu 'Storage' opened", session.Press("AltGr+T"));
        // LeftControl+RightAlt+T still triggers the RightAlt+T binding and closes Storage, so this
        // pairing is handled like AltGr rather than as an extra Control.
        Assert.Contains("[game] Menu 'Storage' closed", session.Press("LeftControl+RightAlt+T"));
        Assert.Contains("[game] Menu 'Production' opened", session.Press("LeftControl+Alpha1"));
    }

    [Fact]
    public void AnUnknownKeyNameBindsNothing()
    {
        using var session = new TestSession().WithToolbar().Registered();

        // The binding is "Hyper+Q" but only Q is pressed. Because the token Hyper cannot be
        // parsed, nothing is bound, Q runs no game action, and the parse error goes to the log.
        Assert.DoesNotContain("[game]", session.BindAndPress(Page, "menu_production", "Hyper+Q", "Q"));
        Assert.Contains("Could not parse key token 'Hyper'", session.Log);
    }

    [Fact]
    public void AHeldComboFiresOnce()
    {
        using var session = new TestSession().WithToolbar().Registered();
        KeybindFramework.KeybindFrameworkApi.Rebind(Page, "menu_production", "P");
        session.Host.Step();
        int length = session.Log.Length;

        // Three consecutive frames with P held must give exactly one open, not an open, close,
        // open sequence.
        session.Host.Step(UnityEngine.KeyCode.P);
        session.Host.Step(UnityEngine.KeyCode.P);
        session.Host.Step(UnityEngine.KeyCode.P);

        Assert.Equal("[game] Menu 'Production' opened.", session.LogSince(length).Trim());
    }

    [Fact]
    public void AHiddenMenuOrALockedItemRefusesWithTheWarning()
    {
        using var session = new TestSession().WithToolbar().Registered();
        session.Host.SetMenuVisible("Production", false);
        session.Host.SetLocked("SurfaceBrick", true);

        string menu = session.BindAndPress(Page, "menu_production", "P");
        string item = session.BindAndPress(Page, "tool_entity_surfacebrick", "K");

        Assert.Contains("'Production Menu' is currently locked, hidden, or unavailable.", menu);
        Assert.Contains("'Brick surface' is currently locked, hidden, or unavailable.", item);
        Assert.DoesNotContain("[game]", menu + item);
    }

    [Fact]
    public void TheNewestAvailableItemIsUsed()
    {
        using var session = new TestSession().WithToolbar();
        // A second track item, TrainTrackV2, joins TrainTrack in the same group before
        // registration, so the tool binding has two candidates to choose from.
        session.Item("entity", "Trains", "Trains_Tracks", "TrainTrackV2", "Build Track");
        session.Registered();
        var selected = typeof(ToolbarMenu).GetField("m_selectedItemView", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var menu = (ToolbarMenu)typeof(Mafi.Unity.Ui.Hud.ToolbarHud).GetField("m_menu", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(session.Host.Hud)!;
        string SelectedProto() => ((ToolbarMenuItem)selected.GetValue(menu)!).Proto.Value.Id.Value;

        session.BindAndPress(Page, "tool_build_track", "B");
        Assert.Equal("TrainTrackV2", SelectedProto());

        session.Press("B");
        // Once TrainTrackV2 is locked, the next press falls back to TrainTrack, so availability is
        // checked on each press, not once at bind time.
        session.Host.SetLocked("TrainTrackV2", true);
        session.Press("B");
        Assert.Equal("TrainTrack", SelectedProto());
    }
}
