// Stand-in for the game itself (plain stand-in for the host program): loads one mod in the game's order, owns
// the toolbar HUD, the resolver, the windows and the frame loop, and plays the player's part for the example
// and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using Mafi.Unity.InputControl;
using Mafi.Unity.InputControl.GameMenu.Settings;
using Mafi.Unity.InputControl.Tools;
using Mafi.Unity.Ui.Controllers;
using Mafi.Unity.Ui.GameMenu;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.Ui.Hud.Toolbar;
using Mafi.Unity.Ui.Hud.Toolbar.MenuItems;
using Mafi.Unity.Ui.Research;
using Mafi.Unity.Ui.SpaceProgram;
using Mafi.Unity.Ui.World;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;

namespace Mafi.Core.Game;

public sealed class GameHost
{
    public const float FrameSeconds = 0.1f;
    private static readonly UiLayer s_windowLayer = new("Windows", 100, true);

    /// <summary>The toolbar as the player's commands built it, replayed into each new session's HUD.</summary>
    private readonly List<Action> m_toolbar = new();
    private readonly Dictionary<string, ToolbarMenuController> m_menus = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ToolbarCategoryProto> m_categories = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Window> m_windows = new(StringComparer.Ordinal);
    private Type? m_modType;
    private UnityInputMgr m_inputMgr = new();
    private PhotoModeController m_photoMode = new();
    private OrbitWindow.Controller m_orbitController = new();

    public IMod? Mod { get; private set; }
    public ToolbarHud? Hud { get; private set; }
    public UiRoot UiRoot { get; private set; } = new();
    public UnlockedProtosDbForUi UnlockedProtos { get; } = new();

    /// <summary>Constructs the mod, then RegisterPrototypes, RegisterDependencies, EarlyInit, the HUD, Initialize.</summary>
    public void Load(Type modType)
    {
        m_modType = modType;
        var version = modType.Assembly.GetName().Version;
        var mod = (IMod)Activator.CreateInstance(modType,
            new ModManifest(modType.Assembly.GetName().Name, new VersionSlim(version.Major, version.Minor, version.Build)));
        var protosDb = new ProtosDb();
        mod.RegisterPrototypes(new ProtoRegistrator(protosDb));
        mod.RegisterDependencies(new DependencyResolverBuilder(), protosDb, false);
        var resolver = new DependencyResolver();
        UiRoot = new UiRoot();
        resolver.Register(UiRoot);
        resolver.Register(UnlockedProtos);
        mod.EarlyInit(resolver);

        m_inputMgr = new UnityInputMgr();
        Hud = new ToolbarHud(m_inputMgr);
        resolver.Register(Hud);
        m_menus.Clear();
        m_categories.Clear();
        m_toolbar.ForEach((step) => step());
        m_windows.Clear();
        m_windows["settings"] = new SettingsWindow();
        m_windows["worldmap"] = new WorldMapWindow();
        m_windows["research"] = new ResearchWindow();
        m_windows["escape"] = new GameEscapeMenu();
        m_windows["asteroids"] = new AsteroidsWindow();
        m_windows["orbit"] = new OrbitWindow();
        m_windows["station"] = new SpaceStationWindow();
        m_photoMode = new PhotoModeController();
        m_orbitController = new OrbitWindow.Controller();

        mod.Initialize(resolver, false);
        Mod = mod;
    }

    public void Unload()
    {
        (Mod as IDisposable)?.Dispose();
        Mod = null;
    }

    /// <summary>A new game session: the mod is unloaded and loaded again over a freshly built toolbar.</summary>
    public void Restart()
    {
        Unload();
        Log.Info("[game] New game session.");
        Load(m_modType ?? throw new InvalidOperationException("No mod was loaded."));
    }

    public void AddMenu(string id, string label) => Record(() =>
    {
        var controller = new ToolbarMenuController(Category(id, label));
        m_menus[id] = controller;
        Hud!.AddMainMenuButton(label, controller, "Assets/Toolbar/" + id + ".svg", null, m_menus.Count);
    });

    /// <summary>A category of the menu; "fake_all" is the menu's native All view.</summary>
    public void AddSubmenu(string menuId, string id, string label) =>
        Record(() => Menu(menuId).AddCategory(Category(id, label), id == "fake_all"));

    /// <summary>
    /// Kinds: entity, tree, dry-tree, surface (protoId "-": Remove Surface), paint, billboard. The menu names
    /// the menu that must hold the submenu.
    /// </summary>
    public void AddItem(string kind, string menuId, string submenuId, string protoId, string label)
    {
        int order = m_toolbar.Count;
        Record(() => AddItem(kind, menuId, submenuId, protoId, label, order));
    }

    private void AddItem(string kind, string menuId, string submenuId, string protoId, string label, int order)
    {
        if (!Menu(menuId).Categories.Any((entry) => entry.Category.Id.Value == submenuId))
        {
            throw new ArgumentException($"Menu '{menuId}' has no submenu '{submenuId}'.");
        }

        var category = m_categories[submenuId];
        ToolbarMenuItem item = kind switch
        {
            "entity" => new ToolbarMenuItem(label, Option<Proto>.Some(new Proto(protoId, label)), category, order),
            "tree" or "dry-tree" => new TreePlantToolbarMenuItem(label, new TreeProto(protoId, label, kind == "dry-tree"), category, order),
            "surface" => new SurfaceDesignationToolbarMenuItem(label,
                protoId == "-" ? Option<Proto>.None : Option<Proto>.Some(new Proto(protoId, label)), category, order),
            "paint" => new ControllerToolbarMenuItem(label, new DecalDesignationController(), category, order),
            "billboard" => new ControllerToolbarMenuItem(label, new BillboardLettersController(), category, order),
            _ => throw new ArgumentException($"Unknown item kind '{kind}'."),
        };
        Hud!.AddItem(item);
    }

    public void SetMenuVisible(string menuId, bool visible) => Record(() =>
    {
        Menu(menuId).IsVisible = visible;
        Log.Info($"[game] Menu button '{menuId}' {(visible ? "shown" : "hidden")}.");
    });

    public void SetLocked(string protoId, bool locked) => UnlockedProtos.SetLocked(protoId, locked);

    public void Wait(float seconds)
    {
        for (int frame = 0; frame < Math.Round(seconds / FrameSeconds); frame++) { Step(); }
    }

    public void Step(params KeyCode[] held) => EngineLoop.Step(FrameSeconds, held);

    /// <summary>Holds the keys of a combo such as "LeftControl+Alpha1" for one frame, then releases them for one.</summary>
    public void Press(string combo)
    {
        Step(ParseKeys(combo));
        Step();
    }

    /// <summary>Another mod records the next frame as its key-capture frame, and the keys are pressed on it.</summary>
    public void Capture(string combo)
    {
        AppDomain.CurrentDomain.SetData("MoriPP_KeybindCapturingFrame", Time.frameCount + 1);
        Press(combo);
    }

    public static KeyCode[] ParseKeys(string combo) => combo.Split('+')
        .Select((name) => (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim(), true)).ToArray();

    /// <summary>
    /// settings, worldmap, research, escape, asteroids, orbit, station (windows); photo (photo mode), space (the
    /// orbit screen controller), search (focus on the toolbar search box).
    /// </summary>
    public void Open(string what)
    {
        switch (what)
        {
            case "photo": m_inputMgr.ActivateNewController(m_photoMode); break;
            case "space": m_inputMgr.ActivateNewController(m_orbitController); break;
            case "search": Hud!.SearchBox.Focus(); break;
            default: FindWindow(what).Open(UiRoot, s_windowLayer); break;
        }
    }

    public void Close(string what)
    {
        switch (what)
        {
            case "photo": m_inputMgr.DeactivateController(m_photoMode); break;
            case "space": m_inputMgr.DeactivateController(m_orbitController); break;
            case "search": Hud!.SearchBox.Blur(); break;
            default: FindWindow(what).Close(); break;
        }
    }

    /// <summary>The shortcut text on the menu's toolbar button.</summary>
    public string Label(string menuId) => Hud!.ShortcutText(Menu(menuId));

    public string Controls() => ShortcutsStorage.Current.Describe();

    public bool Click(string buttonText) => UiRoot.Click(buttonText);

    public ToolbarMenuController Menu(string menuId) =>
        m_menus.TryGetValue(menuId, out var menu) ? menu : throw new ArgumentException($"No menu '{menuId}'.");

    private Window FindWindow(string name) =>
        m_windows.TryGetValue(name, out var window) ? window : throw new ArgumentException($"Nothing to open called '{name}'.");

    private ToolbarCategoryProto Category(string id, string label)
    {
        if (!m_categories.TryGetValue(id, out var category)) { m_categories[id] = category = new ToolbarCategoryProto(id, label); }
        return category;
    }

    private void Record(Action step)
    {
        m_toolbar.Add(step);
        step();
    }
}
