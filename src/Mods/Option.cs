/*
 * Plain data holders: an entry with body and extra text, an open flag and up to many icons, each
 * with topic, text and highlight.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LanlaNia.Mods
{
    public sealed class VesIcon { public Sprite Icon; public string Topic, Text; public bool Highlight; }

    public sealed class VesEntry
    {
        public string Body, More;
        public bool Open;
        public readonly List<VesIcon> Icons = new List<VesIcon>(8);
    }
}
