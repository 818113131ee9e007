/*
 * Plain value types: Placement holds a position, flags, texts and a sized sprite; Stat holds
 * texts, an optional tint and two flags.
 */
using UnityEngine;

namespace LanlaNia.Inv
{
    public struct Placement
    {
        public bool NoMax;
        public float X, Y;
        public bool Dead;
        public string Number;
        public string Ghost;
        public Sprite GhostSprite;
        public float GhostSize;
        public string Key;
        public bool Food;
    }

    public struct Stat
    {
        public string Label, Value, Small;
        public Color? Tint;
        public bool Head, Sub;
    }
}
