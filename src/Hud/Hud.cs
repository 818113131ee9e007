/*
 * Mark is a plain value type holding two points, a value and a flag.
 */
using UnityEngine;

namespace LanlaNia.Hud
{
    public struct Mark
    {
        public Vector2 A, B;
        public float Value;
        public bool Hot;
    }
}
