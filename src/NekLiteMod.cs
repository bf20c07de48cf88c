/*
 * Mod entry point that builds one ToolbarRegistry, attaches it to the resolver, installs Harmony
 * patches through ToolbarCapturePatches and starts LiteRuntime during Initialize. EarlyInit and
 * Initialize both create the registry lazily, so either can run first. Dispose stops the runtime
 * pieces, clears static window and search state, and removes the patches; prototype, dependency
 * and config-migration hooks are empty.
 */
using System;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;

namespace NekLite;

/// <summary>
/// Mod entry point.
/// </summary>
public sealed class NekLiteMod : IMod, IDisposable
{
    private ToolbarRegistry? m_registry;
    private Harmony? m_harmony;
    private bool m_initialized;

    public NekLiteMod(ModManifest manifest)
    {
        Manifest = manifest
            ?? throw new ArgumentNullException(nameof(manifest));
        ModConfig = Option<IConfig>.None;
        JsonConfig = new ModJsonConfig(this);
        ModLog.Info($"Constructed v{Manifest.Version}.");
    }

    public ModManifest Manifest { get; }
    public bool IsUiOnly => true;
    public Option<IConfig> ModConfig { get; }
    public ModJsonConfig JsonConfig { get; }

    public void RegisterPrototypes(ProtoRegistrator registrator)
    {
    }

    public void RegisterDependencies(
        DependencyResolverBuilder depBuilder,
        ProtosDb protosDb,
        bool gameWasLoaded)
    {
    }

    public void EarlyInit(DependencyResolver resolver)
    {
        // ??= keeps a single registry across both init calls, while Attach still runs each time
        // with the current resolver.
        m_registry ??= new ToolbarRegistry();
        m_registry.Attach(resolver);
        // Patches are applied only once; a repeated EarlyInit reuses the existing Harmony
        // instance.
        m_harmony ??= ToolbarCapturePatches.Apply(m_registry);
    }

    public void Initialize(DependencyResolver resolver, bool gameWasLoaded)
    {
        m_registry ??= new ToolbarRegistry();
        m_registry.Attach(resolver);
        m_registry.Refresh();
        ControlsMigration.Initialize(resolver);
        LiteRuntime.Start(m_registry);
        m_initialized = true;
        ModLog.Info("Initialized. Waiting for the toolbar before registering blank shortcuts.");
    }

    public void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues)
    {
    }

    public void Dispose()
    {
        LiteRuntime.Stop();
        ControlsMigration.Shutdown();
        SettingsWindowState.Reset();
        ToolbarSearchState.Reset();
        if (m_harmony is not null)
        {
            // Unpatches by ModConstants.HarmonyId and drops the reference, so a later EarlyInit
            // would patch again.
            m_harmony.UnpatchAll(ModConstants.HarmonyId);
            m_harmony = null;
        }

        m_registry = null;
        // The Disposed message is logged only once Initialize has completed.
        if (m_initialized)
        {
            ModLog.Info("Disposed.");
        }
    }
}
