using System;
using System.Collections.Generic;
using System.Reflection;

namespace LanlaNia.Core;

/// <summary>
/// Finds types in other mods' assemblies, cached by name. A name that isn't
/// loaded is re-asked each time — the mod might not be installed, or might load later.
/// </summary>
public static class TypeLookup
{
    /// <summary>
    /// Holds only successful lookups, so a miss is searched again on the next call.
    /// </summary>
    private static readonly Dictionary<string, Type> Found = new Dictionary<string, Type>(64);

    public static Type Find(string name)
    {
        if (Found.TryGetValue(name, out Type t)) return t;
        Type r = null;
        // Type.GetType without an assembly-qualified name checks only the calling assembly and
        // mscorlib, so other mods need the assembly scan below.
        try { r = Type.GetType(name, false); } catch (Exception) { }
        if (r == null)
        {
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length && r == null; i++)
            {
                try { r = asms[i].GetType(name, false); } catch (Exception) { }
            }
        }
        // A miss is left uncached so that a mod loading later is still found.
        if (r != null) Found[name] = r;
        return r;
    }
}
