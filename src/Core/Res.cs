/*
 * Loads embedded resources as byte arrays and copies embedded font files into a LanlaNia folder in
 * the BepInEx cache, so they can be opened by path.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace LanlaNia.Core;

public static class Res
{
    private static readonly Assembly Asm = typeof(Res).Assembly;

    public static byte[] Bytes(string name)
    {
        using var s = Asm.GetManifestResourceStream(name);
        if (s == null) return null;
        var b = new byte[s.Length];
        // A single Read call may return fewer bytes than asked, so this keeps reading until the
        // buffer is full.
        for (int n = 0; n < b.Length;) n += s.Read(b, n, b.Length - n);
        return b;
    }

    public static string FontPath(string file)
    {
        var dir = Path.Combine(BepInEx.Paths.CachePath, "LanlaNia");
        var path = Path.Combine(dir, file);
        var data = Bytes("LanlaNia.Fonts." + file);
        if (data == null) return null;
        // The file is rewritten only when it is missing or its length differs from the embedded
        // copy, so a changed file of the same size is kept.
        if (!File.Exists(path) || new FileInfo(path).Length != data.Length)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, data);
        }
        return path;
    }
}
