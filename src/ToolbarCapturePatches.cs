/*
 * Installs Harmony patches on game UI types, which are found by their full names at runtime, so
 * that toolbar buttons and items are fed into a ToolbarRegistry. Open blocking windows, photo
 * mode, the orbit screen and text field focus are reported to SettingsWindowState or
 * ToolbarSearchState, main-menu shortcut labels can be replaced, and Keybind Framework section
 * weights are adjusted. Apply must run first: it stores the registry in a static field that the
 * postfixes read, throws if the HUD type is absent, and then installs each optional patch group.
 * When a group's target can't be found, that group logs a warning and skips itself. Postfixes are
 * looked up by name on this class, and Harmony fills their __instance, __result and __N parameters
 * from the patched call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace NekLite;

internal static class ToolbarCapturePatches
{
    private const string ToolbarHudTypeName = "Mafi.Unity.Ui.Hud.ToolbarHud";
    private const string PhotoModeControllerTypeName = "Mafi.Unity.InputControl.Tools.PhotoModeController";
    /// <summary>
    /// The "+" is how reflection writes a nested type's full name; IsOrbitWindowController compares
    /// runtime type names against this exact string.
    /// </summary>
    private const string OrbitWindowControllerTypeName = "Mafi.Unity.Ui.SpaceProgram.OrbitWindow+Controller";

    /// <summary>
    /// Each constructor of these types is patched to pass the new instance to
    /// SettingsWindowState.Track. This list partly overlaps the blocking list, and GameEscapeMenu
    /// appears only here.
    /// </summary>
    private static readonly string[] s_constructorTrackedWindowTypeNames =
    {
        "Mafi.Unity.InputControl.GameMenu.Settings.SettingsWindow",
        "Mafi.Unity.Ui.World.WorldMapWindow",
        "Mafi.Unity.Ui.Research.ResearchWindow",
        "Mafi.Unity.Ui.GameMenu.GameEscapeMenu"
    };

    /// <summary>
    /// The Open and Close methods of these types are patched. IsBlockingWindowInstance also checks
    /// an instance's exact runtime full name against this list, so only these types are reported,
    /// even when the patched method is inherited.
    /// </summary>
    private static readonly string[] s_blockingWindowTypeNames =
    {
        "Mafi.Unity.InputControl.GameMenu.Settings.SettingsWindow",
        "Mafi.Unity.Ui.World.WorldMapWindow",
        "Mafi.Unity.Ui.Research.ResearchWindow",
        "Mafi.Unity.Ui.SpaceProgram.AsteroidsWindow",
        "Mafi.Unity.Ui.SpaceProgram.OrbitWindow",
        "Mafi.Unity.Ui.SpaceProgram.SpaceStationWindow"
    };

    /// <summary>
    /// Null until Apply sets it; the capture postfixes use ?. so they do nothing while it is unset.
    /// </summary>
    private static ToolbarRegistry? s_registry;

    /// <summary>
    /// Throws ArgumentNullException for a null registry and TypeLoadException when the HUD type is
    /// missing; every other missing target only produces a warning. Returns the Harmony instance
    /// that owns all the patches.
    /// </summary>
    public static Harmony Apply(ToolbarRegistry registry)
    {
        // The registry is stored before any patch is installed, so every postfix below can already
        // read it.
        s_registry = registry ?? throw new ArgumentNullException(nameof(registry));
        var hudType = ReflectionTools.FindType(ToolbarHudTypeName);
        if (hudType is null)
        {
            throw new TypeLoadException($"{ToolbarHudTypeName} was not found.");
        }

        var harmony = new Harmony(ModConstants.HarmonyId);
        // The targets are matched by name and parameter count only; the main-menu postfix reads
        // the second argument, and the item postfixes read the first.
        PatchMethod(harmony, FindMethod(hudType, "AddMainMenuButton", 5), nameof(OnMainMenuButtonAdded));
        PatchMethod(harmony, FindMethod(hudType, "AddItem", 1), nameof(OnToolbarItemAdded));
        PatchMethod(harmony, FindMethod(hudType, "AddItems", 1), nameof(OnToolbarItemsAdded));

        var postfix = typeof(ToolbarCapturePatches).GetMethod(
            nameof(OnHudConstructed),
            BindingFlags.NonPublic | BindingFlags.Static)!;
        // Every instance constructor is patched, so the HUD is tracked and scanned whichever
        // overload builds it.
        foreach (var constructor in hudType.GetConstructors(
                     BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            harmony.Patch(constructor, postfix: new HarmonyMethod(postfix));
        }

        TryPatchBlockingWindowLifecycle(harmony);
        TryPatchConstructorTrackedWindows(harmony);
        TryPatchOrbitWindowController(harmony);
        TryPatchPhotoModeLifecycle(harmony);
        TryPatchToolbarSearchLifecycle(harmony);
        TryPatchToolbarShortcutLabels(harmony, hudType);
        TryPatchKeybindFrameworkLayout(harmony);
        ModLog.Info("Applied minimal toolbar discovery patches.");
        return harmony;
    }

    /// <summary>
    /// Patches every non-abstract, non-generic Open and Close overload of each listed window. The
    /// two sets are shared across all window types, so an implementation inherited by several
    /// windows is patched only once.
    /// </summary>
    private static void TryPatchBlockingWindowLifecycle(Harmony harmony)
    {
        var openPostfix = typeof(ToolbarCapturePatches).GetMethod(
            nameof(OnBlockingWindowOpened),
            BindingFlags.NonPublic | BindingFlags.Static)!;
        var closePostfix = typeof(ToolbarCapturePatches).GetMethod(
            nameof(OnBlockingWindowClosed),
            BindingFlags.NonPublic | BindingFlags.Static)!;
        var patchedOpenMethods = new HashSet<MethodBase>();
        var patchedCloseMethods = new HashSet<MethodBase>();
        foreach (var typeName in s_blockingWindowTypeNames)
        {
            var windowType = ReflectionTools.FindType(typeName);
            if (windowType is null)
            {
                ModLog.Warning($"Could not find UI window '{typeName}' for tool and item input suppression.");
                continue;
            }

            PatchWindowLifecycleMethods(harmony, windowType, "Open", openPostfix, patchedOpenMethods);
            PatchWindowLifecycleMethods(harmony, windowType, "Close", closePostfix, patchedCloseMethods);
        }
    }

    /// <summary>
    /// Gives the constructors of the listed windows a postfix, so instances are tracked as they are
    /// created rather than when they open.
    /// </summary>
    private static void TryPatchConstructorTrackedWindows(Harmony harmony)
    {
        var postfix = typeof(ToolbarCapturePatches).GetMethod(
            nameof(OnBlockingWindowConstructed),
            BindingFlags.NonPublic | BindingFlags.Static)!;
        foreach (var typeName in s_constructorTrackedWindowTypeNames)
        {
            var windowType = ReflectionTools.FindType(typeName);
            if (windowType is null)
            {
                ModLog.Warning($"Could not find UI window '{typeName}' for tool and item input suppression.");
                continue;
            }

            foreach (var constructor in windowType.GetConstructors(
                         BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                harmony.Patch(constructor, postfix: new HarmonyMethod(postfix));
            }
        }
    }

    private static void OnBlockingWindowConstructed(object? __instance)
    {
        SettingsWindowState.Track(__instance);
    }

    /// <summary>
    /// Activate and Deactivate are looked up on the controller's base type, not on the controller.
    /// Because a base method runs for every subclass, the postfixes filter by the exact controller
    /// type name.
    /// </summary>
    private static void TryPatchOrbitWindowController(Harmony harmony)
    {
        var controllerType = ReflectionTools.FindType(OrbitWindowControllerTypeName);
        if (controllerType is null)
        {
            ModLog.Warning("Could not find OrbitWindow.Controller; Space-screen tool and item suppression was skipped.");
            return;
        }

        // BaseType may be null; PatchDeclaredLifecycleMethod then logs a warning instead of
        // throwing.
        PatchDeclaredLifecycleMethod(harmony, controllerType.BaseType, "Activate", nameof(OnOrbitControllerActivated));
        PatchDeclaredLifecycleMethod(harmony, controllerType.BaseType, "Deactivate", nameof(OnOrbitControllerDeactivated));
    }

    /// <summary>
    /// Looks for a parameterless instance method declared directly on the given type, because
    /// DeclaredOnly excludes inherited ones. A null type, a missing method or a missing postfix
    /// gives a warning and no patch.
    /// </summary>
    private static void PatchDeclaredLifecycleMethod(
        Harmony harmony,
        Type? declaringType,
        string methodName,
        string postfixName)
    {
        var method = declaringType?.GetMethod(
            methodName,
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic |
            BindingFlags.DeclaredOnly,
            null,
            Type.EmptyTypes,
            null);
        var postfix = typeof(ToolbarCapturePatches).GetMethod(
            postfixName,
            BindingFlags.NonPublic | BindingFlags.Static);
        if (method is null || postfix is null)
        {
            ModLog.Warning($"Could not find declared lifecycle method {declaringType?.FullName}.{methodName}; its tool and item suppression was skipped.");
            return;
        }

        harmony.Patch(method, postfix: new HarmonyMethod(postfix));
    }

    private static void OnOrbitControllerActivated(object? __instance)
    {
        if (IsOrbitWindowController(__instance))
        {
            SettingsWindowState.MarkExplicitBlockerOpened(__instance);
        }
    }

    private static void OnOrbitControllerDeactivated(object? __instance)
    {
        if (IsOrbitWindowController(__instance))
        {
            SettingsWindowState.MarkExplicitBlockerClosed(__instance);
        }
    }

    /// <summary>
    /// This is an ordinal match on the full name, so a subclass or a null instance returns false.
    /// </summary>
    private static bool IsOrbitWindowController(object? instance)
    {
        return instance is not null &&
               string.Equals(instance.GetType().FullName, OrbitWindowControllerTypeName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Unlike the orbit case, these methods are resolved on PhotoModeController itself with
    /// inherited members allowed, and the postfixes apply no type filter.
    /// </summary>
    private static void TryPatchPhotoModeLifecycle(Harmony harmony)
    {
        var photoMode = ReflectionTools.FindType(PhotoModeControllerTypeName);
        if (photoMode is null)
        {
            ModLog.Warning("Could not find PhotoModeController; screenshot-mode tool and item suppression was skipped.");
            return;
        }

        PatchExactLifecycleMethod(harmony, photoMode, "Activate", nameof(OnExplicitBlockerOpened));
        PatchExactLifecycleMethod(harmony, photoMode, "Deactivate", nameof(OnExplicitBlockerClosed));
    }

    /// <summary>
    /// Without DeclaredOnly, GetMethod can also return a parameterless Activate or Deactivate
    /// inherited from a base type.
    /// </summary>
    private static void PatchExactLifecycleMethod(
        Harmony harmony,
        Type targetType,
        string methodName,
        string postfixName)
    {
        var method = targetType.GetMethod(
            methodName,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            Type.EmptyTypes,
            null);
        var postfix = typeof(ToolbarCapturePatches).GetMethod(
            postfixName,
            BindingFlags.NonPublic | BindingFlags.Static);
        if (method is null || postfix is null)
        {
            ModLog.Warning($"Could not find {targetType.FullName}.{methodName}; its tool and item suppression was skipped.");
            return;
        }

        harmony.Patch(method, postfix: new HarmonyMethod(postfix));
    }

    /// <summary>
    /// No type check is done here, so any instance whose patched method runs is reported as an
    /// explicit blocker.
    /// </summary>
    private static void OnExplicitBlockerOpened(object? __instance)
    {
        SettingsWindowState.MarkExplicitBlockerOpened(__instance);
    }

    private static void OnExplicitBlockerClosed(object? __instance)
    {
        SettingsWindowState.MarkExplicitBlockerClosed(__instance);
    }

    /// <summary>
    /// The filter is needed because the patched Open can be a base-class implementation that
    /// unlisted windows also run.
    /// </summary>
    private static void OnBlockingWindowOpened(object? __instance)
    {
        if (IsBlockingWindowInstance(__instance))
        {
            SettingsWindowState.MarkOpened(__instance);
        }
    }

    private static void OnBlockingWindowClosed(object? __instance)
    {
        if (IsBlockingWindowInstance(__instance))
        {
            SettingsWindowState.MarkClosed(__instance);
        }
    }

    /// <summary>
    /// Each matching method, inherited ones included, is mapped to the MethodInfo of its declaring
    /// type before patching. A patch that throws is logged and the remaining overloads are still
    /// tried.
    /// </summary>
    private static void PatchWindowLifecycleMethods(
        Harmony harmony,
        Type windowType,
        string methodName,
        MethodInfo postfix,
        HashSet<MethodBase> patchedMethods)
    {
        var declaredMethods = windowType.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(method => string.Equals(method.Name, methodName, StringComparison.Ordinal)
                             && !method.IsAbstract
                             && !method.ContainsGenericParameters)
            .ToArray();
        foreach (var reflectedMethod in declaredMethods)
        {
            var implementation = ResolveDeclaredImplementation(reflectedMethod);
            // HashSet.Add returns false for a duplicate. For example, if two listed windows
            // inherit the same base Open, both resolve to one implementation and the second is
            // skipped.
            if (!patchedMethods.Add(implementation))
            {
                continue;
            }

            try
            {
                harmony.Patch(implementation, postfix: new HarmonyMethod(postfix));
            }
            catch (Exception exception)
            {
                ModLog.Warning($"Could not patch optional {methodName} lifecycle for UI window '{windowType.FullName}': {exception.Message}");
            }
        }
    }

    /// <summary>
    /// Fetches the method again from its declaring type with DeclaredOnly and the same parameter
    /// types, so one method reached through different window types gives one set key. It falls back
    /// to the input when there is no declaring type or the lookup finds nothing.
    /// </summary>
    private static MethodInfo ResolveDeclaredImplementation(MethodInfo reflectedMethod)
    {
        var declaringType = reflectedMethod.DeclaringType;
        if (declaringType is null)
        {
            return reflectedMethod;
        }

        var parameterTypes = reflectedMethod.GetParameters()
            .Select(parameter => parameter.ParameterType)
            .ToArray();
        return declaringType.GetMethod(
                   reflectedMethod.Name,
                   BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                   null,
                   parameterTypes,
                   null) ?? reflectedMethod;
    }

    private static bool IsBlockingWindowInstance(object? instance)
    {
        if (instance is null)
        {
            return false;
        }

        // A type with no full name becomes an empty string, which never matches the list, so the
        // result is false.
        var typeName = instance.GetType().FullName ?? string.Empty;
        return s_blockingWindowTypeNames.Contains(typeName, StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns the first instance method, public or not and inherited included, that GetMethods
    /// lists with this name and parameter count, or null when none matches.
    /// </summary>
    private static MethodInfo? FindMethod(Type type, string name, int parameterCount)
    {
        return type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(method => method.Name == name && method.GetParameters().Length == parameterCount);
    }

    private static void TryPatchToolbarShortcutLabels(Harmony harmony, Type hudType)
    {
        // The method is matched by name and a count of three parameters.
        var resolveShortcut = FindMethod(hudType, "resolveShortcut", 3);
        if (resolveShortcut is null)
        {
            ModLog.Warning("Could not find ToolbarHud.resolveShortcut; NEK Lite menu key labels were skipped.");
            return;
        }

        var postfix = typeof(ToolbarCapturePatches).GetMethod(
            nameof(OnResolveToolbarShortcut),
            BindingFlags.NonPublic | BindingFlags.Static)!;
        harmony.Patch(resolveShortcut, postfix: new HarmonyMethod(postfix));
    }

    /// <summary>
    /// __1 is the second argument of resolveShortcut. When BindingCatalog resolves a shortcut for
    /// it, the game's label is replaced through the ref result; otherwise the game's own label is
    /// kept.
    /// </summary>
    private static void OnResolveToolbarShortcut(object? __1, ref string __result)
    {
        if (BindingCatalog.TryResolveMainMenuShortcut(s_registry, __1, out var nekLiteShortcut))
        {
            __result = nekLiteShortcut;
        }
    }

    /// <summary>
    /// A missing target logs a warning with the postfix name, because the original's name isn't at
    /// hand here.
    /// </summary>
    private static void PatchMethod(Harmony harmony, MethodInfo? original, string postfixName)
    {
        if (original is null)
        {
            ModLog.Warning($"Could not find toolbar method for patch: {postfixName}.");
            return;
        }

        var postfix = typeof(ToolbarCapturePatches).GetMethod(
            postfixName,
            BindingFlags.NonPublic | BindingFlags.Static)!;
        harmony.Patch(original, postfix: new HarmonyMethod(postfix));
    }

    private static void OnMainMenuButtonAdded(object? __1)
    {
        // The button is the second argument of the five-parameter AddMainMenuButton.
        RunSafely(() => s_registry?.Capture(__1), "Could not capture a toolbar main-menu button.");
    }

    private static void OnToolbarItemAdded(object? __0)
    {
        RunSafely(() => s_registry?.Capture(__0), "Could not capture a toolbar item.");
    }

    private static void OnToolbarItemsAdded(object? __0)
    {
        // AddItems hands over the whole collection, which the registry enumerates itself.
        RunSafely(() => s_registry?.CaptureEnumerable(__0), "Could not capture a toolbar item collection.");
    }

    private static void OnHudConstructed(object? __instance)
    {
        // Capture the per-instance search field first, then scan the HUD's registered collections once.
        RunSafely(() => ToolbarSearchState.TrackHud(__instance), "Could not track the toolbar search field.");
        // Each call is wrapped on its own, so a failure while tracking the search field is logged
        // and the scan still runs.
        RunSafely(() => s_registry?.CaptureHud(__instance), "Could not scan ToolbarHud after construction.");
    }

    /// <summary>
    /// Patches the general TextField type, so focus and blur of every such field reach
    /// ToolbarSearchState, and any exception while patching skips this whole group.
    /// </summary>
    private static void TryPatchToolbarSearchLifecycle(Harmony harmony)
    {
        try
        {
            var textFieldType = ReflectionTools.FindType("Mafi.Unity.UiToolkit.Library.TextField");
            var focus = textFieldType is null ? null : FindMethod(textFieldType, "onFocusHandler", 1);
            var blur = textFieldType is null ? null : FindMethod(textFieldType, "onBlur", 1);
            // Both methods are required; if either is missing, neither is patched.
            if (focus is null || blur is null)
            {
                ModLog.Warning("Could not find toolbar search focus lifecycle; toolbar-search input suppression was skipped.");
                return;
            }

            var focusPostfix = typeof(ToolbarCapturePatches).GetMethod(
                nameof(OnTextFieldFocused),
                BindingFlags.NonPublic | BindingFlags.Static)!;
            var blurPostfix = typeof(ToolbarCapturePatches).GetMethod(
                nameof(OnTextFieldBlurred),
                BindingFlags.NonPublic | BindingFlags.Static)!;
            harmony.Patch(focus, postfix: new HarmonyMethod(focusPostfix));
            harmony.Patch(blur, postfix: new HarmonyMethod(blurPostfix));
        }
        catch (Exception exception)
        {
            ModLog.Exception(exception, "Toolbar-search input suppression was skipped.");
        }
    }

    private static void OnTextFieldFocused(object? __instance)
    {
        ToolbarSearchState.MarkFocused(__instance);
    }

    private static void OnTextFieldBlurred(object? __instance)
    {
        ToolbarSearchState.MarkBlurred(__instance);
    }

    private static void TryPatchKeybindFrameworkLayout(Harmony harmony)
    {
        try
        {
            var bodyType = ReflectionTools.FindType("KeybindFramework.KeybindTabBody");
            var buildBinding = bodyType is null ? null : FindMethod(bodyType, "BuildBinding", 3);
            var buildModSections = bodyType is null ? null : FindMethod(bodyType, "BuildModSections", 1);
            // A warning is logged only when both methods are missing; each one found is patched
            // independently.
            if (buildBinding is null && buildModSections is null)
            {
                ModLog.Warning("Could not find Keybind Framework layout methods; NEK Lite section layout was skipped.");
                return;
            }

            if (buildBinding is not null)
            {
                var prefix = typeof(ToolbarCapturePatches).GetMethod(
                    nameof(OnBuildBindingPrefix), BindingFlags.NonPublic | BindingFlags.Static)!;
                harmony.Patch(buildBinding, prefix: new HarmonyMethod(prefix));
            }

            if (buildModSections is not null)
            {
                var postfix = typeof(ToolbarCapturePatches).GetMethod(
                    nameof(OnBuildModSectionsPostfix), BindingFlags.NonPublic | BindingFlags.Static)!;
                harmony.Patch(buildModSections, postfix: new HarmonyMethod(postfix));
            }
        }
        catch (Exception exception)
        {
            ModLog.Exception(exception, "NEK Lite's optional Framework layout patch was skipped.");
        }
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the original, so bindings whose Id starts with the
    /// layout marker are not built. An Id that converts to an empty string lets BuildBinding run
    /// normally.
    /// </summary>
    private static bool OnBuildBindingPrefix(object? __2)
    {
        var id = Convert.ToString(ReflectionTools.GetMemberValue(__2, "Id")) ?? string.Empty;
        return !id.StartsWith(ModConstants.LayoutMarkerPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Rebuilds how the framework split the bindings into sections: a section starts at the first
    /// binding and at every change to a non-empty group. For example, groups "", "A", "A", "TOOLBAR
    /// TOOLS" give ["", "A", "TOOLBAR TOOLS"], and with the main mod's id the first-right index is
    /// 2, so sections[1] gets weight 100000 and the others get 1.
    /// </summary>
    private static void OnBuildModSectionsPostfix(object? __0, object? __result)
    {
        try
        {
            var registryId = Convert.ToString(ReflectionTools.GetMemberValue(__0, "ModId")) ?? string.Empty;
            var firstRightGroup = FirstRightGroup(registryId);
            if (string.IsNullOrEmpty(firstRightGroup))
            {
                return;
            }

            var sections = ReflectionTools.Enumerate(__result).ToList();
            var sectionGroups = new List<string>();
            string? lastGroup = null;
            foreach (var binding in ReflectionTools.Enumerate(ReflectionTools.GetMemberValue(__0, "Bindings")))
            {
                var group = Convert.ToString(ReflectionTools.GetMemberValue(binding, "Group")) ?? string.Empty;
                // An empty group never starts a section and leaves lastGroup unchanged, so a later
                // binding with the previous group name joins the current section.
                var headerStarted = !string.IsNullOrEmpty(group) && !string.Equals(group, lastGroup, StringComparison.Ordinal);
                if (sectionGroups.Count == 0 || headerStarted)
                {
                    if (headerStarted)
                    {
                        lastGroup = group;
                    }

                    sectionGroups.Add(headerStarted ? group : string.Empty);
                }
            }

            // A count mismatch means the rebuild doesn't match what the framework built, so the
            // weights are left as they are.
            if (sections.Count != sectionGroups.Count)
            {
                ModLog.Warning($"Could not apply exact columns to '{registryId}' because Framework section counts changed.");
                return;
            }

            var firstRightIndex = sectionGroups.FindIndex(group =>
                string.Equals(group, firstRightGroup, StringComparison.Ordinal));
            // An index of -1 (group not present) or 0 (no section before it) leaves the weights
            // unchanged.
            if (firstRightIndex <= 0)
            {
                return;
            }

            // Every section is reset to 1 first, so only the section just before the right column
            // stands out.
            foreach (var section in sections)
            {
                SetSectionWeight(section, 1);
            }

            SetSectionWeight(sections[firstRightIndex - 1], 100000);
        }
        catch (Exception exception)
        {
            ModLog.Exception(exception, "Could not apply NEK Lite's exact Framework columns.");
        }
    }

    /// <summary>
    /// Maps a registry id to the group that starts the right column. An unknown id returns an empty
    /// string, which makes the postfix return early.
    /// </summary>
    private static string FirstRightGroup(string registryId)
    {
        if (string.Equals(registryId, ModConstants.ModId, StringComparison.Ordinal))
        {
            return "TOOLBAR TOOLS";
        }

        if (string.Equals(registryId, ModConstants.SubmenusId, StringComparison.Ordinal))
        {
            return "LOGISTICS SECTION";
        }

        if (string.Equals(registryId, ModConstants.ModMenusId, StringComparison.Ordinal))
        {
            return BindingCatalog.ModFirstRightGroup;
        }

        return string.Empty;
    }

    /// <summary>
    /// Sets a field named Weight, public or not. A null section or a type without that field is
    /// left unchanged, and a failing SetValue is caught by the postfix's try.
    /// </summary>
    private static void SetSectionWeight(object? section, int weight)
    {
        var field = section?.GetType().GetField("Weight", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        field?.SetValue(section, weight);
    }

    /// <summary>
    /// Logs the exception instead of rethrowing it, so an error in the capture code does not
    /// propagate out of the patched game method.
    /// </summary>
    private static void RunSafely(Action action, string failureMessage)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            ModLog.Exception(exception, failureMessage);
        }
    }
}
