/*
 * A setup callback writes a master backup of the game's Controls before the session starts, and
 * the tests then check the migration prompt that follows. They check when it appears, what each
 * button does and whether the choice holds across a restart. A backup is a set of tab-separated
 * lines: one META row, then V rows whose three fields are Base64 UTF-8 text. Tests read
 * ShortcutsStorage.Current.Rotate to see whether a restore was applied.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Mafi.Unity.InputControl;
using Xunit;

namespace NekLite.Tests;

public class MigrationTests
{
    private const string Restore = "Restore Master Backup";

    private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// The kind stays plain text, while the other three fields are Base64-encoded and joined with
    /// tabs.
    /// </summary>
    private static string Row(string kind, string a, string b, string c) => string.Join("\t", kind, B64(a), B64(b), B64(c));

    /// <summary>A backup of the current Controls, with the given property rebound.</summary>
    private static string[] BackupOf(string property = "Rotate", string primary = "LeftShift+R")
    {
        // Copies every attributed shortcut property with its current bindings, so only the chosen
        // property differs from the live Controls.
        var rows = ShortcutsStorage.GetAllAttributes().Select((entry) =>
        {
            var bindings = (KeyBindings)entry.Key.GetValue(ShortcutsStorage.Current)!;
            return entry.Key.Name == property
                ? Row("V", property, primary, "None")
                : Row("V", entry.Key.Name, bindings.Primary.ToString(), bindings.Secondary.ToString());
        });
        return new[] { Row("META", "1", "profile", "") }.Concat(rows).ToArray();
    }

    private static TestSession WithBackup(params string[] lines) => new(host =>
    {
        // The path is taken from the private static GetMasterBackupPath by reflection, so the file
        // lands where ControlsMigration looks for it.
        string path = (string)typeof(ControlsMigration).GetMethod("GetMasterBackupPath", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, null);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, lines);
    });

    private static bool PromptOpen(TestSession session) =>
        session.Host.UiRoot.OpenWindows.Any((window) => window.Title.Value == "NEK Lite Migration");

    private static string Rotate => ShortcutsStorage.Current.Rotate.Primary.ToString();

    [Fact]
    public void ADifferingBackupIsOffered_AndRestoreWritesAndAppliesIt_Once()
    {
        // Picks a value that differs from the current Rotate binding, whichever one that is, so
        // the backup always differs from the live Controls.
        string expected = Rotate == "LeftShift+R" ? "LeftShift+T" : "LeftShift+R";
        using var session = WithBackup(BackupOf("Rotate", expected));
        // The prompt is still closed at 4.5 s and open by 5.5 s, so it appears after a delay that
        // falls between those two times.
        session.Host.Wait(4.5f);
        Assert.False(PromptOpen(session));
        session.Host.Wait(1);
        Assert.True(PromptOpen(session));

        Assert.True(session.Host.Click(Restore));

        Assert.Equal(expected, Rotate);
        Assert.Contains("[game] Controls applied:", session.Log);
        Assert.False(PromptOpen(session));
        session.Host.Restart();
        session.Host.Wait(6);
        Assert.False(PromptOpen(session));
    }

    [Theory]
    [InlineData("none")]
    [InlineData("no-meta")]
    [InlineData("no-rows")]
    [InlineData("bad-base64")]
    [InlineData("equal")]
    public void NoUsableDifferingBackupMeansNoPrompt(string backup)
    {
        // Each case removes one condition for a prompt: no file, no META row, no V rows, a row
        // that is not Base64, or a backup equal to the current Controls.
        string[] lines = backup switch
        {
            "no-meta" => BackupOf().Skip(1).ToArray(),
            "no-rows" => BackupOf().Take(1).ToArray(),
            "bad-base64" => BackupOf().Append("V\tnot base64!\tx\ty").ToArray(),
            "equal" => BackupOf("Rotate", Rotate),
            _ => Array.Empty<string>(),
        };
        using var session = backup == "none" ? new TestSession() : WithBackup(lines);

        session.Host.Wait(6);

        Assert.False(PromptOpen(session));
        // Only the missing-META case is checked for the invalid-backup log line; the other cases
        // check only that the prompt stays closed.
        if (backup == "no-meta") { Assert.Contains("Ignored an invalid NE:Keybinds Controls Master Backup", session.Log); }
    }

    [Fact]
    public void KeepCurrentStoresTheDecisionAndChangesNothing()
    {
        string before = Rotate;
        using var session = WithBackup(BackupOf("Rotate", "LeftAlt+Alpha9"));
        session.Host.Wait(6);

        Assert.True(session.Host.Click("Keep Current Controls"));
        session.Host.Restart();
        session.Host.Wait(6);

        Assert.Equal(before, Rotate);
        Assert.DoesNotContain("[game] Controls applied:", session.Log);
        Assert.False(PromptOpen(session));
    }

    [Fact]
    public void DecideLaterStoresNothing_AndThePromptReturnsNextSession()
    {
        using var session = WithBackup(BackupOf("Rotate", "LeftAlt+Alpha8"));
        session.Host.Wait(6);

        Assert.True(session.Host.Click("Decide Later"));
        Assert.False(PromptOpen(session));
        session.Host.Restart();
        session.Host.Wait(6);

        Assert.True(PromptOpen(session));
    }

    [Fact]
    public void ARestoreWithNoSavedPropertyLeftKeepsThePromptOpen()
    {
        // The only V row names a property that ShortcutsStorage lacks, so the restore has nothing
        // to apply. The prompt stays open and the failure is logged.
        using var session = WithBackup(Row("META", "1", "profile", ""), Row("V", "RemovedControl", "F2", "None"));
        session.Host.Wait(6);

        Assert.True(session.Host.Click(Restore));

        Assert.True(PromptOpen(session));
        Assert.Contains("Could not restore the NE:Keybinds Controls Master Backup.", session.Log);
    }
}
