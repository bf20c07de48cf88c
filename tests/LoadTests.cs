/*
 * Checks that creating a session installs the mod's Harmony patch on ToolbarHud.AddItem and that
 * disposing it removes every patch owned by ModConstants.HarmonyId.
 */
using System.Linq;
using HarmonyLib;
using Mafi.Unity.Ui.Hud;
using Xunit;

namespace NekLite.Tests;

public class LoadTests
{
    [Fact]
    public void LoadPatchesTheToolbarHud_AndDisposeRemovesEveryPatchOfTheMod()
    {
        var session = new TestSession();
        var addItem = typeof(ToolbarHud).GetMethod(nameof(ToolbarHud.AddItem))!;
        Assert.Contains(ModConstants.HarmonyId, Harmony.GetPatchInfo(addItem)!.Owners);

        session.Dispose();

        // Scans every patched method, so a leftover patch of the mod anywhere fails the test.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(),
            (method) => Harmony.GetPatchInfo(method)!.Owners.Contains(ModConstants.HarmonyId));
        Assert.Contains("Initialized.", session.Log);
        Assert.Contains("Disposed.", session.Log);
    }
}
