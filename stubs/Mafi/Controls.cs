// Stand-in for the game's Controls (plain stand-in for the host program): a handful of the game's shortcuts as
// KeyBindings properties, in the text form "LeftControl+S", and ApplyChanges logging what the game applies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mafi.Unity.InputControl
{
    public enum ShortcutMode
    {
        OnPress,
        OnHold,
    }

    public readonly struct KeyBinding
    {
        private readonly KeyCode[]? m_keys;

        public KeyBinding(params KeyCode[] keys) => m_keys = keys;

        public IReadOnlyList<KeyCode> Keys => m_keys ?? Array.Empty<KeyCode>();

        /// <summary>Key names joined by "+", or "None" for no keys.</summary>
        public override string ToString() => Keys.Count == 0 ? "None" : string.Join("+", Keys);

        /// <summary>Reads the text form back; an unknown key name throws.</summary>
        public KeyBinding UpdateSelfFrom(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Trim() == "None") { return new KeyBinding(); }
            return new KeyBinding(text.Split('+').Select((name) =>
                Enum.TryParse(name.Trim(), out KeyCode key) ? key : throw new FormatException($"Unknown key '{name}'.")).ToArray());
        }
    }

    public sealed class KeyBindings
    {
        public KeyBindings(ShortcutMode mode, KeyBinding primary, KeyBinding secondary)
        {
            Mode = mode;
            Primary = primary;
            Secondary = secondary;
        }

        public ShortcutMode Mode { get; }
        public KeyBinding Primary { get; }
        public KeyBinding Secondary { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class KbAttribute : Attribute
    {
        public KbAttribute(string title) => Title = title;

        public string Title { get; }
    }

    public sealed class ShortcutsStorage
    {
        public static ShortcutsStorage Current { get; } = new();

        [Kb("Pause")]
        public KeyBindings Pause { get; set; } = new(ShortcutMode.OnPress, new KeyBinding(KeyCode.Space), new KeyBinding());

        [Kb("Rotate")]
        public KeyBindings Rotate { get; set; } = new(ShortcutMode.OnPress, new KeyBinding(KeyCode.R), new KeyBinding());

        [Kb("Copy tool")]
        public KeyBindings CopyTool { get; set; } = new(ShortcutMode.OnPress, new KeyBinding(KeyCode.C), new KeyBinding());

        [Kb("Open research")]
        public KeyBindings OpenResearch { get; set; } = new(ShortcutMode.OnPress, new KeyBinding(KeyCode.G), new KeyBinding());

        [Kb("Quick save")]
        public KeyBindings QuickSave { get; set; } = new(ShortcutMode.OnPress, new KeyBinding(KeyCode.LeftControl, KeyCode.S), new KeyBinding(KeyCode.F5));

        /// <summary>Every Controls property with its attribute.</summary>
        public static IEnumerable<KeyValuePair<PropertyInfo, KbAttribute>> GetAllAttributes() =>
            typeof(ShortcutsStorage).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where((property) => property.PropertyType == typeof(KeyBindings))
                .Select((property) => new KeyValuePair<PropertyInfo, KbAttribute>(property, property.GetCustomAttribute<KbAttribute>()!));

        public static void ApplyChanges() => Log.Info("[game] Controls applied: " + Current.Describe());

        public string Describe() => string.Join(", ", GetAllAttributes().Select((entry) =>
        {
            var bindings = (KeyBindings)entry.Key.GetValue(this)!;
            return $"{entry.Key.Name}={bindings.Primary}/{bindings.Secondary}";
        }));
    }
}
