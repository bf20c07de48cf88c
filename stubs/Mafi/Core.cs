// Stand-in for the game's core assembly (plain stand-in for the host program): log, options, the dependency
// resolver, prototypes and the mod API that the game loads mods through.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections;
using Mafi.Core.Prototypes;

namespace Mafi
{
    /// <summary>The game's log, written to the console.</summary>
    public static class Log
    {
        private static readonly HashSet<string> s_warned = new();

        public static void Info(string message) => Console.WriteLine(message);

        public static void WarningOnce(string message)
        {
            if (s_warned.Add(message)) { Console.WriteLine("WARNING: " + message); }
        }

        public static void Exception(Exception exception, string message) =>
            Console.WriteLine("EXCEPTION: " + message + " " + exception.GetType().Name + ": " + exception.Message);
    }

    public readonly struct Option<T> where T : class
    {
        private readonly T? m_value;

        private Option(T? value) => m_value = value;

        public static Option<T> None => default;

        public static Option<T> Some(T value) => new(value ?? throw new ArgumentNullException(nameof(value)));

        public bool HasValue => m_value is not null;

        public T Value => m_value ?? throw new InvalidOperationException("The option has no value.");
    }

    public readonly struct VersionSlim
    {
        public VersionSlim(int major, int minor, int patch)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
        }

        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }

        public override string ToString() => $"{Major}.{Minor}.{Patch}";
    }

    /// <summary>Holds the instances the game has created and hands them to whoever resolves a type.</summary>
    public sealed class DependencyResolver
    {
        private readonly List<object> m_instances = new();

        public IEnumerable<object> AllResolvedInstances => m_instances.ToArray();

        public void Register(object instance) => m_instances.Add(instance);

        public T Resolve<T>() where T : class =>
            m_instances.OfType<T>().FirstOrDefault() ?? throw new InvalidOperationException($"No {typeof(T).Name} is registered.");
    }

    /// <summary>Where mods add their own services; this mod adds none, so it holds nothing.</summary>
    public sealed class DependencyResolverBuilder
    {
    }
}

namespace Mafi.Collections
{
    public sealed class Dict<TKey, TValue> : Dictionary<TKey, TValue> where TKey : notnull
    {
    }
}

namespace Mafi.Core.Prototypes
{
    public class Proto
    {
        public Proto(string id, string name)
        {
            Id = new ID(id);
            Name = name;
        }

        public ID Id { get; }
        public string Name { get; }
        /// <summary>The mod that added the proto; none for the game's own protos.</summary>
        public object? Mod { get; set; }

        public override string ToString() => Id.Value;

        public readonly struct ID
        {
            public ID(string value) => Value = value;

            public string Value { get; }

            public override string ToString() => Value;
        }
    }

    public sealed class ToolbarCategoryProto : Proto
    {
        public ToolbarCategoryProto(string id, string name) : base(id, name)
        {
        }
    }

    public sealed class TreeProto : Proto
    {
        public TreeProto(string id, string name, bool isDry) : base(id, name) => IsDry = isDry;

        public bool IsDry { get; }
    }

    /// <summary>The prototype database handed to mods; this mod registers no protos, so it holds nothing.</summary>
    public sealed class ProtosDb
    {
    }

    public sealed class ProtoRegistrator
    {
        public ProtoRegistrator(ProtosDb db) => PrototypesDb = db;

        public ProtosDb PrototypesDb { get; }
    }
}

namespace Mafi.Core.Mods
{
    public interface IConfig
    {
    }

    public sealed class ModManifest
    {
        public ModManifest(string id, VersionSlim version)
        {
            Id = id;
            Version = version;
        }

        public string Id { get; }
        public VersionSlim Version { get; }
    }

    public sealed class ModJsonConfig
    {
        public ModJsonConfig(IMod mod) => Mod = mod;

        public IMod Mod { get; }
    }

    /// <summary>What the game calls on a mod, in the order GameHost.Load calls it.</summary>
    public interface IMod
    {
        ModManifest Manifest { get; }
        bool IsUiOnly { get; }
        Option<IConfig> ModConfig { get; }
        ModJsonConfig JsonConfig { get; }
        void RegisterPrototypes(ProtoRegistrator registrator);
        void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);
        void EarlyInit(DependencyResolver resolver);
        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
        void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues);
    }
}
