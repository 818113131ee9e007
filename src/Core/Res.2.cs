using System.IO;

namespace LanlaNia.Core;

// Fonts as embedded resources in the dll – no extra loose files to copy.
public static class Res {
	private static readonly System.Reflection.Assembly Asm = typeof(Res).Assembly;

	public static byte[] Bytes(string name) {
		using Stream? s = Asm.GetManifestResourceStream(name);
		// Null when no resource carries that name; callers test for it before use.
		if (s is null) return null!;
		var b = new byte[s.Length];
		// Stream.Read may return fewer bytes than asked, so the loop keeps reading until the whole
		// array is filled.
		for (var n = 0; n < b.Length;) n += s.Read(b, n, b.Length - n);
		return b;
	}

	// Written into the cache folder when missing or when its size differs from the embedded copy.
	public static string FontPath(string file) {
		var dir = Path.Combine(BepInEx.Paths.CachePath, "LanlaNia");
		var p   = Path.Combine(dir, file);
		var b   = Bytes("LanlaNia.Fonts." + file);
		if (b is null) return null!;
		// Only the size is compared, so an embedded font changed without changing its length is
		// not rewritten.
		if (!File.Exists(p) || new FileInfo(p).Length != b.Length) {
			Directory.CreateDirectory(dir);
			File.WriteAllBytes(p, b);
		}
		return p;
	}
}
