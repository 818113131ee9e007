// Small working replacement for the shared TalmeVik API (not the published assembly): the providers of one registry, per owner;
// the last one registered is the one calls go to.
using System.Collections.Generic;

namespace TalmeVik.API
{
    internal sealed class Providers<T> where T : class
    {
        readonly List<KeyValuePair<string, T>> _all = new List<KeyValuePair<string, T>>(2);

        public T Current => _all.Count > 0 ? _all[_all.Count - 1].Value : null;

        // True when p became the current provider.
        public bool Set(string owner, T p)
        {
            Drop(owner);
            if (p != null) _all.Add(new KeyValuePair<string, T>(owner, p));
            return p != null;
        }

        // True when the current provider changed.
        public bool Drop(string owner)
        {
            T was = Current;
            _all.RemoveAll(x => x.Key == owner);
            return !ReferenceEquals(was, Current);
        }
    }
}
