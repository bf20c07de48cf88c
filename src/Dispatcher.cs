/*
 * Turns the keybind framework's resolved key strings for each catalog action into parsed key
 * combos, and each frame runs the action of any combo pressed. The list is rebuilt after
 * RegistryChanged fires or Invalidate is called, and otherwise about every quarter second. Dispose
 * unsubscribes and empties it.
 */
using KeybindFramework;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NekLite;

internal sealed class Dispatcher : IDisposable
{
    private bool m_disposed;
    /// <summary>
    /// Starts dirty so the first Tick builds the list.
    /// </summary>
    private bool m_dirty = true;
    private float m_nextRefresh;
    private readonly List<ResolvedBinding> m_bindings = new();

    public Dispatcher()
    {
        // This subscription on a static event is undone in Dispose; without that, the event would
        // keep calling a dead dispatcher.
        KeybindFrameworkApi.RegistryChanged += OnRegistryChanged;
    }

    public void Tick()
    {
        if (m_disposed || !FrameworkRegistrar.IsRegistered) { return; }
        // Dispatch is skipped when AppDomain data holds a frame number equal to the current or
        // previous frame.
        if (AppDomain.CurrentDomain.GetData("MoriPP_KeybindCapturingFrame") is int captureFrame &&
            Time.frameCount - captureFrame <= 1) { return; }
        if (m_dirty || Time.unscaledTime >= m_nextRefresh) { Refresh(); }

        foreach (ResolvedBinding binding in m_bindings)
        {
            if (!binding.WasPressed()) { continue; }
            try
            {
                // Actions that need the gameplay UI are skipped while the settings window is open
                // or toolbar search has focus.
                if (binding.Definition.RequiresGameplayUi &&
                    (SettingsWindowState.IsOpen || ToolbarSearchState.IsFocused)) { continue; }
                // Execute returning false is logged as a warning rather than treated as an error.
                if (!binding.Definition.Execute()) { ModLog.Warning("'" + binding.Definition.Label + "' is currently locked, hidden, or unavailable."); }
            }
            catch (Exception ex) { ModLog.Exception(ex, "Action failed for '" + binding.Definition.Label + "'."); }
        }
    }

    public void Dispose()
    {
        if (m_disposed) { return; }
        m_disposed = true;
        KeybindFrameworkApi.RegistryChanged -= OnRegistryChanged;
        m_bindings.Clear();
    }

    public void Invalidate()
    {
        if (!m_disposed) { m_dirty = true; }
    }

    private void Refresh()
    {
        // Clearing the flag first means a RegistryChanged raised during the rebuild marks the list
        // dirty again.
        m_dirty = false;
        m_nextRefresh = Time.unscaledTime + 0.25f;
        m_bindings.Clear();
        foreach (BindingDefinition definition in BindingCatalog.All)
        {
            try
            {
                KbResolution? primary = KeybindFrameworkApi.Resolve(definition.RegistryId, definition.Id);
                string primaryText = primary?.Effective ?? ModConstants.Unassigned;
                string secondaryText = KeybindFrameworkApi.GetComboSecondary(definition.RegistryId, definition.Id) ?? ModConstants.Unassigned;
                // A blank or unassigned string parses to an unassigned combo, which becomes null,
                // and a string that fails to parse also becomes null.
                KeyCombo? primaryCombo = KeyCombo.TryParse(primaryText, out KeyCombo primaryParsed) && primaryParsed.IsAssigned ? primaryParsed : null;
                KeyCombo? secondaryCombo = KeyCombo.TryParse(secondaryText, out KeyCombo secondaryParsed) && secondaryParsed.IsAssigned ? secondaryParsed : null;
                // Definitions with neither key assigned are left out, so Tick never tests them.
                if (primaryCombo is not null || secondaryCombo is not null)
                { m_bindings.Add(new ResolvedBinding(definition, primaryCombo, secondaryCombo)); }
            }
            catch (Exception ex) { ModLog.Exception(ex, "Could not resolve '" + definition.Id + "'."); }
        }
    }

    private void OnRegistryChanged()
    {
        m_dirty = true;
    }

    private sealed class ResolvedBinding
    {
        public ResolvedBinding(BindingDefinition definition, KeyCombo? primaryCombo, KeyCombo? secondaryCombo)
        {
            Definition = definition;
            PrimaryCombo = primaryCombo;
            SecondaryCombo = secondaryCombo;
        }

        public BindingDefinition Definition { get; }
        public KeyCombo? PrimaryCombo { get; }
        public KeyCombo? SecondaryCombo { get; }

        public bool WasPressed() => (PrimaryCombo?.WasPressed() == true) || (SecondaryCombo?.WasPressed() == true);
    }
}
