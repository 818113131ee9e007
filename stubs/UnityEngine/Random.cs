// Stand-in for the Unity engine type UnityEngine.Random (not the engine): real pseudo-random values.
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random s_Rng = new System.Random();

        /// <summary>
        /// This never returns 1, unlike Unity, whose value range includes 1.
        /// </summary>
        public static float value => (float)s_Rng.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_Rng.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }
}
