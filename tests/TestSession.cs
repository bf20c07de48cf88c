using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using KeybindFramework;
using Mafi.Core.Game;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NekLite.Tests;

/// <summary>
/// One game session with the mod loaded, its log captured. The Keybind Framework pages and the mod's "registered
/// once per process" flag are cleared first, since each test plays a fresh process.
/// </summary>
internal sealed class TestSession : IDisposable
{
    private readonly TextWriter m_console = Console.Out;
    private readonly StringWriter m_log = new();

    public TestSession(Action<GameHost>? beforeLoad = null)
    {
        ((IDictionary)typeof(KeybindFrameworkApi).GetField("s_registrations", BindingFlags.NonPublic | BindingFlags.Static)!
            .GetValue(null)!).Clear();
        typeof(FrameworkRegistrar).GetProperty(nameof(FrameworkRegistrar.IsRegistered))!.SetValue(null, false);
        PlayerPrefs.DeleteAll();
        ConfigHome = Path.Combine(Path.GetTempPath(), "neklite-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        Console.SetOut(m_log);
        beforeLoad?.Invoke(Host);
        Host.Load(typeof(NekLiteMod));
    }

    public GameHost Host { get; } = new();
    public string ConfigHome { get; }
    public string Log => m_log.ToString();

    /// <summary>Log lines written since the given length of the log.</summary>
    public string LogSince(int length) => Log.Substring(length);

    /// <summary>The vanilla-like toolbar of the example, in small: known menus, submenus, curated items, two mod menus.</summary>
    public TestSession WithToolbar()
    {
        foreach (var (id, label) in new[] { ("Production", "Production"), ("MachinesFood", "Food"), ("Storage", "Storage"),
                     ("Transport", "Transports"), ("Trains", "Trains"), ("Forestry", "Forestry"), ("Surfaces", "Surface"),
                     ("MoriPP", "Mori PP Toolbar"), ("ProgramableNetwork", "Programable Network") })
        {
            Host.AddMenu(id, label);
        }
        Host.AddSubmenu("Production", "fake_all", "All");
        Item("entity", "Production", "Production_General", "Assembly", "Assembly");
        Item("entity", "Production", "Production_Maintenance", "Depot", "Maintenance Depot");
        Item("entity", "MachinesFood", "MachinesFood_Farms", "Farm", "Farm");
        Item("entity", "Storage", "Storage_Solid", "StorageLoose", "Loose Storage");
        Item("entity", "Trains", "Trains_Tracks", "TrainTrack", "Build Track");
        Item("tree", "Forestry", "Decorations_Trees", "TreeOak", "Oak Tree");
        Item("dry-tree", "Forestry", "Decorations_Trees", "TreeOakDry", "Oak Tree (dry)");
        Item("surface", "Surfaces", "Surfaces_Designations", "SurfaceBrick", "Brick surface");
        Item("paint", "Surfaces", "Surfaces_Designations", "-", "Paint Surface");
        Item("surface", "Surfaces", "Surfaces_Designations", "-", "Remove Surface");
        Item("entity", "MoriPP", "MoriPP_Power", "PowerPlus", "Power Plant++");
        Item("entity", "ProgramableNetwork", "ProgramableNetwork_Network", "Node", "Network Node");
        return this;
    }

    /// <summary>Adds the item, and its submenu first when the menu has none of that id.</summary>
    public void Item(string kind, string menu, string submenu, string protoId, string label)
    {
        if (!Host.Menu(menu).Categories.Any((entry) => entry.Category.Id.Value == submenu)) { Host.AddSubmenu(menu, submenu, submenu.Split('_').Last()); }
        Host.AddItem(kind, menu, submenu, protoId, label);
    }

    /// <summary>Waits past the discovery delay, so the pages are registered.</summary>
    public TestSession Registered()
    {
        Host.Wait(6);
        Assert.True(KeybindFrameworkApi.IsModRegistered(ModConstants.ModId), Log);
        return this;
    }

    /// <summary>Binds, lets the dispatcher pick the binding up, presses, and returns what the press logged.</summary>
    public string BindAndPress(string page, string id, string combo, string? pressed = null)
    {
        Assert.True(KeybindFrameworkApi.Rebind(page, id, combo), id);
        return Press(pressed ?? combo);
    }

    public string Press(string combo)
    {
        int length = Log.Length;
        Host.Press(combo);
        return LogSince(length);
    }

    public void Dispose()
    {
        Host.Unload();
        Console.SetOut(m_console);
        if (Directory.Exists(ConfigHome)) { Directory.Delete(ConfigHome, true); }
    }
}
