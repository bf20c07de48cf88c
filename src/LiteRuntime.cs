/*
 * Keeps one hidden GameObject that survives scene loads. Its RuntimeBehaviour waits for the
 * toolbar menus to stop changing, builds and registers the catalog, and then dispatches shortcuts
 * each frame. Start creates the object the first time and reconfigures it on later calls. Stop
 * destroys it, and OnDestroy then disposes the Dispatcher.
 */
using System.Linq;
using UnityEngine;

namespace NekLite;

internal static class LiteRuntime
{
    private static GameObject? s_gameObject;
    private static RuntimeBehaviour? s_behaviour;

    public static void Start(ToolbarRegistry registry)
    {
        // A later Start keeps the existing behaviour but restarts discovery with the new registry.
        if (s_behaviour != null) { s_behaviour.Configure(registry); return; }
        s_gameObject = new GameObject("NEKLite.Runtime");
        s_gameObject.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(s_gameObject);
        s_behaviour = s_gameObject.AddComponent<RuntimeBehaviour>();
        s_behaviour.Configure(registry);
    }

    public static void Stop()
    {
        // Destroy takes effect at the end of the frame; the static references are cleared at once,
        // so a Start in the same frame creates a new object.
        if (s_gameObject != null) { Object.Destroy(s_gameObject); }
        s_behaviour = null;
        s_gameObject = null;
    }
}

internal sealed class RuntimeBehaviour : MonoBehaviour
{
    private ToolbarRegistry? m_registry;
    private Dispatcher? m_dispatcher;
    private float m_nextDiscovery;
    private float m_registerAfter;
    /// <summary>
    /// Number of discovery passes in a row that produced the same signature.
    /// </summary>
    private int m_stablePasses;
    private bool m_catalogReady;
    private string m_signature = string.Empty;

    public void Configure(ToolbarRegistry registry)
    {
        m_registry = registry;
        m_dispatcher ??= new Dispatcher();
        m_dispatcher.Invalidate();
        m_catalogReady = false;
        m_signature = string.Empty;
        m_stablePasses = 0;
        m_nextDiscovery = 0f;
        // Discovery starts on the next Update, but registration cannot happen until four seconds
        // from now.
        m_registerAfter = Time.unscaledTime + 4f;
    }

    private void Update()
    {
        if (m_registry is null || m_dispatcher is null) { return; }
        if (!m_catalogReady && Time.unscaledTime >= m_nextDiscovery)
        {
            // Discovery runs at most once per second until the catalog is ready.
            m_nextDiscovery = Time.unscaledTime + 1.0f;
            DiscoverAndRegister();
        }
        // The migration check runs every frame, even while discovery is still pending. Dispatch waits
        // for this session's catalog: until then the catalog holds the previous session's actions.
        ControlsMigration.Tick();
        if (m_catalogReady) { m_dispatcher.Tick(); }
    }

    private void DiscoverAndRegister()
    {
        m_registry!.Refresh();
        var menus = m_registry.DiscoverMenus();
        if (menus.Count == 0)
        {
            // Major cursor/menu surfaces are created lazily. Reset the stability
            // counter so an early, empty reflection sample cannot permanently
            // withhold submenus.
            m_signature = string.Empty;
            m_stablePasses = 0;
            return;
        }
        // True if any loaded assembly name contains either spelling, ignoring case.
        bool morDecorAssemblyLoaded = System.AppDomain.CurrentDomain.GetAssemblies()
            .Any((assembly) => (assembly.GetName().Name ?? string.Empty).IndexOf("Mor_Decor", System.StringComparison.OrdinalIgnoreCase) >= 0
                || (assembly.GetName().Name ?? string.Empty).IndexOf("MorDecor", System.StringComparison.OrdinalIgnoreCase) >= 0);
        bool morDecorToolsAvailable = m_registry.HasMorDecorTools();
        // Returning here does not touch the stability counter, so counting picks up again once the
        // tools appear.
        if (morDecorAssemblyLoaded && !morDecorToolsAvailable)
        {
            // Mor_Decor tools can appear in the tools registry after the
            // assembly is loaded. Registering in that gap would produce an
            // overly small catalog, so wait until the tools are available.
            return;
        }
        // The signature covers menu ids, their submenu ids with a vanilla or mod marker, the tool
        // availability flag and the curated tool signature; any change restarts the count at 1.
        string primarySignature = string.Join("|", menus.Select((menu) => menu.Id + ":" + string.Join(",",
            menu.Submenus.Select((submenu) => submenu.Id + (submenu.IsVanilla ? ":v" : ":m")))));
        string toolSignature = BindingCatalog.GetCuratedToolSignature(m_registry, menus);
        string signature = primarySignature + "|mor:" + morDecorToolsAvailable + "|tools:" + toolSignature;
        if (string.Equals(signature, m_signature, System.StringComparison.Ordinal)) { m_stablePasses++; }
        else { m_signature = signature; m_stablePasses = 1; }
        // Example: Configure at t=0 with an unchanged signature gives counts 1 to 4 at t=0 to 3,
        // all before the four-second limit, so the pass near t=4 registers.
        if (Time.unscaledTime < m_registerAfter || m_stablePasses < 3) { return; }
        // If Build returns false, the catalog stays not ready and the next pass, a second later,
        // tries again.
        if (BindingCatalog.Build(m_registry, menus, true))
        {
            FrameworkRegistrar.Register();
            m_dispatcher!.Invalidate();
            m_catalogReady = true;
            ModLog.Info("Bound shortcut actions to the active gameplay scene.");
        }
    }

    private void OnDestroy()
    {
        // Disposing removes the dispatcher from the framework's RegistryChanged event.
        m_dispatcher?.Dispose();
        m_dispatcher = null;
        m_registry = null;
    }
}
