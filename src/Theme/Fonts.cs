using System.Collections.Generic;
using LanlaNia.Core;
using TMPro;
using UnityEngine;

namespace LanlaNia.Theme
{
    // The mod's faces, made from the font files embedded as "LanlaNia.Fonts.<file>" (Res.FontPath
    // writes them to the cache folder). The game's font they are made from is their fallback, and
    // every game font a label is moved off is adopted as one too, so no glyph goes missing.
    public static class Fonts
    {
        public static TMP_FontAsset Regular, Medium, SemiBold, Bold, Italic, Forum;

        /// <summary>Made already at the main menu, before the first HUD.</summary>
        public static bool Early { get; private set; }

        public static bool Ready => Regular != null;

        /// <summary>Makes the faces now, at the main menu, from the game's menu font.</summary>
        public static void Create(TMP_FontAsset baseFont)
        {
            Make(baseFont);
            Early = true;
        }

        /// <summary>Makes the faces for the HUD unless they exist already.</summary>
        public static void Load(TMP_FontAsset baseFont)
        {
            if (!Ready) Make(baseFont);
        }

        /// <summary>A font a label is moved off stays in reach as a fallback of every face.</summary>
        public static void Adopt(TMP_FontAsset replaced)
        {
            if (!replaced || !Ready || Own(replaced) || !Adopted.Add(replaced)) return;
            foreach (TMP_FontAsset f in All())
            {
                if (f.fallbackFontAssetTable == null) f.fallbackFontAssetTable = new List<TMP_FontAsset>();
                if (!f.fallbackFontAssetTable.Contains(replaced)) f.fallbackFontAssetTable.Add(replaced);
            }
        }

        /// <summary>Adds the glyphs a language uses to every face before its text shows.</summary>
        public static void Warm(Lang current)
        {
            if (current == null) return;
            // Before the faces exist the language waits for them.
            if (!Ready) { _pending = current; return; }
            _pending = null;
            string chars = current.Chars();
            foreach (TMP_FontAsset f in All()) f.TryAddCharacters(chars);
        }

        private static void Make(TMP_FontAsset baseFont)
        {
            Adopted.Clear();
            Regular = Face("Regular.ttf", baseFont);
            Medium = Face("Medium.ttf", baseFont);
            SemiBold = Face("SemiBold.ttf", baseFont);
            Bold = Face("Bold.ttf", baseFont);
            Italic = Face("Italic.ttf", baseFont);
            Forum = Face("Forum.ttf", baseFont);
            if (baseFont) Adopted.Add(baseFont);
            if (_pending != null) Warm(_pending);
        }

        // A face whose file is missing or unreadable is the game's font itself.
        private static TMP_FontAsset Face(string file, TMP_FontAsset baseFont)
        {
            string name = "LanlaNia " + file;
            // A face made by an earlier load of the mod is used again.
            TMP_FontAsset f = HotReload.FindFont(name);
            if (f) return f;
            string path = Res.FontPath(file);
            f = path != null ? TMP_FontAsset.CreateFontAsset(new Font(path)) : null;
            if (!f)
            {
                Plugin.Log.LogWarning("Font " + file + " could not be loaded; the game's font is used.");
                return baseFont;
            }
            f.name = name;
            if (baseFont) f.fallbackFontAssetTable = new List<TMP_FontAsset> { baseFont };
            return f;
        }

        private static bool Own(TMP_FontAsset f)
        {
            return f == Regular || f == Medium || f == SemiBold || f == Bold || f == Italic || f == Forum;
        }

        // Each distinct face once; faces that fell back to the game's font are not ours to change.
        private static IEnumerable<TMP_FontAsset> All()
        {
            var seen = new HashSet<TMP_FontAsset>();
            foreach (TMP_FontAsset f in new[] { Regular, Medium, SemiBold, Bold, Italic, Forum })
                if (f && !Adopted.Contains(f) && seen.Add(f)) yield return f;
        }

        private static readonly HashSet<TMP_FontAsset> Adopted = new HashSet<TMP_FontAsset>();
        private static Lang _pending;
    }
}
