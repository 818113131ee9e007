using System.Collections.Generic;
using UnityEngine;

namespace LanlaNia.Components;

/// <summary>What a tip says — one title, then rows.</summary>
public sealed class Tip
{
    public string Title, Sub, Body, Note, Warn;

    public bool HasScroll;
    public Mods.Ves.Scroll Scroll;

    public Color? TitleColor;
    public Sprite Icon;
    public Color? Rarity;
    public string Source;

    public bool RichText;

    /// <summary>An explicit width for the tip, when set.</summary>
    public float? Width;

    /// <summary>
    /// Version is set by Reset, so a reused tip can be told apart from its earlier content.
    /// </summary>
    public int Version;

    public struct Row
    {
        public string Label, Value, Small;
        public Color? LabelColor, ValueColor;

        public bool Muted;

        /// <summary>Indents the label; the value keeps its column.</summary>
        public bool Indent;

        /// <summary>A header row.</summary>
        public bool Head;

        /// <summary>The card colour this row is drawn on, set by <see cref="Components.Tip.Card"/>.</summary>
        public Color? Card;

        /// <summary>A status icon drawn before the label.</summary>
        public Sprite Icon;
    }

    /// <summary>Index of the first row beyond the page limit; -1 when the tip is whole.</summary>
    public int Split = -1;

    /// <summary>
    /// Rows is readonly and cleared in place, so anyone holding the list sees the rewritten rows.
    /// </summary>
    public readonly List<Row> Rows = new List<Row>(12);

    /// <summary>The key legend pinned to the tip's foot.</summary>
    public struct Key { public string Keys, Text; }
    public readonly List<Key> Footer = new List<Key>(4);

    /// <summary>A key hint for the row's viewer entry; null when the row offers none.</summary>
    public string VneiKey;

    /// <summary>The legend shown for <see cref="VneiKey"/>.</summary>
    public string VneiAlt;

    /// <summary>Clears the tip for reuse — the menu keeps one instance and rewrites it per row.</summary>
    public Tip Reset(string title, int version)
    {
        Title = title;
        // Every field is reset here; a field added later must be cleared too, or it leaks from one
        // row's tip into the next.
        Sub = Body = Note = Warn = null;
        TitleColor = null;
        Icon = null;
        Rarity = null;
        Source = null;
        RichText = false;
        Width = null;
        // Split returns to -1 so an old page limit does not cut the new rows.
        Split = -1;
        HasScroll = false;
        VneiKey = VneiAlt = null;
        Version = version;
        Rows.Clear();
        Footer.Clear();
        return this;
    }

    /// <summary>Adds a plain row.</summary>
    public Tip AddRow(string label, string value, string small = null)
    {
        Rows.Add(new Row { Label = label, Value = value, Small = small });
        return this;
    }

    /// <summary>Adds a row with its styling set in full.</summary>
    public Tip AddRow(string label, string value, string small, Color? labelColor, Color? valueColor,
                      bool muted, bool indent = false)
    {
        Rows.Add(new Row
        {
            Label = label, Value = value, Small = small,
            LabelColor = labelColor, ValueColor = valueColor,
            Muted = muted, Indent = indent,
        });
        return this;
    }

    /// <summary>Tints the rows from <paramref name="from"/> on as one card.</summary>
    public Tip Card(int from, Color color)
    {
        // A from past the end changes nothing; a negative from throws on the list index.
        for (int i = from; i < Rows.Count; i++)
        {
            // Row is a struct, so it is copied out, changed and written back; changing Rows[i] in
            // place would not compile.
            Row r = Rows[i];
            r.Card = color;
            Rows[i] = r;
        }
        return this;
    }

    /// <summary>Adds a key legend to the footer; skipped when no keys are given.</summary>
    public Tip AddKey(string keys, string text)
    {
        // Only empty keys are skipped; a null text is still added.
        if (!string.IsNullOrEmpty(keys)) Footer.Add(new Key { Keys = keys, Text = text });
        return this;
    }
}
