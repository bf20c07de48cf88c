/*
 * Offers, once per game session, to restore key bindings from a tab-separated backup file in a mod
 * configuration folder, and stores a lasting decision so the offer stops once it is settled.
 * Initialize resolves the UI root and starts a five-second wait. Tick runs the check once per
 * session: it reads and validates the backup, compares it with the live shortcut storage, and
 * opens a three-button prompt only when they differ. Restore writes the saved keys back through
 * reflection, and Restore and Keep both set the PlayerPrefs flag, while Decide Later only closes
 * the window; Shutdown resets all static state so Initialize can run again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Mafi;
using Mafi.Core;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.InputControl;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace NekLite;

internal static class ControlsMigration
{
    /// <summary>
    /// PlayerPrefs flag; any nonzero value makes Tick return before touching the file, so the
    /// prompt does not appear again while the flag stays set.
    /// </summary>
    private const string DecisionKey = "NEKLite_MainNekControlsMigrationDecision_v1";
    private static readonly UiLayer s_promptLayer = new("NEK Lite Migration", 300, false);

    private static UiRoot? s_uiRoot;
    private static MigrationPromptWindow? s_prompt;
    private static bool s_initialized;
    private static bool s_checkedThisSession;
    /// <summary>
    /// Unscaled-time point before which Tick does nothing; for example, Initialize at t=10 means
    /// the first real check happens at t of 15 or later.
    /// </summary>
    private static float s_checkAfter;

    public static void Initialize(DependencyResolver resolver)
    {
        // Repeated calls do nothing until Shutdown clears this flag.
        if (s_initialized) { return; }
        s_initialized = true;
        s_checkAfter = Time.unscaledTime + 5f;
        try { s_uiRoot = resolver.Resolve<UiRoot>(); }
        catch (Exception ex)
        {
            s_uiRoot = null;
            // The migration prompt is secondary to the bindings themselves.
            // If the optional UI service is unavailable, NEK Lite must still
            // remain usable without this migration prompt.
            s_checkedThisSession = true;
            ModLog.Warning("The optional NE:Keybinds migration prompt is unavailable: " + ex.Message);
        }
    }

    public static void Tick()
    {
        // The session flag is set only after these guards pass, so the disk read and comparison
        // below happen once per session even when they fail or the user defers.
        if (!s_initialized || s_checkedThisSession || s_uiRoot is null || Time.unscaledTime < s_checkAfter) { return; }
        s_checkedThisSession = true;
        if (PlayerPrefs.GetInt(DecisionKey, 0) != 0) { return; }

        string backupPath = GetMasterBackupPath();
        // With no backup file there is nothing to migrate, so the decision is stored permanently.
        if (!File.Exists(backupPath)) { ResolveDecision(); return; }

        ControlsSnapshot? backup = ReadControlsBackup(backupPath);
        if (backup is null)
        {
            ModLog.Warning("Ignored an invalid NE:Keybinds Controls Master Backup at '" + backupPath + "'.");
            ResolveDecision();
            return;
        }
        // Bindings that already match need no prompt, so the decision is stored without showing
        // any UI.
        if (!DiffersFromCurrentControls(backup))
        {
            // Do not create avoidable I/O or a UI during normal first-run.
            ResolveDecision();
            return;
        }
        ShowPrompt(backup);
    }

    public static void Shutdown()
    {
        ClosePrompt();
        s_uiRoot = null;
        s_initialized = false;
        s_checkedThisSession = false;
        s_checkAfter = 0;
    }

    private static void ShowPrompt(ControlsSnapshot backup)
    {
        ClosePrompt();
        // Callbacks are, in order, Restore, Keep Current and Decide Later, matching the window's
        // button order.
        s_prompt = new MigrationPromptWindow(() =>
        {
            // On failure the flag is not stored and the window stays open, so the user can still
            // pick another option.
            if (!ApplyControls(backup)) { ModLog.Warning("Could not restore the NE:Keybinds Controls Master Backup."); return; }
            ResolveDecision();
            ClosePrompt();
            ModLog.Info("Restored the original vanilla Controls from the NE:Keybinds Master Backup.");
        }, () =>
        {
            ResolveDecision();
            ClosePrompt();
            ModLog.Info("Kept the current vanilla Controls and completed NE:Keybinds migration.");
        }, () =>
        {
            ClosePrompt();
            ModLog.Info("Deferred the NE:Keybinds Controls migration decision until the next game session.");
        });
        // s_uiRoot is non-null here because Tick only reaches ShowPrompt after checking it.
        s_prompt.Open(s_uiRoot!, s_promptLayer);
    }

    private static void ClosePrompt()
    {
        // The reference is cleared whether or not the window was still open, so a later ShowPrompt
        // starts fresh.
        if (s_prompt?.IsOpen == true) { s_prompt.Close(); }
        s_prompt = null;
    }

    private static void ResolveDecision()
    {
        PlayerPrefs.SetInt(DecisionKey, 1);
        // Save writes the flag to disk right away rather than waiting for the game to exit.
        PlayerPrefs.Save();
    }

    private static string GetMasterBackupPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Captain of Industry", "ModConfigs", "not-enough-keybinds", "Profiles", "Master Backup", "Controls.backup");

    private static ControlsSnapshot? ReadControlsBackup(string path)
    {
        try
        {
            bool metadataSeen = false;
            string scopedVersion = string.Empty;
            var rows = new List<SavedControlBinding>();
            // Each line is split on tabs, and only four-column rows tagged META or V are used;
            // every other line is ignored. The three data columns are Base64 of UTF-8 text, and a
            // V row gives property name, primary key and secondary key.
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                var columns = line.Split('\t');
                if (columns.Length == 4 && columns[0] == "META")
                {
                    metadataSeen = true;
                    scopedVersion = Decode(columns[1]);
                }
                else if (columns.Length == 4 && columns[0] == "V")
                {
                    rows.Add(new SavedControlBinding(Decode(columns[1]), Decode(columns[2]), Decode(columns[3])));
                }
            }
            // The backup is accepted only if a META row decodes to non-blank text in its second
            // column and there is at least one V row. If several META rows appear, the last one
            // wins.
            return metadataSeen && !string.IsNullOrWhiteSpace(scopedVersion) && rows.Count > 0
                ? new ControlsSnapshot(rows) : null;
        }
        catch (Exception ex)
        {
            // Bad Base64 in any used row throws here, so the whole file counts as invalid, and
            // Tick then logs this and stores the decision.
            ModLog.Exception(ex, "Could not read the NE:Keybinds Controls Master Backup.");
            return null;
        }
    }

    private static bool DiffersFromCurrentControls(ControlsSnapshot backup)
    {
        // Maps each shortcut property name to its joined primary and secondary text; properties
        // whose value is not a KeyBindings are left out.
        var current = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in ShortcutsStorage.GetAllAttributes())
        {
            if (entry.Key.GetValue(ShortcutsStorage.Current, null) is not KeyBindings bindings) { continue; }
            current[entry.Key.Name] = BindingPair(bindings.Primary.ToString(), bindings.Secondary.ToString());
        }

        // Only backup rows are checked: current bindings with no backup row never count as a
        // difference, but a backup row with no matching property does.
        return backup.Bindings.Any((saved) =>
        {
            // Do not require a perfectly symmetrical property list: removed or
            // renamed entries should not make migration impossible.
            if (!current.TryGetValue(saved.PropertyName, out string? value)) { return true; }
            return !string.Equals(value, BindingPair(saved.Primary, saved.Secondary), StringComparison.Ordinal);
        });
    }

    private static bool ApplyControls(ControlsSnapshot backup)
    {
        try
        {
            // A duplicate property name would make ToDictionary throw, and the outer catch would
            // report the whole restore as failed.
            var properties = ShortcutsStorage.GetAllAttributes().ToDictionary(
                (entry) => entry.Key.Name, (entry) => entry.Key, StringComparer.Ordinal);
            int count = 0;
            foreach (SavedControlBinding saved in backup.Bindings)
            {
                // Unknown properties and non-KeyBindings values are skipped without counting
                // toward success.
                if (!properties.TryGetValue(saved.PropertyName, out PropertyInfo? property)) { continue; }
                if (property.GetValue(ShortcutsStorage.Current, null) is not KeyBindings current) { continue; }
                try
                {
                    // Restore only the two key choices and keep the binding mode.
                    KeyBinding primary = current.Primary.UpdateSelfFrom(saved.Primary);
                    KeyBinding secondary = current.Secondary.UpdateSelfFrom(saved.Secondary);
                    property.SetValue(ShortcutsStorage.Current,
                        new KeyBindings(current.Mode, primary, secondary), null);
                    count++;
                }
                catch (Exception ex)
                {
                    // Do not silently report an applied restore for an
                    // individual binding we could not update.
                    ModLog.Exception(ex, "Could not restore vanilla Control '" + saved.PropertyName + "'.");
                }
            }
            // With no binding updated, ApplyChanges is skipped and false keeps the prompt open; a
            // single successful binding is enough to return true.
            if (count == 0) { return false; }
            ShortcutsStorage.ApplyChanges();
            return true;
        }
        catch (Exception ex)
        {
            ModLog.Exception(ex, "Could not apply the NE:Keybinds Controls Master Backup.");
            return false;
        }
    }

    /// <summary>
    /// Nulls become empty, and the separator character keeps pairs apart, so ("AB","") and
    /// ("A","B") give different strings.
    /// </summary>
    private static string BindingPair(string primary, string secondary) =>
        (primary ?? string.Empty) + "\u001F" + (secondary ?? string.Empty);

    private static string Decode(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));

    private sealed class ControlsSnapshot
    {
        /// <summary>
        /// Copies the input into a new list, so a null input becomes an empty snapshot.
        /// </summary>
        public ControlsSnapshot(IEnumerable<SavedControlBinding> bindings) =>
            Bindings = new List<SavedControlBinding>(bindings ?? Array.Empty<SavedControlBinding>());

        public List<SavedControlBinding> Bindings { get; }
    }

    private sealed class SavedControlBinding
    {
        public SavedControlBinding(string propertyName, string primary, string secondary)
        {
            PropertyName = propertyName ?? string.Empty;
            Primary = primary ?? string.Empty;
            Secondary = secondary ?? string.Empty;
        }

        public string PropertyName { get; }
        public string Primary { get; }
        public string Secondary { get; }
    }
}

/// <summary>
/// Fixed-width movable window with an explanation label and three buttons whose click handlers are
/// the given actions, in constructor order.
/// </summary>
internal sealed class MigrationPromptWindow : Window
{
    public MigrationPromptWindow(Action restore, Action keepCurrent, Action decideLater)
        : base("NEK Lite Migration".AsLoc(), false)
    {
        // Width is 500 px, and the height sizes itself to fit the content.
        WindowSize(new Px(500f), Px.Auto);
        MakeMovableAndEnablePositionSaving();

        var panel = new Panel(false).BodyGap(new Px(10f));
        panel.Body.Add(new Label(("Thank you for installing Not Enough Keybinds Lite!\n" +
            "NEK Lite detected that you previously used NE:Keybinds' Bind Profiles.\n\n" +
            "Your current Controls differ from the Vanilla Controls Master Backup created before you first activated Bind Profile automation. " +
            "Would you like to restore those original vanilla Controls before continuing with NEK Lite?\n\n" +
            "If you're not sure yet, choose Decide Later. Nothing will change, and NEK Lite will remind you next game session.").AsLoc()));

        var choices = new Row(new Px(8f));
        choices.Add(new ButtonText(Button.General, "Restore Master Backup".AsLoc(), restore));
        choices.Add(new ButtonText(Button.General, "Keep Current Controls".AsLoc(), keepCurrent));
        choices.Add(new ButtonText(Button.General, "Decide Later".AsLoc(), decideLater));
        panel.Body.Add(choices.MarginTop(new Px(6f)));

        Body.Add(panel);
    }
}
