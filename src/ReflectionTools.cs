/*
 * Reflection helpers that read and reset members, invoke methods and enumerate collections on
 * objects whose types are only known by name. Lookups walk the base-type chain by hand with
 * declared-only flags, so private members of base classes are reachable. When nothing matches,
 * most methods return null, false or an empty result instead of throwing, though exceptions from
 * invoked methods and from field access still propagate. GetProtoId, IsOptionNone and
 * SettingsWindowState build on GetMemberValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NekLite;

internal static class ReflectionTools
{
    /// <summary>
    /// Public and non-public instance members; combined with DeclaredOnly where lookups climb the
    /// hierarchy one level at a time.
    /// </summary>
    private const BindingFlags InstanceFlags =
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    private const BindingFlags StaticFlags =
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

    /// <summary>
    /// Scans loaded assemblies in the order GetAssemblies lists them and returns the first match,
    /// so a full name defined in two assemblies resolves to whichever is listed first; null when
    /// none has it.
    /// </summary>
    public static Type? FindType(string fullName)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type? type = assembly.GetType(fullName, throwOnError: false);
            if (type is not null)
            {
                return type;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks each level from the runtime type upward, declared fields before declared
    /// parameterless properties, so a derived field hides a same-named base property. Null
    /// instance, empty name or no match gives null, and so does a matching field that holds null.
    /// </summary>
    public static object? GetMemberValue(object? instance, string name)
    {
        if (instance is null || string.IsNullOrEmpty(name))
        {
            return null;
        }

        for (Type? type = instance.GetType(); type is not null; type = type.BaseType)
        {
            FieldInfo? field = type.GetField(
                name,
                InstanceFlags | BindingFlags.DeclaredOnly);
            if (field is not null)
            {
                return field.GetValue(instance);
            }

            // Indexers are excluded, so a name such as Item only matches a plain property.
            PropertyInfo? property = type.GetProperties(
                    InstanceFlags | BindingFlags.DeclaredOnly)
                .FirstOrDefault(candidate => string.Equals(
                    candidate.Name,
                    name,
                    StringComparison.Ordinal)
                    && candidate.GetIndexParameters().Length == 0);
            if (property is not null)
            {
                // A throwing getter is reported as null, indistinguishable from a property that
                // returns null.
                try { return property.GetValue(instance); }
                catch { return null; }
            }
        }

        return null;
    }

    /// <summary>
    /// Without FlattenHierarchy GetField does not see inherited statics, so the loop climbs the
    /// base types itself; a null type or no match returns null.
    /// </summary>
    public static object? GetStaticFieldValue(Type? type, string name)
    {
        while (type is not null)
        {
            FieldInfo? field = type.GetField(
                name,
                StaticFlags);
            if (field is not null)
            {
                return field.GetValue(null);
            }

            type = type.BaseType;
        }

        return null;
    }

    /// <summary>
    /// Sets the first field with this name in the type chain to its default: a zeroed instance for
    /// value types (0 for int, false for bool) and null for references. Properties are not touched,
    /// so a name that only matches a property returns false.
    /// </summary>
    public static bool TryResetMemberValue(object? instance, string name)
    {
        if (instance is null || string.IsNullOrEmpty(name))
        {
            return false;
        }

        for (Type? type = instance.GetType(); type is not null; type = type.BaseType)
        {
            FieldInfo? field = type.GetField(
                name,
                InstanceFlags | BindingFlags.DeclaredOnly);
            if (field is not null)
            {
                object? defaultValue = field.FieldType.IsValueType
                    ? Activator.CreateInstance(field.FieldType)
                    : null;
                field.SetValue(instance, defaultValue);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// False means nothing was invoked: the instance is null or no overload fits the arguments.
    /// True means a method ran, with its return value in result (null for void); exceptions from
    /// the target surface wrapped by MethodInfo.Invoke.
    /// </summary>
    public static bool TryInvoke(
        object? instance,
        string methodName,
        out object? result,
        params object?[] args)
    {
        result = null;
        if (instance is null)
        {
            return false;
        }

        MethodInfo? method = FindCompatibleMethod(
            instance.GetType(),
            methodName,
            args);
        if (method is null)
        {
            return false;
        }

        result = method.Invoke(instance, args);
        return true;
    }

    /// <summary>
    /// Searches methods on the type found by FindType rather than on the runtime type, and only
    /// after confirming the instance is of that type; false when the type is not loaded, does not
    /// match, or has no fitting method.
    /// </summary>
    public static bool TryInvokeAs(
        object? instance,
        string declaringTypeName,
        string methodName,
        out object? result,
        params object?[] args)
    {
        result = null;
        if (instance is null)
        {
            return false;
        }

        Type? declaringType = FindType(declaringTypeName);
        if (declaringType is null || !declaringType.IsInstanceOfType(instance))
        {
            return false;
        }

        MethodInfo? method = FindCompatibleMethod(
            declaringType,
            methodName,
            args);
        if (method is null)
        {
            return false;
        }

        result = method.Invoke(instance, args);
        return true;
    }

    /// <summary>
    /// Returns the first same-named method, in GetMethods order, whose parameter count equals the
    /// argument count and whose every parameter accepts its argument. No overload ranking is done:
    /// with Foo(object) and Foo(string) and the argument "x", whichever GetMethods lists first
    /// wins. Optional and params parameters are not expanded.
    /// </summary>
    private static MethodInfo? FindCompatibleMethod(
        Type type,
        string name,
        object?[] args)
    {
        // A null args array is treated as zero arguments.
        object?[] safeArgs = args ?? Array.Empty<object?>();
        foreach (MethodInfo method in type.GetMethods(InstanceFlags))
        {
            if (!string.Equals(method.Name, name, StringComparison.Ordinal))
            {
                continue;
            }

            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != safeArgs.Length)
            {
                continue;
            }

            bool compatible = true;
            for (int index = 0; index < parameters.Length; index++)
            {
                object? arg = safeArgs[index];
                if (arg is null)
                {
                    // A null argument fits any reference parameter or Nullable<T>, but no other
                    // value type.
                    compatible = !parameters[index].ParameterType.IsValueType
                        || Nullable.GetUnderlyingType(parameters[index].ParameterType) is not null;
                }
                else
                {
                    // Exact instance test with no numeric widening: a boxed int 5 fits int or
                    // object parameters but not long.
                    compatible = parameters[index].ParameterType.IsInstanceOfType(arg);
                }

                if (!compatible)
                {
                    break;
                }
            }

            if (compatible)
            {
                return method;
            }
        }

        return null;
    }

    /// <summary>
    /// Copies a reflected collection into a list. Null and strings give an empty list, so a string
    /// is never split into chars. IEnumerable values are iterated directly; otherwise a readable
    /// Count or Length plus an integer indexer are read for indices 0 to Count-1. On any exception
    /// it logs and returns the items collected so far.
    /// </summary>
    public static IEnumerable<object?> Enumerate(object? value)
    {
        List<object?> results = new();
        if (value is null || value is string)
        {
            return results;
        }

        try
        {
            if (value is IEnumerable enumerable)
            {
                foreach (object? item in enumerable)
                {
                    results.Add(item);
                }

                return results;
            }

            Type type = value.GetType();
            PropertyInfo? countProperty = FindReadableProperty(type, "Count", 0)
                ?? FindReadableProperty(type, "Length", 0);
            PropertyInfo? indexer = FindIntegerIndexer(type);
            if (countProperty is null || indexer is null)
            {
                return results;
            }

            // Convert.ToInt32 accepts any numeric count type, and each index is converted to the
            // indexer's key type, e.g. 3 becomes 3L for a long-keyed indexer.
            int count = Convert.ToInt32(countProperty.GetValue(value));
            Type indexType = indexer.GetIndexParameters()[0].ParameterType;
            for (int index = 0; index < count; index++)
            {
                object? indexValue = Convert.ChangeType(index, indexType);
                results.Add(indexer.GetValue(value, new[] { indexValue }));
            }
        }
        catch (Exception exception)
        {
            ModLog.Exception(exception, "Could not enumerate a reflected toolbar collection.");
        }

        return results;
    }

    /// <summary>
    /// Checks declared properties one level at a time from the type upward, so the most derived
    /// readable match with the requested number of index parameters wins.
    /// </summary>
    private static PropertyInfo? FindReadableProperty(
        Type type,
        string name,
        int indexParameterCount)
    {
        while (type is not null)
        {
            PropertyInfo? property = type.GetProperties(
                    InstanceFlags | BindingFlags.DeclaredOnly)
                .FirstOrDefault(candidate => candidate.Name == name
                    && candidate.CanRead
                    && candidate.GetIndexParameters().Length == indexParameterCount);
            if (property is not null)
            {
                return property;
            }

            type = type.BaseType!;
        }

        return null;
    }

    /// <summary>
    /// At each level prefers an int-keyed Item indexer, then any other key type accepted by
    /// IsIntegerType, before moving to the base type.
    /// </summary>
    private static PropertyInfo? FindIntegerIndexer(Type type)
    {
        while (type is not null)
        {
            PropertyInfo? indexer = type.GetProperties(
                    InstanceFlags | BindingFlags.DeclaredOnly)
                .FirstOrDefault(candidate =>
                {
                    ParameterInfo[] parameters = candidate.GetIndexParameters();
                    return candidate.Name == "Item"
                        && candidate.CanRead
                        && parameters.Length == 1
                        && parameters[0].ParameterType == typeof(int);
                });
            if (indexer is not null)
            {
                return indexer;
            }

            indexer = type.GetProperties(
                    InstanceFlags | BindingFlags.DeclaredOnly)
                .FirstOrDefault(candidate =>
                {
                    ParameterInfo[] parameters = candidate.GetIndexParameters();
                    return candidate.Name == "Item"
                        && candidate.CanRead
                        && parameters.Length == 1
                        && IsIntegerType(parameters[0].ParameterType);
                });
            if (indexer is not null)
            {
                return indexer;
            }

            type = type.BaseType!;
        }

        return null;
    }

    private static bool IsIntegerType(Type type)
    {
        return type == typeof(byte) || type == typeof(sbyte)
            || type == typeof(short) || type == typeof(ushort)
            || type == typeof(int) || type == typeof(uint)
            || type == typeof(long) || type == typeof(ulong);
    }

    /// <summary>
    /// Unwraps up to two levels: member Id (or the proto itself), then its Value (or the id
    /// itself), then converts to string. A proto whose Id has Value "X" gives "X"; an object with
    /// neither member gives its own string form; null gives empty.
    /// </summary>
    public static string GetProtoId(object? proto)
    {
        if (proto is null)
        {
            return string.Empty;
        }

        object? id = GetMemberValue(proto, "Id") ?? proto;
        object? value = GetMemberValue(id, "Value") ?? id;
        return Convert.ToString(value) ?? string.Empty;
    }

    /// <summary>
    /// Null counts as none. A bool HasValue decides first (none when false); otherwise a bool
    /// IsNone is used; when neither exists as a bool, the option is treated as having a value.
    /// </summary>
    public static bool IsOptionNone(object? option)
    {
        if (option is null)
        {
            return true;
        }

        object? hasValue = GetMemberValue(option, "HasValue");
        if (hasValue is bool typedHasValue)
        {
            return !typedHasValue;
        }

        object? isNone = GetMemberValue(option, "IsNone");
        return isNone is bool typedIsNone && typedIsNone;
    }

    /// <summary>
    /// Compares full names rather than Type identity, so a same-named type from any assembly
    /// matches; interfaces are not checked and a null instance returns false.
    /// </summary>
    public static bool IsTypeOrBaseType(object? instance, string fullName)
    {
        for (Type? type = instance?.GetType(); type is not null; type = type.BaseType)
        {
            if (string.Equals(type.FullName, fullName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
