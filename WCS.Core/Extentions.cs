/*
 * Attaches lazily created companion objects to existing ones: a PLC per PLCInfo, a WorldEx per
 * World, and a DataBlock per DBInfo within each World. Each companion is built by reflection with
 * the source object as its single constructor argument, and it is cached in static dictionaries
 * for the life of the process. Locked List appends and an enum-to-description helper sit
 * alongside.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace WCS.Core;

public static class Extentions
{
    static ConcurrentDictionary<object, object> ExObjs = new ConcurrentDictionary<object, object>();
    public static T GetEx<T>(object entity)
    {
        // Locking the entity itself makes the check and the creation one step, so concurrent
        // callers for the same entity get a single instance.
        lock (entity)
        {
            if (!ExObjs.ContainsKey(entity))
            {
                var o = Activator.CreateInstance(typeof(T), entity);
                ExObjs[entity] = o;
            }
            return (T)ExObjs[entity];
        }
    }

    public static PLC Ex(this PLCInfo source) => GetEx<PLC>(source);
    static ConcurrentDictionary<World, ConcurrentDictionary<object, object>> ExObjsOfWorld = new();


    /// <summary>
    /// Caches per world, so the same DBInfo yields a different DataBlock in each World.
    /// </summary>
    private static T GetExOfWorld<T>(this object source, World world)
    {
        if (!ExObjsOfWorld.TryGetValue(world, out var objs))
        {
            objs = new ConcurrentDictionary<object, object>();
            ExObjsOfWorld[world] = objs;
        }
        if (!objs.TryGetValue(source, out var obj))
        {
            obj = Activator.CreateInstance(typeof(T), source);
            objs[source] = obj;
        }
        return (T)obj;
    }
    public static DataBlock Ex(this DBInfo source, World world) => source.GetExOfWorld<DataBlock>(world);

    public static DataBlock[] GetDataBlocks(this World source)
    {
        // Only DataBlocks already created through Ex(world) for this world are returned; an
        // unknown world gives an empty array.
        ExObjsOfWorld.TryGetValue(source, out var ret);
        if (ret == null) return Array.Empty<DataBlock>();
        return ret.Values.OfType<DataBlock>().ToArray();
    }
    public static WorldEx Ex(this World source) => GetEx<WorldEx>(source);


    public static void AddSafe<T>(this List<T> source, T item)
    {
        // Appends lock the list itself, so they only exclude other code that locks the same list.
        lock (source)
        {
            source.Add(item);
        }
    }
    public static void AddSafe<T>(this List<T> source, IEnumerable<T> item)
    {
        lock (source)
        {
            source.AddRange(item);
        }
    }


    /// <summary>
    /// Falls back to the enum name when the field has no DescriptionAttribute, and to the value
    /// text when the value has no field of its own, such as a combination of flags.
    /// </summary>
    public static string Description<T>(this T source) where T : struct, Enum
    {
        var name = Enum.GetName<T>(source);
        if (name == null) return source.ToString();
        var field = source.GetType().GetField(name);
        var attr = field.GetCustomAttribute<DescriptionAttribute>();

        if (attr == null) return source.ToString();
        return attr.Description;
    }
}
