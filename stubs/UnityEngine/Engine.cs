// Stand-in for the Unity engine (plain stand-in): the objects, frame clock, keyboard and PlayerPrefs that the
// mod uses, driven one frame at a time by EngineLoop.Step instead of a real player loop.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public enum HideFlags
{
    None,
    HideAndDontSave,
}

public class Object
{
    public HideFlags hideFlags { get; set; }

    /// <summary>The host never loads another scene, so every object already outlives scene loads.</summary>
    public static void DontDestroyOnLoad(Object target)
    {
    }

    /// <summary>Destroys at once: each behaviour of a GameObject gets OnDestroy and leaves the frame loop.</summary>
    public static void Destroy(Object target)
    {
        var behaviours = target is GameObject gameObject ? gameObject.Components : new List<Component> { (Component)target };
        foreach (var component in behaviours.ToArray())
        {
            if (component is MonoBehaviour behaviour && EngineLoop.Remove(behaviour))
            {
                EngineLoop.Call(behaviour, "OnDestroy");
            }
        }
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();

    public GameObject(string name) => this.name = name;

    public string name { get; }

    public T AddComponent<T>() where T : Component
    {
        var component = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
        component.gameObject = this;
        Components.Add(component);
        if (component is MonoBehaviour behaviour) { EngineLoop.Add(behaviour); }
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
}

public class MonoBehaviour : Component
{
}

public static class Time
{
    public static float unscaledTime { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class Input
{
    internal static HashSet<KeyCode> Held = new();
    internal static HashSet<KeyCode> Down = new();

    public static bool GetKey(KeyCode key) => Held.Contains(key);

    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
}

/// <summary>Kept for the life of the process; Save has no disk to write to.</summary>
public static class PlayerPrefs
{
    private static readonly Dictionary<string, int> s_ints = new();

    public static int GetInt(string key, int defaultValue = 0) => s_ints.TryGetValue(key, out int value) ? value : defaultValue;

    public static void SetInt(string key, int value) => s_ints[key] = value;

    public static void Save()
    {
    }

    public static void DeleteAll() => s_ints.Clear();
}

/// <summary>The host's frame step, in place of Unity's player loop.</summary>
public static class EngineLoop
{
    private static readonly List<MonoBehaviour> s_behaviours = new();

    /// <summary>
    /// Advances the clock by one frame, holds exactly the given keys (a key is "down" on the frame it becomes
    /// held) and calls Update on every live behaviour.
    /// </summary>
    public static void Step(float seconds, IEnumerable<KeyCode> held)
    {
        Time.frameCount++;
        Time.unscaledTime += seconds;
        var now = new HashSet<KeyCode>(held);
        Input.Down = new HashSet<KeyCode>(now);
        Input.Down.ExceptWith(Input.Held);
        Input.Held = now;
        foreach (var behaviour in s_behaviours.ToArray())
        {
            if (s_behaviours.Contains(behaviour)) { Call(behaviour, "Update"); }
        }
    }

    internal static void Add(MonoBehaviour behaviour) => s_behaviours.Add(behaviour);

    internal static bool Remove(MonoBehaviour behaviour) => s_behaviours.Remove(behaviour);

    internal static void Call(MonoBehaviour behaviour, string message)
    {
        var method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        try { method?.Invoke(behaviour, null); }
        catch (TargetInvocationException exception) { throw exception.InnerException ?? exception; }
    }
}
