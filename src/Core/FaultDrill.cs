using System;

namespace LanlaNia.Core
{
    /// <summary>
    /// A drill for the fault path: a method key that the vanilla check is to find changed, and
    /// one exception for the fault badge to throw on its next frame. Both are off until set.
    /// </summary>
    public static class FaultDrill
    {
        /// <summary>A key (or part of one) that the vanilla check reads as changed.</summary>
        public static string Change;

        /// <summary>Set to make the next <see cref="ThrowNow"/> throw, once.</summary>
        public static bool Throw;

        public static bool FakeChange(string key)
        {
            string c = Change;
            return !string.IsNullOrEmpty(c) && key != null && key.IndexOf(c, StringComparison.Ordinal) >= 0;
        }

        public static void ThrowNow()
        {
            if (!Throw) return;
            Throw = false;
            throw new InvalidOperationException("TalmeVik UI fault drill");
        }
    }
}
