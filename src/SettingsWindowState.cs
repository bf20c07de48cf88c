/*
 * Keeps weak references to settings-window instances and to separate explicit blockers, and
 * answers whether anything counts as open without keeping those objects alive. Track and
 * MarkOpened register a window once by reference identity, and MarkClosed removes it. IsOpen is
 * true if any live blocker exists, or else if a live, undisposed window reports IsOpen or
 * IsVisible as true through reflection. Dead references are pruned while the lists are walked, and
 * Reset empties both lists.
 */
using System;
using System.Collections.Generic;

namespace NekLite;

/// <summary>
/// Tracks open instances of Mafi's settings window family.
/// </summary>
internal static class SettingsWindowState
{
    /// <summary>
    /// Weak references let tracked objects still be collected; a collected entry reads Target as
    /// null and is pruned.
    /// </summary>
    private static readonly List<WeakReference> s_windows = new();
    private static readonly List<WeakReference> s_explicitBlockers = new();

    public static void Track(object? instance)
    {
        if (instance is null)
        {
            return;
        }

        // Walks backwards so RemoveAt skips nothing; dead entries are dropped on the way, and an
        // instance already present returns early, keeping each instance listed once.
        for (int index = s_windows.Count - 1; index >= 0; index--)
        {
            object? candidate = s_windows[index].Target;
            if (candidate is null)
            {
                s_windows.RemoveAt(index);
            }
            else if (ReferenceEquals(candidate, instance))
            {
                return;
            }
        }

        s_windows.Add(new WeakReference(instance));
    }

    public static void MarkOpened(object? instance)
    {
        Track(instance);
    }

    public static void MarkClosed(object? instance)
    {
        if (instance is null)
        {
            return;
        }

        for (int index = s_windows.Count - 1; index >= 0; index--)
        {
            object? candidate = s_windows[index].Target;
            // Removes every entry for this instance along with any dead ones.
            if (candidate is null || ReferenceEquals(candidate, instance))
            {
                s_windows.RemoveAt(index);
            }
        }
    }

    public static void MarkExplicitBlockerOpened(object? instance)
    {
        AddUnique(s_explicitBlockers, instance);
    }

    public static void MarkExplicitBlockerClosed(object? instance)
    {
        Remove(s_explicitBlockers, instance);
    }

    /// <summary>
    /// Any live blocker makes this true before windows are checked. A window reporting IsDisposed
    /// true is dropped; otherwise IsOpen or IsVisible being true counts, so a window with IsOpen
    /// false but IsVisible true is open. A window exposing neither bool counts as closed yet stays
    /// tracked, and the scan stops at the first open window, leaving later dead entries for a later
    /// pass.
    /// </summary>
    public static bool IsOpen
    {
        get
        {
            if (RemoveDeadAndCheckAny(s_explicitBlockers))
            {
                return true;
            }

            for (int index = s_windows.Count - 1; index >= 0; index--)
            {
                object? instance = s_windows[index].Target;
                if (instance is null
                    || (TryReadBool(instance, "IsDisposed", out bool disposed) && disposed))
                {
                    s_windows.RemoveAt(index);
                    continue;
                }

                if (TryReadBool(instance, "IsOpen", out bool open) && open)
                {
                    return true;
                }

                if (TryReadBool(instance, "IsVisible", out bool visible) && visible)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public static void Reset()
    {
        s_windows.Clear();
        s_explicitBlockers.Clear();
    }

    private static void AddUnique(List<WeakReference> references, object? instance)
    {
        if (instance is null)
        {
            return;
        }

        for (int index = references.Count - 1; index >= 0; index--)
        {
            object? candidate = references[index].Target;
            if (candidate is null)
            {
                references.RemoveAt(index);
            }
            else if (ReferenceEquals(candidate, instance))
            {
                return;
            }
        }

        references.Add(new WeakReference(instance));
    }

    private static void Remove(List<WeakReference> references, object? instance)
    {
        if (instance is null)
        {
            return;
        }

        for (int index = references.Count - 1; index >= 0; index--)
        {
            object? candidate = references[index].Target;
            if (candidate is null || ReferenceEquals(candidate, instance))
            {
                references.RemoveAt(index);
            }
        }
    }

    private static bool RemoveDeadAndCheckAny(List<WeakReference> references)
    {
        for (int index = references.Count - 1; index >= 0; index--)
        {
            if (references[index].Target is null)
            {
                references.RemoveAt(index);
            }
        }

        return references.Count > 0;
    }

    /// <summary>
    /// Only a member whose value is a bool counts; a missing member, null or another type gives
    /// false with value set to false.
    /// </summary>
    private static bool TryReadBool(object instance, string memberName, out bool value)
    {
        if (ReflectionTools.GetMemberValue(instance, memberName) is bool typed)
        {
            value = typed;
            return true;
        }

        value = false;
        return false;
    }
}
