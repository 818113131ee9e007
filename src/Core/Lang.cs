using System.Collections.Generic;
using System.Text;
using LanlaNia.Theme;
using UnityEngine;

namespace LanlaNia.Core;

/// <summary>
///     A community translation. It holds a language code, a display name, the game's name for the language, a plural template,
///     an author, an optional flag and the translated strings.
/// </summary>
public sealed class Lang
{
    public string Code;

    public int Percent = 100;

    public string Name;

    /// <summary>The game's own name for the language.</summary>
    public string Game;

    /// <summary>Pluralization template.</summary>
    public string Plural;

    public string Author;

    /// <summary>Raw image bytes of the flag, decoded on first ask.</summary>
    public byte[]? FlagBytes;

    private Sprite? _flag;
    private bool _flagTried;

    /// <summary>Optional, decoded once: most translations don't bring their own flag.</summary>
    public Sprite? Flag
    {
        get
        {
            // The tried flag stops repeated decoding when there are no bytes or when decoding
            // yields null.
            if (_flag == null && !_flagTried)
            {
                _flagTried = true;
                if (FlagBytes != null) _flag = Icons.Decode(FlagBytes);
            }

            return _flag;
        }
    }

    public readonly Dictionary<string, string> Map = new(320);

    /// <summary>Every distinct character used by the translated strings and the language's name.</summary>
    public string Chars()
    {
        // The HashSet removes duplicates, but its enumeration order is not specified, so the
        // result has no fixed character order.
        var Seen = new HashSet<char>();
        foreach (var Value in Map.Values)
            for (var i = 0; i < Value.Length; i++) Seen.Add(Value[i]);
        // Name must be set before this is called, because a null name throws here.
        for (var i = 0; i < Name.Length; i++) Seen.Add(Name[i]);
        var Sb = new StringBuilder(Seen.Count);
        foreach (var C in Seen) Sb.Append(C);
        return Sb.ToString();
    }
}
