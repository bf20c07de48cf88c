/*
 * Finds the game's toolbar HUD, menu controllers, toolbar items and unlocked-proto database among
 * the dependency resolver's instances, and drives them by reflection. Attach stores the resolver,
 * and Refresh sends each resolved instance through Capture. Capture sorts instances into cached
 * lists by full type name and resets those lists when a different HUD object appears. The
 * discovery methods turn the cached controllers and items into menu, submenu and entity
 * descriptors. The activation methods find a visible menu, make its controller active, check
 * unlock state and call the toolbar menu's OnItemClick. Most of them retry once after Refresh when
 * the cached objects give no result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Mafi.Unity;

namespace NekLite
{
    /// <summary>
    /// Retains Mafi's DI-created toolbar UI objects and invokes them through the
    /// game's own toolbar and input-manager methods.
    /// </summary>
    internal sealed class ToolbarRegistry
    {
        /// <summary>
        /// Capture compares the HUD and controller names by exact ordinal equality, so subclasses
        /// of those two types are not picked up. The item type names go through IsTypeOrBaseType,
        /// so item subclasses do match.
        /// </summary>
        private const string ToolbarHudType = "Mafi.Unity.Ui.Hud.ToolbarHud";
        private const string ToolbarMenuControllerType = "Mafi.Unity.Ui.Hud.Toolbar.ToolbarMenuController";
        private const string ToolbarMenuItemType = "Mafi.Unity.Ui.Hud.Toolbar.MenuItems.ToolbarMenuItem";
        private const string ControllerToolbarItemType = "Mafi.Unity.Ui.Hud.Toolbar.MenuItems.ControllerToolbarMenuItem";
        private const string SurfaceToolbarItemType = "Mafi.Unity.Ui.Hud.Toolbar.MenuItems.SurfaceDesignationToolbarMenuItem";
        private const string UnlockedProtosType = "Mafi.Unity.InputControl.UnlockedProtosDbForUi";
        private const string UnityInputManagerType = "Mafi.Unity.IUnityInputMgr";

        /// <summary>
        /// GetToolbarCategoryId searches these types in order. The first one whose static field,
        /// named after the menu, yields a non-empty id wins.
        /// </summary>
        private static readonly string[] s_toolbarCategoryTypeNames =
        {
            "Mafi.Base.Ids+ToolbarCategories",
            "Mafi.Core.IdsCore+ToolbarCategories"
        };

        /// <summary>
        /// Each name is compared case-insensitively with the last dot-separated segment of a
        /// category id. The list flags vanilla menus and feeds PrettyMenuName.
        /// </summary>
        private static readonly string[] s_knownVanillaMenus =
        {
            "Production", "Smelting", "Water", "MachinesFood", "Power", "Oil", "Waste",
            "Buildings", "Housing", "Storage", "Transport", "Vehicles", "CargoShips",
            "Bridges", "Trains", "Terraforming", "Forestry", "Surfaces"
        };

        private Mafi.DependencyResolver m_resolver;
        /// <summary>
        /// Identity of the HUD whose lists are cached. When CaptureHud sees a different object, it
        /// clears every cached list.
        /// </summary>
        private object m_hud;
        /// <summary>
        /// Read from the HUD's m_menu. It receives every OnItemClick call, so while it is null,
        /// entity and item activation return false.
        /// </summary>
        private object m_toolbarMenu;
        /// <summary>
        /// Read from the HUD's m_inputMgr. InvokeInputManager refreshes once when this is still
        /// null.
        /// </summary>
        private object m_inputManager;
        /// <summary>
        /// Passed to each item's UpdateUnlocked before IsUnlocked is read. When it is null, the
        /// item's current IsUnlocked value is used as it stands.
        /// </summary>
        private object m_unlockedProtos;

        /// <summary>
        /// These lists stay in capture order and are de-duplicated by reference. The backward scans
        /// in FindMenu and ActivateNewestItem therefore prefer the most recently captured object.
        /// </summary>
        private readonly List<object> m_menuControllers = new List<object>();
        private readonly List<object> m_toolbarItems = new List<object>();
        private readonly List<object> m_removeSurfaceItems = new List<object>();
        /// <summary>
        /// Keyed by the full type name of each controller item's m_controller, so several items
        /// that drive the same controller type share one list.
        /// </summary>
        private readonly Dictionary<string, List<object>> m_controllerItems = new Dictionary<string, List<object>>(StringComparer.Ordinal);
        /// <summary>
        /// Caches FindType results, including null ones, so a type that cannot be found is looked
        /// up only once per registry.
        /// </summary>
        private readonly Dictionary<string, Type> m_categoryTypes = new Dictionary<string, Type>(StringComparer.Ordinal);

        /// <summary>
        /// Only stores the resolver; nothing is discovered until Refresh is called.
        /// </summary>
        public void Attach(Mafi.DependencyResolver resolver)
        {
            m_resolver = resolver;
        }

        /// <summary>
        /// Does nothing before Attach. An exception from the resolver or from Capture is logged and
        /// swallowed, and whatever was captured before the failure stays cached.
        /// </summary>
        public void Refresh()
        {
            if (m_resolver == null)
            {
                return;
            }

            try
            {
                foreach (object instance in m_resolver.AllResolvedInstances)
                {
                    Capture(instance);
                }
            }
            catch (Exception exception)
            {
                ModLog.Exception(exception, "Could not discover the active toolbar.");
            }
        }

        /// <summary>
        /// Builds one descriptor per distinct category id among the captured controllers, keeping
        /// the first controller found for each id. Controllers without a readable id are skipped.
        /// </summary>
        public IReadOnlyList<MenuDescriptor> DiscoverMenus()
        {
            List<MenuDescriptor> menus = new List<MenuDescriptor>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (object controller in m_menuControllers.ToArray())
            {
                object proto = ReflectionTools.GetMemberValue(controller, "m_category");
                string id = ReflectionTools.GetProtoId(proto);
                if (string.IsNullOrWhiteSpace(id) || !seen.Add(id))
                {
                    continue;
                }

                bool isVanilla = IsKnownVanillaMenu(id);

                List<SubmenuDescriptor> submenus = new List<SubmenuDescriptor>();
                HashSet<string> submenuIds = new HashSet<string>(StringComparer.Ordinal);
                CollectSubmenus(ReflectionTools.GetMemberValue(controller, "Categories"), submenus, submenuIds);

                // Example: submenus [Ores, All, Metals] have two item categories, so All moves to
                // the front, giving [All, Ores, Metals]. With [All, Ores], All is dropped because
                // fewer than two item categories remain.
                SubmenuDescriptor allCategory = submenus.FirstOrDefault(x => x.IsAll);
                int itemCategories = submenus.Count(x => !x.IsAll);
                if (allCategory != null && itemCategories >= 2)
                {
                    submenus.Remove(allCategory);
                    submenus.Insert(0, allCategory);
                }
                else if (allCategory != null)
                {
                    submenus.Remove(allCategory);
                }

                // The label comes from the controller's display members, falling back to
                // FriendlyName of the whole id.
                menus.Add(new MenuDescriptor(id, CategoryLabel(proto, id, true, false), isVanilla, submenus));
            }

            return menus;
        }

        public bool HasToolbarItem(string label)
        {
            return FindToolbarItems(label).Count > 0;
        }

        /// <summary>
        /// True only when each of the five labels matches at least one captured item that
        /// IsMorDecorItem accepts. A single missing label makes the result false.
        /// </summary>
        public bool HasMorDecorTools()
        {
            string[] names = { "Bush", "Flowers", "Grass", "Debris", "Rocks" };
            return names.All(name => FindToolbarItems(name).Any(IsMorDecorItem));
        }

        /// <summary>
        /// Items are visited in ascending Order, with 100 used when Order is missing or not
        /// numeric. Only items listing subcategoryId are kept, one per proto id, so the
        /// lowest-ordered item wins for each id. mainCategoryId is copied into the descriptors and
        /// is not used for filtering.
        /// </summary>
        public IReadOnlyList<ToolbarEntityDescriptor> DiscoverToolbarEntities(string mainCategoryId, string subcategoryId)
        {
            List<ToolbarEntityDescriptor> entities = new List<ToolbarEntityDescriptor>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (object item in m_toolbarItems.ToArray().OrderBy(ReadToolbarItemOrder))
            {
                if (!ToolbarItemHasCategory(item, subcategoryId))
                {
                    continue;
                }

                object proto = ToolbarItemProto(item);
                string protoId = ReflectionTools.GetProtoId(proto);
                if (string.IsNullOrEmpty(protoId) || !seen.Add(protoId))
                {
                    continue;
                }

                string label = ToolbarItemLabel(item);
                if (string.IsNullOrWhiteSpace(label))
                {
                    // Falls back to the text after the last underscore of the proto id, split at
                    // case changes.
                    label = FriendlyName(protoId, false);
                }

                entities.Add(new ToolbarEntityDescriptor(mainCategoryId, subcategoryId, protoId, label, ReadToolbarItemOrder(item)));
            }

            return entities;
        }

        public bool ToggleMenu(string menuId)
        {
            object controller = FindMenu(menuId);
            if (controller == null || !ReadBool(controller, "IsVisible"))
            {
                // Mafi's toggle/show path creates the native menu. Do not invoke
                // that path while closed or it can recursively open every menu.
                return false;
            }

            // Toggling goes through the input manager instead of the controller itself, so the
            // game tracks which controller is open.
            return InvokeInputManager("ToggleController", controller);
        }

        /// <summary>
        /// Accepts only controllers already captured, matched by reference. categoryId stays empty
        /// when false is returned.
        /// </summary>
        public bool TryGetMainCategoryId(object controller, out string categoryId)
        {
            categoryId = string.Empty;
            if (controller == null || !m_menuControllers.Any(candidate => candidate == controller))
            {
                return false;
            }

            object category = ReflectionTools.GetMemberValue(controller, "m_category");
            categoryId = ReflectionTools.GetProtoId(category);
            return !string.IsNullOrWhiteSpace(categoryId);
        }

        /// <summary>
        /// Needs a visible menu. Looks up submenuId anywhere in the menu's category tree, including
        /// nested Subcategories. When nothing matches but submenuId equals menuId, the controller's
        /// own category is clicked instead. The controller is made active before OnCategoryClick is
        /// called.
        /// </summary>
        public bool OpenSubmenu(string menuId, string submenuId)
        {
            object controller = FindMenu(menuId);
            if (controller == null || !ReadBool(controller, "IsVisible"))
            {
                return false;
            }

            object categories = ReflectionTools.GetMemberValue(controller, "Categories");
            CategoryMatch match = FindCategory(categories, submenuId);
            object category;
            if (match != null)
            {
                // The matched category data must itself report IsVisible; hidden submenus are not
                // opened.
                if (!ReadBool(match.Data, "IsVisible"))
                {
                    return false;
                }

                category = match.Category;
            }
            else if (string.Equals(menuId, submenuId, StringComparison.Ordinal))
            {
                category = ReflectionTools.GetMemberValue(controller, "m_category");
            }
            else
            {
                return false;
            }

            if (category == null || !EnsureControllerActive(controller))
            {
                return false;
            }

            return ReflectionTools.TryInvoke(controller, "OnCategoryClick", out _, category);
        }

        /// <summary>
        /// Activates the newest Surfaces item whose controller is of the named decal designation
        /// type, refreshing once if none is found.
        /// </summary>
        public bool ActivatePaintSurface()
        {
            return ActivateControllerItem("Surfaces", "Mafi.Unity.Ui.Controllers.DecalDesignationController");
        }

        /// <summary>
        /// Tries each controller type whose name contains Billboard, Letter or Text,
        /// case-insensitively. Dictionary order decides which group is tried first, and the first
        /// group that activates wins.
        /// </summary>
        public bool ActivateBillboardLetters()
        {
            foreach (KeyValuePair<string, List<object>> pair in m_controllerItems.ToArray())
            {
                string type = pair.Key ?? string.Empty;
                if (type.IndexOf("Billboard", StringComparison.OrdinalIgnoreCase) < 0
                    && type.IndexOf("Letter", StringComparison.OrdinalIgnoreCase) < 0
                    && type.IndexOf("Text", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                if (ActivateNewestItem("Surfaces", pair.Value))
                {
                    return true;
                }
            }

            // The refresh only prepares later calls; this call still returns false, even when the
            // refresh captures matching items.
            Refresh();
            return false;
        }

        /// <summary>
        /// Remove-surface items are the surface designation items captured with an empty Proto
        /// option; see CaptureToolbarItem.
        /// </summary>
        public bool ActivateRemoveSurface()
        {
            if (ActivateNewestItem("Surfaces", m_removeSurfaceItems))
            {
                return true;
            }

            Refresh();
            return ActivateNewestItem("Surfaces", m_removeSurfaceItems);
        }

        /// <summary>
        /// Labels match case-insensitively, and matches are ordered by Order so the backward scan
        /// tries the highest-ordered item first. Retries once after Refresh.
        /// </summary>
        public bool ActivateToolbarItem(string menuName, string label)
        {
            List<object> matches = FindToolbarItems(label);
            if (ActivateNewestItem(menuName, matches))
            {
                return true;
            }

            Refresh();
            return ActivateNewestItem(menuName, FindToolbarItems(label));
        }

        public bool ActivateToolbarEntity(string menuId, string submenuId, string protoId)
        {
            if (string.IsNullOrEmpty(menuId) || string.IsNullOrEmpty(submenuId)
                || string.IsNullOrEmpty(protoId) || m_toolbarMenu == null)
            {
                return false;
            }

            object target = null;
            object protoOnlyFallback = null;
            object[] items = m_toolbarItems.ToArray();
            // Scans newest first. An item with both the proto and the subcategory wins at once.
            // Otherwise the newest item with the proto alone is used.
            for (int i = items.Length - 1; i >= 0; i--)
            {
                object item = items[i];
                if (!string.Equals(ReflectionTools.GetProtoId(ToolbarItemProto(item)), protoId, StringComparison.Ordinal))
                {
                    continue;
                }

                if (ToolbarItemHasCategory(item, submenuId))
                {
                    target = item;
                    break;
                }

                protoOnlyFallback = protoOnlyFallback ?? item;
            }

            target = target ?? protoOnlyFallback;
            // Because of short-circuiting, OpenSubmenu runs only for an available target, so a
            // locked item never opens the menu.
            if (target == null || !IsToolbarItemAvailable(target) || !OpenSubmenu(menuId, submenuId))
            {
                return false;
            }

            // Mafi exposes normal placement toggles via OnItemClick with shift false.
            bool isTreePlanter = ReflectionTools.IsTypeOrBaseType(
                target,
                "Mafi.Unity.Ui.Hud.Toolbar.MenuItems.TreePlantToolbarMenuItem");
            try
            {
                if (isTreePlanter)
                {
                    // Reset Mafi's private toggle slot before the native
                    // OnItemClick path. Otherwise a lone item that is merely
                    // "selected" can be cancelled instead of activated.
                    ReflectionTools.TryResetMemberValue(m_toolbarMenu, "m_selectedItemView");
                }

                // The false argument is the shift flag mentioned above.
                bool handled = ReflectionTools.TryInvoke(m_toolbarMenu, "OnItemClick", out _, target, false);
                // Non-planter items return the click result directly. A planter whose placer
                // became active counts as handled too.
                if (!isTreePlanter || IsTreePlacerActive(target))
                {
                    return handled;
                }

                // The planter's placer stayed inactive after the menu click, so
                // fall back to the item's own TryActivate path.
                bool activated = ReflectionTools.TryInvoke(target, "TryActivate", out object activationResult, new Action(() => { }));
                // TryActivate gets a no-op callback. Success requires both a completed invocation
                // and a boxed true result.
                return activated && activationResult is true;
            }
            catch (TargetInvocationException exception)
            {
                ModLog.Exception(exception.InnerException ?? exception, "A curated toolbar placement rejected activation.");
                return false;
            }
            catch (Exception exception)
            {
                ModLog.Exception(exception, "A curated toolbar placement could not be activated.");
                return false;
            }
        }

        /// <summary>
        /// Sorts one resolved object into the registry by its exact runtime type name. A newer
        /// unlocked-proto database replaces the stored one, and the HUD is handed to CaptureHud,
        /// which captures its menus and items through this method again.
        /// </summary>
        internal void Capture(object instance)
        {
            if (instance == null)
            {
                return;
            }

            string typeName = instance.GetType().FullName ?? string.Empty;
            if (string.Equals(typeName, UnlockedProtosType, StringComparison.Ordinal))
            {
                m_unlockedProtos = instance;
                return;
            }

            if (string.Equals(typeName, ToolbarHudType, StringComparison.Ordinal))
            {
                CaptureHud(instance);
                return;
            }

            // Only concrete toolbar types are captured; other resolved objects,
            // including container wrappers, are ignored.
            if (string.Equals(typeName, ToolbarMenuControllerType, StringComparison.Ordinal))
            {
                AddUnique(m_menuControllers, instance);
                return;
            }

            if (ReflectionTools.IsTypeOrBaseType(instance, ToolbarMenuItemType))
            {
                CaptureToolbarItem(instance);
            }
        }

        /// <summary>
        /// For the same HUD, the lists are kept and re-captured. AddUnique stops duplicates from
        /// building up, and the menu and input manager are always re-read.
        /// </summary>
        internal void CaptureHud(object hud)
        {
            if (m_hud != hud)
            {
                m_hud = hud;
                m_menuControllers.Clear();
                m_toolbarItems.Clear();
                m_removeSurfaceItems.Clear();
                m_controllerItems.Clear();
            }

            m_toolbarMenu = ReflectionTools.GetMemberValue(hud, "m_menu");
            m_inputManager = ReflectionTools.GetMemberValue(hud, "m_inputMgr");

            foreach (object controller in ReflectionTools.Enumerate(ReflectionTools.GetMemberValue(hud, "m_allMenus")))
            {
                Capture(controller);
            }

            foreach (object item in ReflectionTools.Enumerate(ReflectionTools.GetMemberValue(hud, "m_allItems")))
            {
                Capture(item);
            }
        }

        /// <summary>
        /// Captures each element of any enumerable the ReflectionTools helper can walk, with the
        /// same rules as Capture.
        /// </summary>
        internal void CaptureEnumerable(object values)
        {
            foreach (object value in ReflectionTools.Enumerate(values))
            {
                Capture(value);
            }
        }

        /// <summary>
        /// An item always joins m_toolbarItems and may also join the controller and remove-surface
        /// groups, so one item can be in several lists.
        /// </summary>
        private void CaptureToolbarItem(object item)
        {
            AddUnique(m_toolbarItems, item);

            if (ReflectionTools.IsTypeOrBaseType(item, ControllerToolbarItemType))
            {
                object controller = ReflectionTools.GetMemberValue(item, "m_controller");
                string controllerType = controller?.GetType().FullName;
                if (!string.IsNullOrWhiteSpace(controllerType))
                {
                    if (!m_controllerItems.TryGetValue(controllerType, out List<object> items))
                    {
                        items = new List<object>();
                        m_controllerItems[controllerType] = items;
                    }

                    AddUnique(items, item);
                }
            }

            // A surface designation item whose Proto option is None is treated as the
            // remove-surface tool.
            if (ReflectionTools.IsTypeOrBaseType(item, SurfaceToolbarItemType)
                && ReflectionTools.IsOptionNone(ReflectionTools.GetMemberValue(item, "Proto")))
            {
                AddUnique(m_removeSurfaceItems, item);
            }
        }

        /// <summary>
        /// Tries the cached group first and retries once after Refresh. An unknown controller type
        /// yields false both times.
        /// </summary>
        private bool ActivateControllerItem(string menuName, string controllerType)
        {
            if (m_controllerItems.TryGetValue(controllerType, out List<object> items) && ActivateNewestItem(menuName, items))
            {
                return true;
            }

            Refresh();
            return m_controllerItems.TryGetValue(controllerType, out items)
                && ActivateNewestItem(menuName, items);
        }

        /// <summary>
        /// menuName is first resolved to a category id through the static category fields. If that
        /// fails, the controller whose id's last segment equals menuName is used. Items are tried
        /// from the newest; locked ones are skipped, and the first OnItemClick that reports success
        /// wins. Any exception ends the whole scan with false.
        /// </summary>
        private bool ActivateNewestItem(string menuName, List<object> items)
        {
            if (items == null || items.Count == 0 || m_toolbarMenu == null)
            {
                return false;
            }

            string categoryId = GetToolbarCategoryId(menuName);
            object controller = string.IsNullOrEmpty(categoryId)
                ? FindMenuByKnownName(menuName)
                : FindMenu(categoryId);
            if (controller == null || !ReadBool(controller, "IsVisible"))
            {
                return false;
            }

            for (int i = items.Count - 1; i >= 0; i--)
            {
                object item = items[i];
                // EnsureControllerActive runs again for each remaining item, so a failed
                // activation skips items rather than aborting the scan.
                if (!IsToolbarItemAvailable(item) || !EnsureControllerActive(controller))
                {
                    continue;
                }

                try
                {
                    if (ReflectionTools.TryInvoke(m_toolbarMenu, "OnItemClick", out _, item, false))
                    {
                        return true;
                    }
                }
                catch (TargetInvocationException exception)
                {
                    ModLog.Exception(exception.InnerException ?? exception, "A toolbar tool rejected activation.");
                    return false;
                }
                catch (Exception exception)
                {
                    ModLog.Exception(exception, "A toolbar tool could not be activated.");
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Refreshes the item's unlock state first; if UpdateUnlocked throws, the item counts as
        /// unavailable. Dry tree-planting items pass even when IsUnlocked is false.
        /// </summary>
        private bool IsToolbarItemAvailable(object item)
        {
            if (m_unlockedProtos != null)
            {
                try
                {
                    ReflectionTools.TryInvoke(item, "UpdateUnlocked", out _, m_unlockedProtos);
                }
                catch
                {
                    return false;
                }
            }

            return ReadBool(item, "IsUnlocked") || IsDryTreePlantToolbarItem(item);
        }

        private static bool IsDryTreePlantToolbarItem(object item)
        {
            if (!ReflectionTools.IsTypeOrBaseType(
                item,
                "Mafi.Unity.Ui.Hud.Toolbar.MenuItems.TreePlantToolbarMenuItem"))
            {
                return false;
            }

            return ReadBool(ToolbarItemProto(item), "IsDry");
        }

        /// <summary>
        /// Asks the input manager to activate the controller only when it is not already active.
        /// </summary>
        private bool EnsureControllerActive(object controller)
        {
            return ReadBool(controller, "IsActive") || InvokeInputManager("ActivateNewController", controller);
        }

        /// <summary>
        /// The method is looked up on the input-manager interface type named in
        /// UnityInputManagerType, not only on the runtime class. Refresh runs at most once per call
        /// to find a missing input manager.
        /// </summary>
        private bool InvokeInputManager(string method, object controller)
        {
            if (m_inputManager == null)
            {
                Refresh();
            }

            return m_inputManager != null
                && ReflectionTools.TryInvokeAs(m_inputManager, UnityInputManagerType, method, out _, controller);
        }

        /// <summary>
        /// Searches newest first and needs an exact ordinal id match.
        /// </summary>
        private object FindMenu(string id)
        {
            for (int i = m_menuControllers.Count - 1; i >= 0; i--)
            {
                object controller = m_menuControllers[i];
                object category = ReflectionTools.GetMemberValue(controller, "m_category");
                if (string.Equals(ReflectionTools.GetProtoId(category), id, StringComparison.Ordinal))
                {
                    return controller;
                }
            }

            return null;
        }

        /// <summary>
        /// Compares only the last dot-separated segment of each controller's id,
        /// case-insensitively, newest first.
        /// </summary>
        private object FindMenuByKnownName(string name)
        {
            return m_menuControllers.AsEnumerable().Reverse()
                .FirstOrDefault(controller =>
                    CategoryMatches(ReflectionTools.GetProtoId(ReflectionTools.GetMemberValue(controller, "m_category")), name));
        }

        /// <summary>
        /// A field value may wrap the id in a Value member, and that wrapped value is preferred
        /// over the field value itself. Returns empty when no listed type has a matching field.
        /// </summary>
        private string GetToolbarCategoryId(string fieldName)
        {
            foreach (string typeName in s_toolbarCategoryTypeNames)
            {
                if (!m_categoryTypes.TryGetValue(typeName, out Type type))
                {
                    type = ReflectionTools.FindType(typeName);
                    m_categoryTypes[typeName] = type;
                }

                object value = ReflectionTools.GetStaticFieldValue(type, fieldName);
                if (value == null)
                {
                    continue;
                }

                object wrapped = ReflectionTools.GetMemberValue(value, "Value");
                string categoryId = Convert.ToString(wrapped ?? value) ?? string.Empty;
                if (!string.IsNullOrEmpty(categoryId))
                {
                    return categoryId;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Only a boxed int Order is used; any other value sorts as 100. This is narrower than
        /// ReadToolbarItemOrder, which converts other numeric types. OrderBy keeps capture order
        /// for ties.
        /// </summary>
        private List<object> FindToolbarItems(string label)
        {
            return m_toolbarItems.Where(item => string.Equals(ToolbarItemLabel(item), label, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item =>
                {
                    object order = ReflectionTools.GetMemberValue(item, "Order");
                    return order is int value ? value : 100;
                })
                .ToList();
        }

        /// <summary>
        /// Unwraps the Proto option through its Value member. A null or None Proto falls back to
        /// the m_propProto member.
        /// </summary>
        private static object ToolbarItemProto(object item)
        {
            object proto = ReflectionTools.GetMemberValue(item, "Proto");
            if (proto == null || ReflectionTools.IsOptionNone(proto))
            {
                return ReflectionTools.GetMemberValue(item, "m_propProto");
            }

            return ReflectionTools.GetMemberValue(proto, "Value") ?? proto;
        }

        /// <summary>
        /// Returns the first member text that UsefulText accepts. When none qualifies, the proto's
        /// Name is returned without that check, so the result can still be empty.
        /// </summary>
        private static string ToolbarItemLabel(object item)
        {
            foreach (string member in new[] { "Name", "DisplayName", "Title", "Label", "Text", "m_name", "m_displayName", "m_title", "m_label" })
            {
                string text = DisplayText(ReflectionTools.GetMemberValue(item, member));
                if (UsefulText(text, string.Empty))
                {
                    return text;
                }
            }

            return DisplayText(ReflectionTools.GetMemberValue(ToolbarItemProto(item), "Name"));
        }

        /// <summary>
        /// Looks for either marker spelling, case-insensitively, in the item's assembly name, the
        /// proto Mod object's assembly name and that object's full type name. Any one hit is
        /// enough.
        /// </summary>
        private static bool IsMorDecorItem(object item)
        {
            if (item == null)
            {
                return false;
            }

            string itemAssemblyName = item.GetType().Assembly.GetName().Name ?? string.Empty;
            object proto = ToolbarItemProto(item);
            object modValue = ReflectionTools.GetMemberValue(proto, "Mod");
            string modAssemblyName = modValue?.GetType().Assembly.GetName().Name ?? string.Empty;
            string modObjectType = modValue?.GetType().FullName ?? string.Empty;

            return Contains(itemAssemblyName, "Mor_Decor") || Contains(modAssemblyName, "Mor_Decor")
                || Contains(modObjectType, "Mor_Decor") || Contains(itemAssemblyName, "MorDecor")
                || Contains(modAssemblyName, "MorDecor") || Contains(modObjectType, "MorDecor");
        }

        /// <summary>
        /// A category entry may be a wrapper exposing CategoryProto or Category, or the category
        /// proto itself; each form is tried in that order.
        /// </summary>
        private static bool ToolbarItemHasCategory(object item, string categoryId)
        {
            if (item == null || string.IsNullOrEmpty(categoryId))
            {
                return false;
            }

            foreach (object entry in ReflectionTools.Enumerate(ReflectionTools.GetMemberValue(item, "Categories")))
            {
                object proto = ReflectionTools.GetMemberValue(entry, "CategoryProto")
                    ?? ReflectionTools.GetMemberValue(entry, "Category")
                    ?? entry;
                if (string.Equals(ReflectionTools.GetProtoId(proto), categoryId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Convert.ToInt32 also accepts other numeric types and numeric strings. A null value or a
        /// failed conversion gives 100.
        /// </summary>
        private static int ReadToolbarItemOrder(object item)
        {
            object value = ReflectionTools.GetMemberValue(item, "Order");
            if (value == null)
            {
                return 100;
            }
            try
            {
                return Convert.ToInt32(value);
            }
            catch
            {
                return 100;
            }
        }

        /// <summary>
        /// A missing placer reads as inactive, because ReadBool gives false for null.
        /// </summary>
        private static bool IsTreePlacerActive(object item)
        {
            object placer = ReflectionTools.GetMemberValue(item, "m_entityPlacer");
            return ReadBool(placer, "IsActive");
        }

        /// <summary>
        /// Reads only the top level of the category list; nested Subcategories are not collected.
        /// All categories are always kept, while other categories need at least one item that could
        /// unlock them.
        /// </summary>
        private static void CollectSubmenus(object values, List<SubmenuDescriptor> output, HashSet<string> seen)
        {
            foreach (object entry in ReflectionTools.Enumerate(values))
            {
                object proto = ReflectionTools.GetMemberValue(entry, "Category") ?? entry;
                string id = ReflectionTools.GetProtoId(proto);
                if (string.IsNullOrWhiteSpace(id) || !seen.Add(id))
                {
                    continue;
                }

                bool isAll = IsNativeAllCategory(entry, id);

                if (!isAll && !CanCategoryEverAppear(entry, proto))
                {
                    continue;
                }

                string label = CategoryLabel(entry, id, false, isAll);
                output.Add(new SubmenuDescriptor(id, label, isAll, IsVanillaOwned(proto)));
            }
        }

        private static bool CanCategoryEverAppear(object categoryData, object category)
        {
            // Some submenus have no unlock rows by design; others unlock by
            // difficulty, research or mods. Filter by the game's own dynamic
            // unlock methods instead of maintaining a list of category names.
            // Items without a CanUnlock method are checked through their
            // category entries with the submenu prototype.
            foreach (object toolbarItem in ReflectionTools.Enumerate(
                ReflectionTools.GetMemberValue(categoryData, "Items")))
            {
                // Hidden items never make a category appear.
                if (toolbarItem == null || ReadBool(toolbarItem, "IsHiddenInToolbar"))
                {
                    continue;
                }

                try
                {
                    if (ReflectionTools.TryInvoke(toolbarItem, "CanUnlock", out object result, category)
                        && result is bool canUnlock)
                    {
                        if (canUnlock)
                        {
                            return true;
                        }
                        // An explicit false from CanUnlock skips the item without using the
                        // category-entry fallback.
                        continue;
                    }
                }
                catch
                {
                    // Unexpected native shapes fall back below instead of
                    // hiding an otherwise loaded Mod group.
                }

                // Reached when CanUnlock is missing, returns no bool, or throws.
                if (ToolbarItemCanUnlockCategory(toolbarItem, category))
                {
                    return true;
                }
            }

            // A category with no items, or only hidden ones, is filtered out.
            return false;
        }

        /// <summary>
        /// Matches the same entry shapes as ToolbarItemHasCategory, but an entry flagged
        /// DoesNotUnlock does not count.
        /// </summary>
        private static bool ToolbarItemCanUnlockCategory(object item, object category)
        {
            string categoryId = ReflectionTools.GetProtoId(category);
            if (item == null || string.IsNullOrWhiteSpace(categoryId))
            {
                return false;
            }

            foreach (object entry in ReflectionTools.Enumerate(ReflectionTools.GetMemberValue(item, "Categories")))
            {
                object proto = ReflectionTools.GetMemberValue(entry, "CategoryProto")
                    ?? ReflectionTools.GetMemberValue(entry, "Category")
                    ?? entry;
                if (string.Equals(ReflectionTools.GetProtoId(proto), categoryId, StringComparison.Ordinal)
                    && !ReadBool(entry, "DoesNotUnlock"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Depth-first search in which each entry is checked before its Subcategories; the first
        /// match found wins.
        /// </summary>
        private static CategoryMatch FindCategory(object values, string targetId)
        {
            foreach (object entry in ReflectionTools.Enumerate(values))
            {
                object proto = ReflectionTools.GetMemberValue(entry, "Category") ?? entry;
                if (string.Equals(ReflectionTools.GetProtoId(proto), targetId, StringComparison.Ordinal))
                {
                    return new CategoryMatch(entry, proto);
                }

                CategoryMatch nested = FindCategory(ReflectionTools.GetMemberValue(entry, "Subcategories"), targetId);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        private static bool IsKnownVanillaMenu(string id)
        {
            return s_knownVanillaMenus.Any(known => CategoryMatches(id, known));
        }

        /// <summary>
        /// A proto without a Mod member counts as vanilla. Otherwise the Mod object's assembly name
        /// must start with Mafi, ignoring case.
        /// </summary>
        private static bool IsVanillaOwned(object proto)
        {
            object modValue = ReflectionTools.GetMemberValue(proto, "Mod");
            if (modValue == null)
            {
                return true;
            }

            string typeName = modValue.GetType().Assembly.GetName().Name ?? string.Empty;
            return typeName.StartsWith("Mafi", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: an id ending in ".fake_all" normalizes to fake_all and counts as the All
        /// category even without an IsAllCat flag.
        /// </summary>
        private static bool IsNativeAllCategory(object categoryData, string categoryId)
        {
            string normalized = Normalize(categoryId);
            return ReadBool(categoryData, "IsAllCat")
                || string.Equals(normalized, "fake_all", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the source and then its Category member against each display member in turn. When
        /// the source has no Category member, the same object is checked twice. The main flag only
        /// changes the FriendlyName fallback.
        /// </summary>
        private static string CategoryLabel(object source, string id, bool main, bool all)
        {
            if (all)
            {
                return "All";
            }

            object category = ReflectionTools.GetMemberValue(source, "Category") ?? source;
            foreach (object candidate in new[] { source, category })
            {
                foreach (string member in new[] { "DisplayName", "Title", "Name", "Label", "Text", "m_displayName", "m_title", "m_name", "m_label" })
                {
                    string text = DisplayText(ReflectionTools.GetMemberValue(candidate, member));
                    if (UsefulText(text, id))
                    {
                        return text;
                    }
                }
            }

            return FriendlyName(id, main);
        }

        private static string DisplayText(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (value is string text)
            {
                return text.Trim();
            }

            // Localized text objects wrap the rendered value in one of these members.
            foreach (string member in new[] { "Value", "Text", "Raw", "Original" })
            {
                if (ReflectionTools.GetMemberValue(value, member) is string memberText && !string.IsNullOrWhiteSpace(memberText))
                {
                    return memberText.Trim();
                }
            }

            // Falls back to the object's ToString, which UsefulText later rejects when it looks
            // like a type name.
            return (Convert.ToString(value) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Rejects blank text, text that looks like a Mafi type or category type name, and text
        /// identical to the raw id.
        /// </summary>
        private static bool UsefulText(string text, string id)
        {
            return !string.IsNullOrWhiteSpace(text)
                && !Contains(text, "Mafi.")
                && !Contains(text, "ToolbarCategory")
                && !string.Equals(text, id, StringComparison.Ordinal);
        }

        /// <summary>
        /// Known vanilla menus get fixed display names, a few of them renamed. Any other id uses
        /// the trimmed fallback, or FriendlyName when the fallback is blank.
        /// </summary>
        public static string PrettyMenuName(string id, string fallback)
        {
            foreach (string known in s_knownVanillaMenus)
            {
                if (CategoryMatches(id, known))
                {
                    switch (known)
                    {
                        case "MachinesFood": return "Food";
                        case "CargoShips": return "Cargo Docks";
                        case "Transport": return "Transports";
                        case "Surfaces": return "Surface";
                        default: return known;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback.Trim();
            }

            return FriendlyName(id, true);
        }

        public static string PrettySubmenuName(string id, string fallback, bool all)
        {
            if (all)
            {
                return "All";
            }

            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback.Trim();
            }

            return FriendlyName(id, false);
        }

        /// <summary>
        /// Example: main false, id "Cat.Transport_BeltsFlat". Normalize gives Transport_BeltsFlat,
        /// the last underscore leaves BeltsFlat, and a space before F gives "Belts Flat". With main
        /// true, the underscore becomes a space instead: "Transport Belts Flat".
        /// </summary>
        private static string FriendlyName(string id, bool main)
        {
            string value = Normalize(id);
            if (!main)
            {
                int split = value.LastIndexOf('_');
                if (split >= 0 && split < value.Length - 1)
                {
                    value = value.Substring(split + 1);
                }
            }

            StringBuilder result = new StringBuilder(value.Length + 8);
            for (int i = 0; i < value.Length; i++)
            {
                char current = value[i];
                char previous = i > 0 ? value[i - 1] : '\0';
                if (current == '_')
                {
                    result.Append(' ');
                    continue;
                }

                // A space goes before an uppercase letter that follows a lowercase letter or
                // digit, so runs of capitals such as "ABC" stay together.
                if (i > 0 && char.IsUpper(current) && char.IsLetterOrDigit(previous)
                    && !char.IsUpper(previous) && previous != ' ')
                {
                    result.Append(' ');
                }

                result.Append(current);
            }

            return result.ToString().Trim();
        }

        /// <summary>
        /// Keeps the text after the last dot. A trailing dot, as in "a.b.", leaves the whole text,
        /// only trimmed.
        /// </summary>
        private static string Normalize(string value)
        {
            string text = value ?? string.Empty;
            int split = text.LastIndexOf('.');
            return (split >= 0 && split < text.Length - 1 ? text.Substring(split + 1) : text).Trim();
        }

        private static bool CategoryMatches(string id, string expected)
        {
            return string.Equals(Normalize(id), expected, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Contains(string text, string value)
        {
            return (text ?? string.Empty).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only a boxed true counts. A null instance, a missing member or a non-bool value reads as
        /// false.
        /// </summary>
        private static bool ReadBool(object instance, string member)
        {
            object value = ReflectionTools.GetMemberValue(instance, member);
            return value is true;
        }

        /// <summary>
        /// Uses reference equality on object, so equal but distinct objects are both kept. Null is
        /// never added.
        /// </summary>
        private static void AddUnique(List<object> list, object value)
        {
            if (value != null && !list.Any(existing => existing == value))
            {
                list.Add(value);
            }
        }

        /// <summary>
        /// Data is the category entry whose IsVisible is checked, and Category is the proto passed
        /// to OnCategoryClick.
        /// </summary>
        private sealed class CategoryMatch
        {
            public CategoryMatch(object data, object category)
            {
                Data = data;
                Category = category;
            }

            public object Data { get; }
            public object Category { get; }
        }
    }
}
