/*
 * Binds the Build Track tool to B and checks when a bound press is blocked. Open settings, the
 * escape menu, photo mode, the orbit screen or a focused search field suppress tool actions until
 * they close. A menu toggle still runs behind a window, and a new key capture mutes actions for a
 * short span.
 */
using System;
using Mafi.Unity.Ui.SpaceProgram;
using Mafi.Unity.UiToolkit.Library;
using Xunit;

namespace NekLite.Tests;

public class SuppressionTests
{
    private const string Tool = "[game] Tool 'Build Track'";

    private static TestSession BoundTool()
    {
        var session = new TestSession().WithToolbar().Registered();
        KeybindFramework.KeybindFrameworkApi.Rebind(ModConstants.ModId, "tool_build_track", "B");
        return session;
    }

    [Fact]
    public void AToolKeyDoesNothingWhileSettingsAreOpen_AndWorksOnceTheyClose()
    {
        using var session = BoundTool();
        session.Host.Open("settings");
        Assert.DoesNotContain(Tool, session.Press("B"));

        session.Host.Close("settings");

        Assert.Contains(Tool, session.Press("B"));
    }

    [Fact]
    public void AMenuToggleStillRunsBehindAWindow()
    {
        using var session = BoundTool();
        KeybindFramework.KeybindFrameworkApi.Rebind(ModConstants.ModId, "menu_production", "P");
        // Unlike tool actions behind settings, a menu toggle is not blocked by an open research
        // window.
        session.Host.Open("research");

        Assert.Contains("[game] Menu 'Production' opened", session.Press("P"));
    }

    [Theory]
    [InlineData("escape")]
    [InlineData("photo")]
    [InlineData("space")]
    [InlineData("search")]
    public void TheEscapeMenuPhotoModeOrbitScreenAndSearchFocusBlockUntilClosed(string what)
    {
        using var session = BoundTool();
        session.Host.Open(what);
        Assert.DoesNotContain(Tool, session.Press("B"));

        session.Host.Close(what);

        Assert.Contains(Tool, session.Press("B"));
    }

    private sealed class OtherScreenController : OrbitWindow.Controller
    {
    }

    [Fact]
    public void ASubclassOfTheOrbitControllerAndAnotherTextFieldBlockNothing()
    {
        using var session = BoundTool();
        // Neither a subclass of OrbitWindow.Controller nor a TextField other than the search field
        // blocks the press. Only those exact screens and fields count, not every controller or
        // focused field.
        new OtherScreenController().Activate();
        new TextField("Blueprint name").Focus();

        Assert.Contains(Tool, session.Press("B"));
    }

    [Fact]
    public void NoActionRunsOnTheCaptureFrameNorTheFrameAfter()
    {
        using var session = BoundTool();
        session.Host.Capture("B");
        Assert.DoesNotContain(Tool, session.Log);

        int length = session.Log.Length;
        // Setting the AppDomain capture-frame slot to the next frame marks that frame as
        // capturing, so the press made after the step must not run the tool.
        AppDomain.CurrentDomain.SetData("MoriPP_KeybindCapturingFrame", UnityEngine.Time.frameCount + 1);
        session.Host.Step();
        session.Host.Press("B");
        Assert.DoesNotContain(Tool, session.LogSince(length));

        AppDomain.CurrentDomain.SetData("MoriPP_KeybindCapturingFrame", UnityEngine.Time.frameCount + 1);
        // With the slot set again, 0.2 s later that frame is past, so B runs the tool again.
        session.Host.Wait(0.2f);
        Assert.Contains(Tool, session.Press("B"));
    }
}
