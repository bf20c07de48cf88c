using System;
using System.Collections.Generic;
using UnityEngine;

namespace NekLite;

/// <summary>
/// A set of keys that fires when every key is held, at least one went down this frame, and the held
/// modifiers match the recorded ones exactly.
/// </summary>
internal sealed class KeyCombo
{
    private static readonly KeyCode[] s_command = { KeyCode.LeftCommand, KeyCode.RightCommand, KeyCode.LeftWindows, KeyCode.RightWindows };
    private readonly KeyCode[] m_keys;
    private readonly HashSet<KeyCode> m_keySet;

    private KeyCombo(KeyCode[] keys)
    {
        m_keys = keys;
        m_keySet = new HashSet<KeyCode>(keys);
    }

    public bool IsAssigned => m_keys.Length > 0;

    public static bool TryParse(string? serialized, out KeyCombo combo)
    {
        combo = new KeyCombo(Array.Empty<KeyCode>());
        // Blank input and "None" parse successfully to an unassigned combo that never fires.
        if (string.IsNullOrWhiteSpace(serialized) || string.Equals(serialized.Trim(), ModConstants.Unassigned, StringComparison.OrdinalIgnoreCase)) { return true; }
        var keys = new List<KeyCode>();
        foreach (string raw in serialized.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string token = NormalizeAlias(raw.Trim());
            if (!Enum.TryParse(token, ignoreCase: true, out KeyCode key))
            {
                ModLog.Warning("Could not parse key token '" + raw + "' from '" + serialized + "'.");
                // A single unknown token rejects the whole combo.
                return false;
            }
            // Duplicates are dropped, so "Ctrl+Control" is a single key.
            if (!keys.Contains(key)) { keys.Add(key); }
        }
        combo = new KeyCombo(keys.ToArray());
        return true;
    }

    public bool WasPressed()
    {
        if (!IsAssigned) { return false; }
        bool anyEdge = false;
        foreach (KeyCode key in m_keys)
        {
            // GetKeyDown detects click-only actions. GetKey accepts an optional
            // previous non-modifier that remains held when the player adds
            // modifiers in either order, e.g. T then Right Alt or Right Alt then T.
            bool edge = IsPressedThisFrame(key);
            if (!edge && !IsHeld(key)) { return false; }
            anyEdge |= edge;
        }
        // Requiring an edge makes a held combo fire once per press, not once per frame.
        return anyEdge && ModifiersHeldExactly();
    }

    private bool ModifiersHeldExactly()
    {
        bool leftControl = m_keySet.Contains(KeyCode.LeftControl);
        bool leftShift = m_keySet.Contains(KeyCode.LeftShift);
        bool leftAlt = m_keySet.Contains(KeyCode.LeftAlt);
        bool rightControl = m_keySet.Contains(KeyCode.RightControl);
        bool rightShift = m_keySet.Contains(KeyCode.RightShift);
        bool rightAlt = m_keySet.Contains(KeyCode.RightAlt) || m_keySet.Contains(KeyCode.AltGr);
        return LeftControlMatches(leftControl)
            // Pressing one physical Right Alt key can also make Unity report
            // LeftControl as held, so Left Control is tolerated while Right
            // Alt is held.
            && leftShift == Input.GetKey(KeyCode.LeftShift)
            && leftAlt == Input.GetKey(KeyCode.LeftAlt)
            && rightControl == Input.GetKey(KeyCode.RightControl)
            && rightShift == Input.GetKey(KeyCode.RightShift)
            && rightAlt == RightAltHeld()
            && ModifiersMatch(s_command);
    }

    // Unity's Windows Input layer can report a Right Alt or AltGr press with a
    // synthesized Control. Accept a held Left Control whenever Right Alt is
    // held; otherwise Left Control must match the recorded combination.
    private static bool LeftControlMatches(bool required)
    {
        bool held = Input.GetKey(KeyCode.LeftControl);
        if (held && RightAltHeld()) { return true; }
        return required == held;
    }

    private static bool IsHeld(KeyCode key)
    {
        if (key == KeyCode.RightAlt || key == KeyCode.AltGr) { return RightAltHeld(); }
        return Input.GetKey(key);
    }

    private static bool IsPressedThisFrame(KeyCode key)
    {
        switch (key)
        {
            case KeyCode.RightAlt:
            case KeyCode.AltGr:
                if (Input.GetKeyDown(KeyCode.RightAlt)) { return true; }
                try
                {
                    // Accept an AltGr edge, but require LeftAlt to stay
                    // released so a Left Alt + AltGr event cannot satisfy
                    // a Right Alt binding.
                    return Input.GetKeyDown(KeyCode.AltGr) && !Input.GetKey(KeyCode.LeftAlt);
                }
                catch
                {
                    return false;
                }
            default: return Input.GetKeyDown(key);
        }
    }

    private static bool RightAltHeld()
    {
        if (Input.GetKey(KeyCode.RightAlt)) { return true; }

        // AltGr is a genuine separate key on many non-US layouts. Accept it as a
        // modifier-only Right Alt only while Unity does not also see LeftAlt;
        // otherwise a plain Left Alt + AltGr event would masquerade as the
        // physical Right Alt modifier.
        return AltGrHeld() && !Input.GetKey(KeyCode.LeftAlt);
    }

    private static bool AltGrHeld()
    {
        try { return Input.GetKey(KeyCode.AltGr); }
        catch { return false; }
    }

    private bool ModifiersMatch(KeyCode[] candidates)
    {
        bool required = false;
        bool held = false;
        foreach (KeyCode key in candidates)
        {
            required |= m_keySet.Contains(key);
            held |= Input.GetKey(key);
        }
        return required == held;
    }

    /// <summary>
    /// Generic names map to the left-side key, so "Ctrl+T" needs Left Control specifically.
    /// </summary>
    private static string NormalizeAlias(string token) => token.ToLowerInvariant() switch
    {
        "ctrl" or "control" => "LeftControl",
        "shift" => "LeftShift",
        "alt" => "LeftAlt",
        "cmd" or "command" => "LeftCommand",
        _ => token,
    };
}
