// Stand-in for the game's UI toolkit (plain stand-in for the host program's renderer): components form a
// tree, and an opened window writes its title, texts and buttons to the log as "[game]" lines so a run shows it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace Mafi.Localization
{
    public readonly struct LocStr
    {
        public LocStr(string value) => Value = value;

        public string Value { get; }

        public override string ToString() => Value;
    }

    public static class LocExtensions
    {
        public static LocStr AsLoc(this string text) => new(text);
    }
}

namespace Mafi.Unity.UiToolkit
{
    public sealed class UiLayer
    {
        public UiLayer(string name, int order, bool blocksInput)
        {
            Name = name;
            Order = order;
            BlocksInput = blocksInput;
        }

        public string Name { get; }
        public int Order { get; }
        public bool BlocksInput { get; }
    }

    /// <summary>The screen: the windows open on it, in the order they opened.</summary>
    public sealed class UiRoot
    {
        private readonly List<Window> m_windows = new();

        public IReadOnlyList<Window> OpenWindows => m_windows;

        internal void Show(Window window) => m_windows.Add(window);

        internal void Hide(Window window) => m_windows.Remove(window);

        /// <summary>Clicks the first button with this text in the newest open window that has one.</summary>
        public bool Click(string text)
        {
            var button = m_windows.AsEnumerable().Reverse()
                .SelectMany((window) => window.Descendants()).OfType<ButtonText>()
                .FirstOrDefault((candidate) => candidate.Text.Value == text);
            if (button is null) { return false; }
            Log.Info($"[game] Clicked '{text}'.");
            button.OnClick();
            return true;
        }
    }
}

namespace Mafi.Unity.UiToolkit.Component
{
    public readonly struct Px
    {
        public Px(float value) => Value = value;

        public float Value { get; }
        public static Px Auto => new(float.NaN);
    }

    public class UiComponent
    {
        private readonly List<UiComponent> m_children = new();

        public Px MarginTopValue { get; private set; }

        public void Add(UiComponent child) => m_children.Add(child);

        public UiComponent MarginTop(Px margin)
        {
            MarginTopValue = margin;
            return this;
        }

        public IEnumerable<UiComponent> Descendants() =>
            m_children.SelectMany((child) => new[] { child }.Concat(child.Descendants()));
    }

    public sealed class Panel : UiComponent
    {
        public Panel(bool scrollable)
        {
            Scrollable = scrollable;
            Add(Body);
        }

        public bool Scrollable { get; }
        public UiComponent Body { get; } = new();
        public Px Gap { get; private set; }

        public Panel BodyGap(Px gap)
        {
            Gap = gap;
            return this;
        }
    }

    public sealed class Row : UiComponent
    {
        public Row(Px gap) => Gap = gap;

        public Px Gap { get; }
    }

    public class Window : UiComponent
    {
        private UiRoot? m_root;

        public Window(LocStr title, bool closeable)
        {
            Title = title;
            Closeable = closeable;
            Add(Body);
        }

        public LocStr Title { get; }
        public bool Closeable { get; }
        public UiComponent Body { get; } = new();
        public bool IsOpen => m_root is not null;
        public (Px Width, Px Height) Size { get; private set; }
        public bool Movable { get; private set; }

        public void WindowSize(Px width, Px height) => Size = (width, height);

        public void MakeMovableAndEnablePositionSaving() => Movable = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(UiRoot root, UiLayer layer)
        {
            if (m_root is not null) { return; }
            m_root = root;
            root.Show(this);
            Log.Info($"[game] Window '{Title}' opened on layer '{layer.Name}'.");
            foreach (var component in Descendants())
            {
                if (component is Label label) { Log.Info("[game]   " + label.Text.Value.Replace("\n", "\n[game]   ")); }
                else if (component is ButtonText button) { Log.Info($"[game]   [ {button.Text} ]"); }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            if (m_root is null) { return; }
            m_root.Hide(this);
            m_root = null;
            Log.Info($"[game] Window '{Title}' closed.");
        }
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    public sealed class Label : UiComponent
    {
        public Label(LocStr text) => Text = text;

        public LocStr Text { get; }
    }

    public sealed class ButtonStyle
    {
        public ButtonStyle(string name) => Name = name;

        public string Name { get; }
    }

    public static class Button
    {
        public static readonly ButtonStyle General = new("General");
    }

    public sealed class ButtonText : UiComponent
    {
        private readonly Action m_onClick;

        public ButtonText(ButtonStyle style, LocStr text, Action onClick)
        {
            Style = style;
            Text = text;
            m_onClick = onClick;
        }

        public ButtonStyle Style { get; }
        public LocStr Text { get; }

        public void OnClick() => m_onClick();
    }

    /// <summary>A text box; Focus and Blur stand for the player clicking into it and away.</summary>
    public class TextField : UiComponent
    {
        public TextField(string name) => Name = name;

        public string Name { get; }
        public bool IsFocused { get; private set; }

        public void Focus() => onFocusHandler(null);

        public void Blur() => onBlur(null);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void onFocusHandler(object? evt)
        {
            IsFocused = true;
            Log.Info($"[game] Text field '{Name}' focused.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void onBlur(object? evt)
        {
            IsFocused = false;
            Log.Info($"[game] Text field '{Name}' lost focus.");
        }
    }
}
