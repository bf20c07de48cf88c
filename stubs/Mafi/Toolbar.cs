// Stand-in for the game's toolbar HUD, its menus, items and input controllers, and its blocking windows (plain
// stand-in for the host program). The members and fields the mod reaches by reflection carry their names; each
// reaction of the game is written to the log as a "[game]" line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui.Hud.Toolbar;
using Mafi.Unity.Ui.Hud.Toolbar.MenuItems;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace Mafi.Unity
{
    public interface IUnityInputController
    {
        string Name { get; }
        void Activate();
        void Deactivate();
    }

    public interface IUnityInputMgr
    {
        void ToggleController(IUnityInputController controller);
        void ActivateNewController(IUnityInputController controller);
        void DeactivateController(IUnityInputController controller);
    }

    /// <summary>Runs one input controller at a time: a new one replaces the active one.</summary>
    public sealed class UnityInputMgr : IUnityInputMgr
    {
        private IUnityInputController? m_active;

        public void ToggleController(IUnityInputController controller)
        {
            if (m_active == controller) { DeactivateController(controller); }
            else { ActivateNewController(controller); }
        }

        public void ActivateNewController(IUnityInputController controller)
        {
            if (m_active == controller) { return; }
            if (m_active is not null) { DeactivateController(m_active); }
            m_active = controller;
            controller.Activate();
        }

        public void DeactivateController(IUnityInputController controller)
        {
            if (m_active != controller) { return; }
            m_active = null;
            controller.Deactivate();
        }
    }
}

namespace Mafi.Unity.InputControl
{
    /// <summary>Which protos the player has unlocked; everything is, until locked.</summary>
    public sealed class UnlockedProtosDbForUi
    {
        private readonly HashSet<string> m_locked = new();

        public bool IsUnlocked(Proto proto) => !m_locked.Contains(proto.Id.Value);

        public void SetLocked(string protoId, bool locked)
        {
            if (locked) { m_locked.Add(protoId); }
            else { m_locked.Remove(protoId); }
        }
    }

    public sealed class EntityPlacer
    {
        public bool IsActive { get; private set; }

        public void Activate(string what)
        {
            IsActive = true;
            Log.Info($"[game] Placing '{what}'.");
        }

        public void Deactivate() => IsActive = false;
    }

    /// <summary>A controller that shows a full-screen view; its own Activate/Deactivate are declared here.</summary>
    public class BaseWindowController : IUnityInputController
    {
        public BaseWindowController(string name) => Name = name;

        public string Name { get; }
        public bool IsActive { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Activate()
        {
            IsActive = true;
            Log.Info($"[game] {Name} shown.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Deactivate()
        {
            IsActive = false;
            Log.Info($"[game] {Name} hidden.");
        }
    }
}

namespace Mafi.Unity.InputControl.Tools
{
    public sealed class PhotoModeController : IUnityInputController
    {
        public string Name => "Photo mode";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate() => Log.Info("[game] Photo mode on.");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate() => Log.Info("[game] Photo mode off.");
    }
}

namespace Mafi.Unity.Ui.Controllers
{
    public sealed class DecalDesignationController
    {
    }

    public sealed class BillboardLettersController
    {
    }
}

namespace Mafi.Unity.InputControl.GameMenu.Settings
{
    public sealed class SettingsWindow : Window
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SettingsWindow() : base("Settings".AsLoc(), true) { }
    }
}

namespace Mafi.Unity.Ui.World
{
    public sealed class WorldMapWindow : Window
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorldMapWindow() : base("World map".AsLoc(), true) { }
    }
}

namespace Mafi.Unity.Ui.Research
{
    public sealed class ResearchWindow : Window
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ResearchWindow() : base("Research".AsLoc(), true) { }
    }
}

namespace Mafi.Unity.Ui.GameMenu
{
    public sealed class GameEscapeMenu : Window
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameEscapeMenu() : base("Game menu".AsLoc(), false) { }
    }
}

namespace Mafi.Unity.Ui.SpaceProgram
{
    public sealed class AsteroidsWindow : Window
    {
        public AsteroidsWindow() : base("Asteroids".AsLoc(), true) { }
    }

    public sealed class SpaceStationWindow : Window
    {
        public SpaceStationWindow() : base("Space station".AsLoc(), true) { }
    }

    public sealed class OrbitWindow : Window
    {
        public OrbitWindow() : base("Orbit".AsLoc(), true) { }

        /// <summary>The orbit screen's controller.</summary>
        public class Controller : BaseWindowController
        {
            public Controller() : base("Orbit screen") { }
        }
    }
}

namespace Mafi.Unity.Ui.Hud.Toolbar.MenuItems
{
    public class ToolbarMenuItem
    {
        public ToolbarMenuItem(string name, Option<Proto> proto, ToolbarCategoryProto category, int order)
        {
            Name = name;
            Proto = proto;
            Categories = new[] { category };
            Order = order;
        }

        public string Name { get; }
        public Option<Proto> Proto { get; }
        public IReadOnlyList<ToolbarCategoryProto> Categories { get; }
        public int Order { get; }
        public bool IsUnlocked { get; private set; } = true;

        public void UpdateUnlocked(UnlockedProtosDbForUi db) => IsUnlocked = !Proto.HasValue || db.IsUnlocked(Proto.Value);

        protected internal virtual void OnSelected() => Log.Info($"[game] Tool '{Name}' activated.");

        protected internal virtual void OnDeselected() => Log.Info($"[game] Tool '{Name}' deselected.");
    }

    public sealed class ControllerToolbarMenuItem : ToolbarMenuItem
    {
        private readonly object m_controller;

        public ControllerToolbarMenuItem(string name, object controller, ToolbarCategoryProto category, int order)
            : base(name, Option<Proto>.None, category, order) => m_controller = controller;

        protected internal override void OnSelected() => Log.Info($"[game] Tool '{Name}' activated ({m_controller.GetType().Name}).");
    }

    public sealed class SurfaceDesignationToolbarMenuItem : ToolbarMenuItem
    {
        /// <summary>No proto: the Remove Surface tool.</summary>
        public SurfaceDesignationToolbarMenuItem(string name, Option<Proto> surface, ToolbarCategoryProto category, int order)
            : base(name, surface, category, order) { }
    }

    public sealed class TreePlantToolbarMenuItem : ToolbarMenuItem
    {
        private readonly EntityPlacer m_entityPlacer = new();

        public TreePlantToolbarMenuItem(string name, TreeProto tree, ToolbarCategoryProto category, int order)
            : base(name, Option<Proto>.Some(tree), category, order) { }

        public bool TryActivate(Action onDone)
        {
            m_entityPlacer.Activate(Name);
            onDone();
            return true;
        }

        protected internal override void OnSelected() => m_entityPlacer.Activate(Name);

        protected internal override void OnDeselected()
        {
            m_entityPlacer.Deactivate();
            base.OnDeselected();
        }
    }
}

namespace Mafi.Unity.Ui.Hud.Toolbar
{
    /// <summary>One category (submenu) of a menu, with the items shown in it.</summary>
    public sealed class CategoryEntry
    {
        public CategoryEntry(ToolbarCategoryProto category, bool isAllCat)
        {
            Category = category;
            IsAllCat = isAllCat;
        }

        public ToolbarCategoryProto Category { get; }
        public bool IsAllCat { get; }
        public bool IsVisible { get; set; } = true;
        public List<ToolbarMenuItem> Items { get; } = new();
        public List<CategoryEntry> Subcategories { get; } = new();
    }

    public sealed class ToolbarMenuController : IUnityInputController
    {
        private readonly ToolbarCategoryProto m_category;
        private readonly List<CategoryEntry> m_categories = new();
        private ToolbarCategoryProto? m_selectedCategory;

        public ToolbarMenuController(ToolbarCategoryProto category) => m_category = category;

        public string Name => m_category.Name;
        public IReadOnlyList<CategoryEntry> Categories => m_categories;
        /// <summary>Whether its toolbar button is shown.</summary>
        public bool IsVisible { get; set; } = true;
        /// <summary>Whether its menu is open.</summary>
        public bool IsActive { get; private set; }

        public void AddCategory(ToolbarCategoryProto category, bool isAllCat) => m_categories.Add(new CategoryEntry(category, isAllCat));

        /// <summary>Shows the item in each of its categories that this menu has, and in the menu's All view.</summary>
        internal void Place(ToolbarMenuItem item)
        {
            var ids = new HashSet<string>(item.Categories.Select((category) => category.Id.Value));
            var owned = m_categories.Where((entry) => ids.Contains(entry.Category.Id.Value)).ToList();
            if (owned.Count == 0) { return; }
            owned.AddRange(m_categories.Where((entry) => entry.IsAllCat));
            owned.ForEach((entry) => entry.Items.Add(item));
        }

        public void OnCategoryClick(ToolbarCategoryProto category)
        {
            m_selectedCategory = category;
            Log.Info($"[game] Menu '{Name}' shows submenu '{category.Name}'.");
        }

        public void Activate()
        {
            IsActive = true;
            Log.Info($"[game] Menu '{Name}' opened" + (m_selectedCategory is null ? "." : $" on submenu '{m_selectedCategory.Name}'."));
        }

        public void Deactivate()
        {
            IsActive = false;
            Log.Info($"[game] Menu '{Name}' closed.");
        }
    }

    /// <summary>The open toolbar menu's item strip: one selected item at a time.</summary>
    public sealed class ToolbarMenu
    {
        private ToolbarMenuItem? m_selectedItemView;

        public void OnItemClick(ToolbarMenuItem item, bool shiftPressed)
        {
            var previous = m_selectedItemView;
            previous?.OnDeselected();
            m_selectedItemView = previous == item ? null : item;
            m_selectedItemView?.OnSelected();
        }
    }
}

namespace Mafi.Unity.Ui.Hud
{
    public sealed class ToolbarHud
    {
        private readonly ToolbarMenu m_menu;
        private readonly IUnityInputMgr m_inputMgr;
        private readonly List<ToolbarMenuController> m_allMenus;
        private readonly List<ToolbarMenuItem> m_allItems;
        private readonly TextField m_searchBox;
        private readonly Dictionary<ToolbarMenuController, (string Title, KeyBindings? Shortcut)> m_buttons = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ToolbarHud(IUnityInputMgr inputMgr)
        {
            m_menu = new ToolbarMenu();
            m_inputMgr = inputMgr;
            m_allMenus = new List<ToolbarMenuController>();
            m_allItems = new List<ToolbarMenuItem>();
            m_searchBox = new TextField("Toolbar search");
        }

        public TextField SearchBox => m_searchBox;

        /// <summary>Adds a menu's toolbar button; the shortcut is the game's own Controls entry for it, if any.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddMainMenuButton(string title, ToolbarMenuController controller, string iconPath, KeyBindings? shortcut, int order)
        {
            m_allMenus.Add(controller);
            m_buttons[controller] = (title, shortcut);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItem(ToolbarMenuItem item)
        {
            m_allItems.Add(item);
            m_allMenus.ForEach((menu) => menu.Place(item));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItems(IEnumerable<ToolbarMenuItem> items)
        {
            foreach (var item in items) { AddItem(item); }
        }

        /// <summary>The shortcut text its toolbar button shows.</summary>
        public string ShortcutText(ToolbarMenuController controller)
        {
            var button = m_buttons[controller];
            return resolveShortcut(button.Title, controller, button.Shortcut);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string resolveShortcut(string title, ToolbarMenuController controller, KeyBindings? shortcut) =>
            shortcut is null ? string.Empty : shortcut.Primary.ToString();
    }
}
