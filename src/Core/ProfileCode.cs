/*
 * Turns a flat map of setting keys to string values into a short, checksummed text code, and turns
 * such a code back into a map. The code stores only how the map differs from one of up to 16
 * caller-supplied base maps. Diff sorts each key into one of four groups: layout slots of a listed
 * element, slots of an "x."-prefixed extension element, a global setting, or a literal key, and it
 * normalizes each value through the Field tables. Encode writes these groups as gamma-coded counts
 * and index gaps into a Bits buffer, puts a 12-bit checksum in front, and Spell renders the result
 * in base 64 after the Mark character. Decode reverses each step in the same order and applies the
 * groups to a copy of the chosen base. Extension names travel only as 30-bit hashes, so the caller
 * must supply a hash-to-name map, which can be built with Names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LanlaNia.Core
{
    public static class ProfileCode
    {
        /// <summary>
        /// Decode rejects any code whose first non-whitespace character is not this one; the rest
        /// of the code is base-64 digits.
        /// </summary>
        public const char Mark = 'S';

        public const int Tables = 2;

        /// <summary>
        /// There are 64 symbols here, so each character of a code carries 6 bits. Decode also
        /// accepts '_' in place of '.', the symbol for digit 63.
        /// </summary>
        const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz-.";
        /// <summary>
        /// There are 64 characters here, so text made only of them (text mode 0) costs 6 bits per
        /// character.
        /// </summary>
        const string Latin = " abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-";
        const string CyrTail = "ЁёІіЇїЄєҐґ 0123456789-.,!?()_:'ABCDEFGHIJKLMNOPQRSTUVWXYZ#+&/*@\"";
        /// <summary>
        /// This is А through я (64 code points) followed by the 64-character tail, giving 128
        /// entries. That makes text mode 2 a 7-bit index into this string.
        /// </summary>
        static readonly string Cyr = Cyrillic();

        /// <summary>
        /// BaseBits limits a code to base indexes 0 through 15. RefBits limits element references
        /// to the first 64 entries of Elems. HashBits is the width of an extension-name hash.
        /// </summary>
        const int SumBits = 12, BaseBits = 4, RefBits = 6, HashBits = 30, ModeBits = 2;
        const int GapK = 0;
        /// <summary>
        /// Decode rejects any section or slot count above MaxItems, which stops a corrupted count
        /// from driving a long loop.
        /// </summary>
        const int MaxItems = 4096, MaxText = 400;
        /// <summary>
        /// These numbers are the primary sort key in Order, and they are also the order in which
        /// the groups are written. Encode and Decode depend on that order.
        /// </summary>
        const int GKnown = 0, GExt = 1, GGlobal = 2, GLiteral = 3;
        /// <summary>
        /// These are indexes into Parts: the unnamed flag (the element switch itself), "Hidden" and
        /// "Size". These three slots use the "Elements/" and "Sizes/" key forms instead of
        /// "Layout/".
        /// </summary>
        const int SOn = 18, SHidden = 19, SSize = 9;

        /// <summary>
        /// Decode sets this to the caller's hash-to-name map and clears it in its finally block, so
        /// that Take can turn a hashed reference back into an extension name.
        /// </summary>
        static Dictionary<int, string> _names;

        /// <summary>
        /// B builds a one-bit boolean field.
        /// </summary>
        static Field B(string n)
        {
            return new Field(n, Kind.Flag, 1, 0, 0, 1, false, false, false, null);
        }

        /// <summary>
        /// N builds a scaled number field. It takes rep before spare, but the Field constructor
        /// expects spare, then whole, then rep, so the arguments are passed in a different order.
        /// </summary>
        static Field N(string n, double low, double high, double scale, bool rep = false,
            bool spare = false)
        {
            return new Field(n, Kind.Num, 0, low, high, scale, spare, false, rep, null);
        }

        static Field I(string n, int low, int high)
        {
            return new Field(n, Kind.Num, 0, low, high, 1, false, true, false, null);
        }

        /// <summary>
        /// P builds a choice field that is stored as the index of the value in names, using the
        /// given bit width.
        /// </summary>
        static Field P(string n, int bits, params string[] names)
        {
            return new Field(n, Kind.Pick, bits, 0, 0, 1, false, false, false, names);
        }

        /// <summary>
        /// C builds a "#RRGGBB" color field with 24 bits. It is marked repeatable, so a color equal
        /// to the one last written to the same slot costs only one bit.
        /// </summary>
        static Field C(string n)
        {
            return new Field(n, Kind.Color, 24, 0, 0, 1, false, false, true, null);
        }

        static Field T(string n)
        {
            return new Field(n, Kind.Text, 0, 0, 0, 1, false, false, false, null);
        }

        /// <summary>
        /// For the Text and Ref kinds, the Bits value is never used; Put and Take write and read
        /// them with their own formats.
        /// </summary>
        static Field R(string n)
        {
            return new Field(n, Kind.Ref, 0, 0, 0, 1, false, false, false, null);
        }

        /// <summary>
        /// Maps each name to its position in the list. If a name appears twice, the later position
        /// wins.
        /// </summary>
        static Dictionary<string, int> Index(string[] list)
        {
            var map = new Dictionary<string, int>(list.Length, StringComparer.Ordinal);
            for (var x = 0; x < list.Length; x++)
            {
                map[list[x]] = x;
            }
            return map;
        }

        static Dictionary<string, int> Index(Field[] list)
        {
            var map = new Dictionary<string, int>(list.Length, StringComparer.Ordinal);
            for (var x = 0; x < list.Length; x++)
            {
                map[list[x].Name] = x;
            }
            return map;
        }

        /// <summary>
        /// Walks the char range from А up to я and appends the fixed tail. The StringBuilder
        /// capacity of 128 matches the final length.
        /// </summary>
        static string Cyrillic()
        {
            var text = new StringBuilder(128);
            for (var ch = 'А'; ch <= 'я'; ch++)
            {
                text.Append(ch);
            }
            return text.Append(CyrTail).ToString();
        }

        /// <summary>
        /// An extension element name is "x." followed by at least one more character.
        /// </summary>
        static bool Ext(string name)
        {
            return name.Length > 2 && name.StartsWith("x.", StringComparison.Ordinal);
        }

        /// <summary>
        /// Works out which group and slot a key belongs to. Any key it cannot place stays GLiteral,
        /// with Key set. A placed key always rebuilds exactly through KeyOf, and Decode relies on
        /// that when it removes or sets keys.
        /// </summary>
        static Op Locate(string key)
        {
            var op = new Op { Group = GLiteral, Key = key };
            if (key.StartsWith("Elements/", StringComparison.Ordinal))
            {
                var name = key.Substring(9);
                // The whole name is tried first, so an extension named "x.fooHidden" is treated as
                // the switch slot of "x.fooHidden". It is not read as the Hidden slot of "x.foo",
                // and it still rebuilds to the same key.
                if (Pick(op, name, SOn))
                {
                    return op;
                }
                if (name.EndsWith("Hidden", StringComparison.Ordinal))
                {
                    // If the stripped name is not an element either, Pick leaves op unchanged, so
                    // the key stays literal.
                    Pick(op, name.Substring(0, name.Length - 6), SHidden);
                    return op;
                }
            }
            else if (key.StartsWith("Sizes/", StringComparison.Ordinal))
            {
                Pick(op, key.Substring(6), SSize);
                return op;
            }
            else if (key.StartsWith("Layout/", StringComparison.Ordinal))
            {
                // In a "Layout/" key, the element name runs straight into the part name, for
                // example "Layout/HotbarTextSize", so the loop tries each part name as a suffix.
                var tail = key.Substring(7);
                var at = -1;
                for (var slot = 0; slot < Parts.Length; slot++)
                {
                    // These three slots are skipped because KeyOf never gives them a "Layout/"
                    // key. The unnamed slot would also match every tail as a suffix.
                    if (slot == SOn || slot == SHidden || slot == SSize)
                    {
                        continue;
                    }
                    var name = Parts[slot].Name;
                    if (tail.Length <= name.Length || !tail.EndsWith(name, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var head = tail.Substring(0, tail.Length - name.Length);
                    // For a listed element, the head must match exactly, so the first suffix that
                    // leaves a valid head wins.
                    if (ElemAt.ContainsKey(head))
                    {
                        Pick(op, head, slot);
                        return op;
                    }
                    // An extension head can be any text after "x.", so the longest matching part
                    // name is kept. For "x.aAttachX", this means slot AttachX with head "x.a"
                    // instead of slot X with head "x.aAttach".
                    if (Ext(head) && (at < 0 || name.Length > Parts[at].Name.Length))
                    {
                        at = slot;
                    }
                }
                if (at >= 0)
                {
                    Pick(op, tail.Substring(0, tail.Length - Parts[at].Name.Length), at);
                }
            }
            else
            {
                int slot;
                if (GlobalAt.TryGetValue(key, out slot))
                {
                    op.Group = GGlobal;
                    op.Slot = slot;
                }
            }
            return op;
        }

        /// <summary>
        /// Pick sets the group and element only when name is a listed element or an extension name.
        /// It returns false and leaves op unchanged otherwise.
        /// </summary>
        static bool Pick(Op op, string name, int slot)
        {
            int elem;
            if (ElemAt.TryGetValue(name, out elem))
            {
                op.Group = GKnown;
                op.Elem = elem;
            }
            else if (Ext(name))
            {
                op.Group = GExt;
                op.Ext = name;
            }
            else
            {
                return false;
            }
            op.Slot = slot;
            return true;
        }

        /// <summary>
        /// KeyOf is the inverse of Locate for the GKnown and GExt groups. Decode uses it to rebuild
        /// the key from an element name and a slot.
        /// </summary>
        static string KeyOf(string elem, int slot)
        {
            switch (slot)
            {
                case SOn: return "Elements/" + elem;
                case SHidden: return "Elements/" + elem + "Hidden";
                case SSize: return "Sizes/" + elem;
            }
            return "Layout/" + elem + Parts[slot].Name;
        }

        static Field FieldOf(Op op)
        {
            switch (op.Group)
            {
                case GGlobal: return Globals[op.Slot];
                case GLiteral: return null;
            }
            return Parts[op.Slot];
        }

        /// <summary>
        /// Code turns a value string into the integer that gets stored, and it returns false when
        /// the text does not fit the field. For Text and Ref it succeeds with 0; callers send those
        /// kinds another way.
        /// </summary>
        static bool Code(Field f, string raw, out int n)
        {
            n = 0;
            if (raw == null)
            {
                return false;
            }
            switch (f.Kind)
            {
                case Kind.Flag:
                    raw = raw.Trim();
                    if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase))
                    {
                        n = 1;
                        return true;
                    }
                    return string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase);
                case Kind.Pick:
                    n = Array.IndexOf(f.Names, raw.Trim());
                    return n >= 0;
                case Kind.Color:
                    raw = raw.Trim();
                    // Only a '#' followed by exactly six hex digits is accepted, so n is always
                    // between 0 and 0xFFFFFF and fits the 24 color bits.
                    return raw.Length == 7 && raw[0] == '#' &&
                           int.TryParse(raw.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out n);
                case Kind.Num:
                    if (f.Whole)
                    {
                        int whole;
                        // A whole number must lie in [Low, Low + Top]. For HUD/MaxStars (1 to 8),
                        // the input "3" is stored as 2.
                        if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out whole) ||
                            whole < f.Low || whole > f.Low + f.Top)
                        {
                            return false;
                        }
                        n = whole - (int)f.Low;
                        return true;
                    }
                    double value;
                    if (!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        return false;
                    }
                    // For a spare field, the extra code Top + 1 stands for -1, and -1 is the only
                    // negative value that is accepted.
                    if (f.Spare && value < 0)
                    {
                        n = f.Top + 1;
                        return Math.Abs(value + 1) < 1e-6;
                    }
                    // This rounds to the nearest step. For X (low 0, scale 4000), "0.25" becomes
                    // step 1000 and "0.12345" becomes 494, so values are snapped to the grid of
                    // steps.
                    var step = Math.Round((value - f.Low) * f.Scale);
                    // Written with negations so that a NaN step also fails.
                    if (!(step >= 0) || !(step <= f.Top))
                    {
                        return false;
                    }
                    n = (int)step;
                    return true;
            }
            return true;
        }

        /// <summary>
        /// Format is the inverse of Code. It yields the canonical text, which is also what Decode
        /// produces.
        /// </summary>
        static string Format(Field f, int n)
        {
            switch (f.Kind)
            {
                case Kind.Flag:
                    return n == 0 ? "false" : "true";
                case Kind.Pick:
                    return f.Names[n];
                case Kind.Color:
                    return "#" + n.ToString("X6", CultureInfo.InvariantCulture);
            }
            if (f.Spare && n == f.Top + 1)
            {
                return "-1";
            }
            if (f.Whole)
            {
                return ((int)f.Low + n).ToString(CultureInfo.InvariantCulture);
            }
            // The value is formatted as a float, so step 494 of X prints as "0.1235".
            return ((float)(f.Low + n / f.Scale)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Canon returns the canonical text of a value, or null when the field rejects it. A null
        /// field (a literal key), Text and Ref values come back unchanged.
        /// </summary>
        static string Canon(Field f, string raw)
        {
            if (f == null || f.Kind == Kind.Text || f.Kind == Kind.Ref)
            {
                return raw;
            }
            int n;
            if (!Code(f, raw, out n))
            {
                return null;
            }
            return Format(f, n);
        }

        /// <summary>
        /// Diff builds the list of changes against one base. A key with a value becomes a set op
        /// unless the base already holds an equal value. A key that is in the base but missing or
        /// null in values becomes a drop op.
        /// </summary>
        static List<Op> Diff(Dictionary<string, string> values, Dictionary<string, string> basis)
        {
            var ops = new List<Op>(values.Count + basis.Count);
            foreach (var pair in values)
            {
                if (pair.Value == null)
                {
                    continue;
                }
                var op = Locate(pair.Key);
                var field = FieldOf(op);
                var value = Canon(field, pair.Value);
                // When a value does not fit its field, the key and value are both sent as literal
                // text, so any value survives the round trip unchanged.
                if (value == null)
                {
                    op = new Op { Group = GLiteral, Key = pair.Key };
                    field = null;
                    value = pair.Value;
                }
                string old;
                // Both sides are compared in canonical form, so a base value of "0.250" matches a
                // current value of "0.25" and nothing is sent.
                if (basis.TryGetValue(pair.Key, out old) && old != null && (Canon(field, old) ?? old) == value)
                {
                    continue;
                }
                op.Value = value;
                ops.Add(op);
            }
            foreach (var pair in basis)
            {
                string now;
                if (!values.TryGetValue(pair.Key, out now) || now == null)
                {
                    var op = Locate(pair.Key);
                    op.Drop = true;
                    ops.Add(op);
                }
            }
            // Sorting makes each group, and each element within a group, one contiguous run in
            // rising index order. The writers need this because they store non-negative gaps
            // between indexes.
            ops.Sort(Order);
            return ops;
        }

        /// <summary>
        /// Orders by group, then by element index or extension name, then by slot. Literal keys are
        /// ordered by ordinal key text. All differences between numbers are small, so the
        /// subtraction cannot overflow.
        /// </summary>
        static int Order(Op a, Op b)
        {
            if (a.Group != b.Group)
            {
                return a.Group - b.Group;
            }
            switch (a.Group)
            {
                case GKnown:
                    return a.Elem == b.Elem ? a.Slot - b.Slot : a.Elem - b.Elem;
                case GExt:
                    var cmp = string.CompareOrdinal(a.Ext, b.Ext);
                    return cmp == 0 ? a.Slot - b.Slot : cmp;
                case GGlobal:
                    return a.Slot - b.Slot;
            }
            return string.CompareOrdinal(a.Key, b.Key);
        }

        /// <summary>
        /// Encodes values against each base in turn, up to 16 of them, and returns the shortest
        /// code. On a tie the lower index wins. The result is null when bases is empty.
        /// </summary>
        public static string Encode(string name, string author, Dictionary<string, string> values,
            IList<Dictionary<string, string>> bases, IList<string> titles)
        {
            string best = null;
            for (var x = 0; x < bases.Count && x < 16; x++)
            {
                var code = Encode(name, author, values, x, bases[x],
                    titles != null && x < titles.Count ? titles[x] : null);
                if (best == null || code.Length < best.Length)
                {
                    best = code;
                }
            }
            return best;
        }

        /// <summary>
        /// The body holds, in order: the format version 2, the base index, a title bit, the name
        /// unless the title bit is set, the author, and then the four groups. The 12-bit checksum
        /// of the body is placed in front of it.
        /// </summary>
        static string Encode(string name, string author, Dictionary<string, string> values, int baseIndex,
            Dictionary<string, string> basis, string title)
        {
            var ops = Diff(values, basis);
            var body = new Bits();
            // Only a base above 0 can be titled. When the name equals that base's title, it is
            // left out, and Decode fills it in from titles.
            var titled = baseIndex > 0 && !string.IsNullOrEmpty(title) && name == title;
            body.Gamma(2, 0);
            body.Put(baseIndex, BaseBits);
            body.One(titled ? 1 : 0);
            if (!titled)
            {
                Text(body, name ?? "");
            }
            Text(body, author ?? "");
            // Drop bits are written only when the base index is above 0. Decode checks the same
            // condition to know whether to read them.
            var drops = baseIndex > 0;
            // One last-value array covers both the known and the extension groups, filled in the
            // same order that Decode reads them. The global group does not use it.
            var last = new string[Parts.Length];
            var at = Known(body, ops, 0, drops, last);
            at = Exts(body, ops, at, drops, last);
            at = Flat(body, ops, at, drops, GGlobal);
            Flat(body, ops, at, drops, GLiteral);
            var all = new Bits();
            all.Put((int)body.Sum(), SumBits);
            for (var x = 0; x < body.Len; x++)
            {
                all.One(body[x]);
            }
            return Mark + Spell(all);
        }

        /// <summary>
        /// Span returns the index just past the run of ops in group that starts at at.
        /// </summary>
        static int Span(List<Op> ops, int at, int group)
        {
            var end = at;
            while (end < ops.Count && ops[end].Group == group)
            {
                end++;
            }
            return end;
        }

        /// <summary>
        /// Writes how many distinct elements the run holds. For each element it then writes the gap
        /// from the previous element index, followed by its slots.
        /// </summary>
        static int Known(Bits w, List<Op> ops, int at, bool drops, string[] last)
        {
            var end = Span(ops, at, GKnown);
            var count = 0;
            for (var x = at; x < end; x++)
            {
                if (x == at || ops[x].Elem != ops[x - 1].Elem)
                {
                    count++;
                }
            }
            w.Gamma(count, 0);
            var prev = -1;
            var from = at;
            while (from < end)
            {
                var to = from;
                while (to < end && ops[to].Elem == ops[from].Elem)
                {
                    to++;
                }
                // Element indexes 0, 2 and 7 are written as gaps 0, 1 and 4, which take 1, 3 and 5
                // gamma bits.
                w.Gamma(ops[from].Elem - prev - 1, 0);
                prev = ops[from].Elem;
                Slots(w, ops, from, to, drops, last);
                from = to;
            }
            return end;
        }

        /// <summary>
        /// Works like Known, but each extension element is written as its 30-bit name hash instead
        /// of a gap.
        /// </summary>
        static int Exts(Bits w, List<Op> ops, int at, bool drops, string[] last)
        {
            var end = Span(ops, at, GExt);
            var count = 0;
            for (var x = at; x < end; x++)
            {
                if (x == at || ops[x].Ext != ops[x - 1].Ext)
                {
                    count++;
                }
            }
            w.Gamma(count, 0);
            var from = at;
            while (from < end)
            {
                var to = from;
                while (to < end && ops[to].Ext == ops[from].Ext)
                {
                    to++;
                }
                w.Put(Hash(ops[from].Ext), HashBits);
                Slots(w, ops, from, to, drops, last);
                from = to;
            }
            return end;
        }

        /// <summary>
        /// Writes the number of slots minus one, because an element only appears when it has at
        /// least one slot. Then for each slot it writes the slot gap, an optional drop bit, and the
        /// value.
        /// </summary>
        static void Slots(Bits w, List<Op> ops, int from, int to, bool drops, string[] last)
        {
            w.Gamma(to - from - 1, 0);
            var prev = -1;
            for (var x = from; x < to; x++)
            {
                var op = ops[x];
                w.Gamma(op.Slot - prev - 1, 0);
                prev = op.Slot;
                if (drops)
                {
                    w.One(op.Drop ? 1 : 0);
                }
                if (!op.Drop)
                {
                    Put(w, Parts[op.Slot], op.Slot, op.Value, last);
                }
            }
        }

        /// <summary>
        /// Writes the global or literal group as a count followed by its items. A global item is a
        /// slot gap and a field value; a literal item is the key text and the value text. Each item
        /// gets a drop bit when drops is set.
        /// </summary>
        static int Flat(Bits w, List<Op> ops, int at, bool drops, int group)
        {
            var end = Span(ops, at, group);
            var prev = -1;
            w.Gamma(end - at, 0);
            for (var x = at; x < end; x++)
            {
                var op = ops[x];
                if (group == GGlobal)
                {
                    w.Gamma(op.Slot - prev - 1, 0);
                    prev = op.Slot;
                }
                else
                {
                    Text(w, op.Key);
                }
                if (drops)
                {
                    w.One(op.Drop ? 1 : 0);
                }
                if (op.Drop)
                {
                    continue;
                }
                if (group == GGlobal)
                {
                    Put(w, Globals[op.Slot], op.Slot, op.Value, null);
                }
                else
                {
                    Text(w, op.Value);
                }
            }
            return end;
        }

        /// <summary>
        /// Put writes one value in the format that Take reads back.
        /// </summary>
        static void Put(Bits w, Field f, int slot, string value, string[] last)
        {
            // For a repeatable field, the first bit says whether the value equals the last one
            // written to this slot. If it does, nothing else is written.
            if (f.Rep && last != null)
            {
                var same = last[slot] == value;
                w.One(same ? 1 : 0);
                last[slot] = value;
                if (same)
                {
                    return;
                }
            }
            switch (f.Kind)
            {
                case Kind.Text:
                    Text(w, value);
                    return;
                case Kind.Ref:
                    int elem;
                    // A reference is written as a 0 bit and a 6-bit index for a listed element, as
                    // 11 and a hash for an extension name, or as 10 and the text for anything
                    // else.
                    if (ElemAt.TryGetValue(value, out elem) && elem < 64)
                    {
                        w.One(0);
                        w.Put(elem, RefBits);
                        return;
                    }
                    if (Ext(value))
                    {
                        w.One(1);
                        w.One(1);
                        w.Put(Hash(value), HashBits);
                        return;
                    }
                    w.One(1);
                    w.One(0);
                    Text(w, value);
                    return;
            }
            int n;
            // The value already passed Canon in Diff, so parsing it again succeeds.
            Code(f, value, out n);
            w.Put(n, f.Bits);
        }

        /// <summary>
        /// Take reads one value written by Put and returns its canonical text. A reference to an
        /// extension hash that is not in _names comes back as null.
        /// </summary>
        static string Take(Bits r, Field f, int slot, string[] last)
        {
            // The same-as-last bit means the value from the previous element that had this slot.
            // If there was none, the data is corrupt.
            if (f.Rep && last != null && r.Get(1) == 1)
            {
                if (last[slot] == null)
                {
                    throw new FormatException();
                }
                return last[slot];
            }
            string value;
            switch (f.Kind)
            {
                case Kind.Text:
                    value = Text(r);
                    break;
                case Kind.Ref:
                    if (r.Get(1) == 0)
                    {
                        var elem = r.Get(RefBits);
                        if (elem >= Elems.Length)
                        {
                            throw new FormatException();
                        }
                        value = Elems[elem];
                    }
                    else if (r.Get(1) == 1)
                    {
                        var hash = r.Get(HashBits);
                        string known;
                        value = _names != null && _names.TryGetValue(hash, out known) ? known : null;
                    }
                    else
                    {
                        value = Text(r);
                    }
                    break;
                default:
                    var n = r.Get(f.Bits);
                    // The decoder rejects a choice index past the end of Names and a number code
                    // above Top, or above Top + 1 for a spare field.
                    if (f.Kind == Kind.Pick && n >= f.Names.Length ||
                        f.Kind == Kind.Num && n > f.Top + (f.Spare ? 1 : 0))
                    {
                        throw new FormatException();
                    }
                    value = Format(f, n);
                    break;
            }
            if (f.Rep && last != null)
            {
                last[slot] = value;
            }
            return value;
        }

        /// <summary>
        /// Writes the 2-bit text mode, then the length with gamma code k = 2, then each character.
        /// For example, "Bob" takes 2 mode bits, 3 length bits and 18 character bits.
        /// </summary>
        static void Text(Bits w, string s)
        {
            var mode = Mode(s);
            w.Put(mode, ModeBits);
            if (mode == 3)
            {
                // Mode 3 counts and stores UTF-8 bytes instead of characters.
                var bytes = Encoding.UTF8.GetBytes(s);
                w.Gamma(bytes.Length, 2);
                for (var x = 0; x < bytes.Length; x++)
                {
                    w.Put(bytes[x], 8);
                }
                return;
            }
            w.Gamma(s.Length, 2);
            for (var x = 0; x < s.Length; x++)
            {
                switch (mode)
                {
                    case 0:
                        w.Put(Latin.IndexOf(s[x]), 6);
                        break;
                    case 1:
                        w.Put(s[x], 7);
                        break;
                    default:
                        w.Put(Cyr.IndexOf(s[x]), 7);
                        break;
                }
            }
        }

        /// <summary>
        /// Mode picks the cheapest mode that covers every character: 0 for Latin, 1 for printable
        /// ASCII, 2 for the Cyrillic table, and 3 otherwise. Latin is a subset of printable ASCII,
        /// and an empty string gets mode 0.
        /// </summary>
        static int Mode(string s)
        {
            bool latin = true, ascii = true, cyr = true;
            for (var x = 0; x < s.Length; x++)
            {
                var ch = s[x];
                latin &= Latin.IndexOf(ch) >= 0;
                ascii &= ch >= ' ' && ch < 127;
                cyr &= Cyr.IndexOf(ch) >= 0;
            }
            if (latin)
            {
                return 0;
            }
            if (ascii)
            {
                return 1;
            }
            return cyr ? 2 : 3;
        }

        static string Text(Bits r)
        {
            var mode = r.Get(ModeBits);
            var length = r.Ungamma(2);
            // Reading more than 1600 characters or bytes is treated as corrupt data. The writer
            // does not enforce this limit.
            if (length > 1600)
            {
                throw new FormatException();
            }
            if (mode == 3)
            {
                var bytes = new byte[length];
                for (var x = 0; x < length; x++)
                {
                    bytes[x] = (byte)r.Get(8);
                }
                return Encoding.UTF8.GetString(bytes);
            }
            var text = new StringBuilder(length);
            for (var x = 0; x < length; x++)
            {
                switch (mode)
                {
                    case 0:
                        text.Append(Latin[r.Get(6)]);
                        break;
                    case 1:
                        var ch = r.Get(7);
                        // These are the same bounds the writer's mode 1 check uses, so any other
                        // value means the data is corrupt.
                        if (ch < 32 || ch == 127)
                        {
                            throw new FormatException();
                        }
                        text.Append((char)ch);
                        break;
                    default:
                        var at = r.Get(7);
                        if (at >= Cyr.Length)
                        {
                            throw new FormatException();
                        }
                        text.Append(Cyr[at]);
                        break;
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Reads the bit string as one big-endian number and writes it out in base 64. A 1 bit is
        /// placed in front so that leading zero bits are kept. For a single bit 1, the number is
        /// 0b11 and the result is "3".
        /// </summary>
        static string Spell(Bits bits)
        {
            var total = bits.Len + 1;
            var bytes = new byte[(total + 7) >> 3];
            // The bits are right-aligned in the byte array, and any padding zeros go before the
            // leading 1 bit.
            var start = bytes.Length * 8 - total;
            bytes[start >> 3] |= (byte)(128 >> (start & 7));
            for (var x = 0; x < bits.Len; x++)
            {
                var at = start + 1 + x;
                if (bits[x] != 0)
                {
                    bytes[at >> 3] |= (byte)(128 >> (at & 7));
                }
            }
            var radix = Digits.Length;
            var text = new StringBuilder(bytes.Length * 2);
            var head = 0;
            // Each pass divides the whole number by 64 in place and appends the remainder. Then it
            // skips over leading zero bytes. The loop ends when the number reaches zero.
            while (head < bytes.Length)
            {
                var rest = 0;
                for (var x = head; x < bytes.Length; x++)
                {
                    var acc = rest * 256 + bytes[x];
                    bytes[x] = (byte)(acc / radix);
                    rest = acc % radix;
                }
                text.Append(Digits[rest]);
                while (head < bytes.Length && bytes[head] == 0)
                {
                    head++;
                }
            }
            // The digits come out least significant first, so they are reversed.
            var chars = text.ToString().ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }

        /// <summary>
        /// Unspell is the inverse of Spell. It multiplies and adds each base-64 digit into a
        /// big-endian byte buffer, then returns the bits that follow the first 1 bit.
        /// </summary>
        static Bits Unspell(string text)
        {
            var radix = Digits.Length;
            // Each digit adds 6 bits, so one byte per character plus two spare bytes always holds
            // the number.
            var bytes = new byte[text.Length + 2];
            for (var x = 0; x < text.Length; x++)
            {
                var carry = Digits.IndexOf(text[x]);
                if (carry < 0)
                {
                    throw new FormatException();
                }
                for (var y = bytes.Length - 1; y >= 0; y--)
                {
                    var acc = bytes[y] * radix + carry;
                    bytes[y] = (byte)(acc & 255);
                    carry = acc >> 8;
                }
                if (carry != 0)
                {
                    throw new FormatException();
                }
            }
            var raw = new Bits(bytes, bytes.Length * 8);
            var lead = 0;
            while (lead < raw.Len && raw[lead] == 0)
            {
                lead++;
            }
            // If every bit is zero, there is no leading 1 bit, and the text is not a valid code.
            if (lead >= raw.Len)
            {
                throw new FormatException();
            }
            var bits = new Bits();
            for (var x = lead + 1; x < raw.Len; x++)
            {
                bits.One(raw[x]);
            }
            return bits;
        }

        /// <summary>
        /// Hash is FNV-1a over the UTF-16 code units, folded down to 30 bits. Both encoding and
        /// decoding use it for extension names.
        /// </summary>
        public static int Hash(string s)
        {
            var h = 2166136261u;
            for (var x = 0; x < s.Length; x++)
            {
                h = (h ^ s[x]) * 16777619u;
            }
            return (int)((h ^ (h >> HashBits)) & 0x3FFFFFFFu);
        }

        /// <summary>
        /// Names builds the hash-to-name map that Decode needs, taking every extension element
        /// named by the given keys. If two names share a hash, the later one wins.
        /// </summary>
        public static Dictionary<int, string> Names(IEnumerable<string> keys)
        {
            var map = new Dictionary<int, string>();
            foreach (var key in keys)
            {
                var op = Locate(key);
                if (op.Group == GExt)
                {
                    map[Hash(op.Ext)] = op.Ext;
                }
            }
            return map;
        }

        /// <summary>
        /// Decode returns true with values set to the chosen base plus the changes in the code. It
        /// returns false on bad, corrupt or non-matching input, and also when any exception is
        /// thrown while reading. newer is true only when the code's format version is above 2.
        /// </summary>
        public static bool Decode(string code, IList<Dictionary<string, string>> bases, IList<string> titles,
            Dictionary<int, string> names, out string name, out string author,
            out Dictionary<string, string> values, out bool newer)
        {
            newer = false;
            name = "";
            author = "";
            values = null;
            // Whitespace is removed so that codes wrapped across lines still decode, and '_' is
            // read as '.'.
            var clean = new StringBuilder(code == null ? 0 : code.Length);
            if (code != null)
            {
                for (var x = 0; x < code.Length; x++)
                {
                    if (!char.IsWhiteSpace(code[x]))
                    {
                        clean.Append(code[x] == '_' ? '.' : code[x]);
                    }
                }
            }
            if (clean.Length < 2 || clean.Length > 20000 || clean[0] != Mark)
            {
                return false;
            }
            try
            {
                var all = Unspell(clean.ToString(1, clean.Length - 1));
                // The first 12 bits hold the checksum. The rest is the body, which is copied into
                // a new buffer so that Sum covers exactly the same bits Encode hashed.
                var sum = all.Get(SumBits);
                var r = new Bits();
                for (var x = SumBits; x < all.Len; x++)
                {
                    r.One(all[x]);
                }
                if (r.Sum() != sum)
                {
                    return false;
                }
                // Versions 0 through 2 are read the same way. Anything newer stops decoding early
                // and sets newer.
                if (r.Ungamma(0) > 2)
                {
                    newer = true;
                    return false;
                }
                _names = names;
                var baseIndex = r.Get(BaseBits);
                if (baseIndex >= bases.Count)
                {
                    return false;
                }
                var drops = baseIndex > 0;
                // Decoding starts from a copy of the base, so keys the code never mentions keep
                // their base values.
                var result = new Dictionary<string, string>(bases[baseIndex], StringComparer.Ordinal);
                if (r.Get(1) != 1)
                {
                    name = Text(r);
                }
                else if (titles == null || baseIndex >= titles.Count)
                {
                    name = "";
                }
                else
                {
                    name = titles[baseIndex] ?? "";
                }
                author = Text(r);
                // This array must be filled in the same element order as the encoder's, or the
                // same-as-last bits would point to the wrong values.
                var last = new string[Parts.Length];

                var count = Count(r);
                var elem = -1;
                for (var x = 0; x < count; x++)
                {
                    elem += r.Ungamma(0) + 1;
                    if (elem >= Elems.Length)
                    {
                        return false;
                    }
                    TakeSlots(r, result, Elems[elem], drops, last);
                }

                count = Count(r);
                var unknown = new Dictionary<string, string>();
                for (var x = 0; x < count; x++)
                {
                    var hash = r.Get(HashBits);
                    string ext;
                    if (names != null && names.TryGetValue(hash, out ext))
                    {
                        TakeSlots(r, result, ext, drops, last);
                    }
                    else
                    {
                        // Slots of an unknown hash are still read, into a dictionary that is
                        // thrown away. That keeps the read position and the last-value array in
                        // step.
                        TakeSlots(r, unknown, "x.?", drops, last);
                    }
                }

                count = Count(r);
                var slot = -1;
                for (var x = 0; x < count; x++)
                {
                    slot += r.Ungamma(0) + 1;
                    if (slot >= Globals.Length)
                    {
                        return false;
                    }
                    var key = Globals[slot].Name;
                    if (drops && r.Get(1) == 1)
                    {
                        result.Remove(key);
                    }
                    else
                    {
                        result[key] = Take(r, Globals[slot], slot, null);
                    }
                }

                count = Count(r);
                for (var x = 0; x < count; x++)
                {
                    var key = Text(r);
                    if (drops && r.Get(1) == 1)
                    {
                        result.Remove(key);
                    }
                    else
                    {
                        result[key] = Text(r);
                    }
                }

                // Every bit must be used up, which catches codes that were cut short or padded.
                if (r.Pos != r.Len)
                {
                    return false;
                }
                values = result;
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // The shared map is cleared even when decoding fails or throws.
                _names = null;
            }
        }

        /// <summary>
        /// Count reads a gamma-coded count and rejects anything above MaxItems.
        /// </summary>
        static int Count(Bits r)
        {
            var count = r.Ungamma(0);
            if (count > MaxItems)
            {
                throw new FormatException();
            }
            return count;
        }

        static void TakeSlots(Bits r, Dictionary<string, string> target, string elem, bool drops, string[] last)
        {
            // One is added back because the writer stores the slot count minus one.
            var count = Count(r) + 1;
            var slot = -1;
            for (var x = 0; x < count; x++)
            {
                slot += r.Ungamma(0) + 1;
                if (slot >= Parts.Length)
                {
                    throw new FormatException();
                }
                var key = KeyOf(elem, slot);
                if (drops && r.Get(1) == 1)
                {
                    target.Remove(key);
                    continue;
                }
                var value = Take(r, Parts[slot], slot, last);
                // A reference to an unknown extension hash removes the key instead of storing
                // null.
                if (value == null)
                {
                    target.Remove(key);
                }
                else
                {
                    target[key] = value;
                }
            }
        }

        /// <summary>
        /// An element's position in this list is the number that goes into codes, so the order must
        /// not change. All 46 entries fit in the 6 RefBits.
        /// </summary>
        static readonly string[] Elems =
        {
            "Hotbar", "HotbarFood", "HotbarActions", "HotbarQuiver", "StatusEffects", "Minimap", "WorldInfo",
            "Health", "Food", "GuardianPower", "Abilities", "Stamina", "Eitr", "Adrenaline", "ActionBar",
            "Crosshair", "HoverCard", "ChestPreview", "KeyHints", "Weight", "Notifications", "BuildPanel",
            "BuildMenu", "CenterIndicators", "StealthIndicator", "StaggerIndicator", "PieceHealthIndicator",
            "EnemyBars", "BossBars", "DebugStatus", "ShipHud", "ShipWind", "Compass", "Inventory", "Container",
            "Crafting", "CharacterTabs", "InventoryHints", "Dialogs", "WorldMap", "Tooltips", "MainMenu",
            "PauseMenu", "Console", "Statistics", "Store"
        };

        static readonly string[] Sides = { "Free", "Right", "Left", "Below", "Above" };

        static readonly string[] Pins = { "Start", "Center", "End" };

        /// <summary>
        /// A slot's position in this list is its number in codes, and SOn, SHidden and SSize point
        /// into it. Part names are used as key suffixes in Locate.
        /// </summary>
        static readonly Field[] Parts =
        {
            N("X", 0, 1, 4000, false, true),
            N("Y", 0, 1, 4000, false, true),
            C("PanelColor"),
            R("AttachedTo"),
            P("AttachSide", 3, Sides),
            P("AttachAlign", 2, Pins),
            N("AttachGap", 0, 64, 2, true),
            I("GrowFrom", 0, 5),
            I("Variant", 0, 8),
            N("Size", 0.5, 2, 1000, true),
            C("AccentColor"),
            N("Thickness", 0, 40, 2, true),
            N("FixedLength", 0, 900, 1, true),
            I("Readout", 0, 3),
            B("Ticks"),
            N("Rotation", -180, 180, 2),
            B("IdleHide"),
            P("Style", 2, "Bar", "Ring", "Slim"),
            B(""),
            B("Hidden"),
            P("ReadoutAlign", 2, Pins),
            N("AttachX", -4, 4, 4000),
            N("AttachY", -4, 4, 4000),
            N("Background", 0, 1, 100, true),
            N("Transparency", 0, 0.6, 100, true, true),
            N("Opacity", 0.1, 1, 100, true),
            B("HideEmpty"),
            I("WhenOut", 0, 2),
            N("IdleSeconds", 2, 60, 2, true),
            N("MinLength", 0, 900, 1, true),
            N("MaxLength", 0, 900, 1, true),
            N("MaxLengthAt", 0, 600, 1, true),
            B("AfkHide"),
            N("AfkSeconds", 5, 300, 1, true),
            P("Animation", 3, "Fade", "Slide", "Scale", "Drift"),
            N("TextSize", 0.6, 2, 100, true),
            B("ShowKey"),
            B("Vertical"),
            B("Reverse"),
            T("Caption"),
            C("CaptionColor"),
            I("CaptionStyle", 0, 3),
            I("CaptionSide", 0, 3),
            N("CaptionSize", 0.6, 2.5, 100, true),
            B("ShowTime"),
            N("TimeGap", 0, 40, 2, true),
            B("ShowMax")
        };

        /// <summary>
        /// A global's position in this list is its slot number in codes. Its Name is the full
        /// settings key.
        /// </summary>
        static readonly Field[] Globals =
        {
            B("TimeWind/Wind"),
            B("TimeWind/WindIcon"),
            B("TimeWind/WindCaption"),
            B("TimeWind/WindBars"),
            B("TimeWind/Day"),
            B("TimeWind/DayIcon"),
            B("TimeWind/GameTime"),
            B("TimeWind/RealDate"),
            B("TimeWind/RealTime"),
            B("TimeWind/RealIcon"),
            P("TimeWind/Align", 2, "Sides", "Center"),
            I("TimeWind/Shape", 0, 2),
            N("Interface/Scale", 0.5, 1.5, 100),
            N("Interface/Transparency", 0, 0.6, 100),
            P("Map/MinimapShape", 3, "Round", "Square", "Soft", "Sharp"),
            P("Map/MinimapAnimation", 2, "Iris", "Fade", "Slide"),
            B("Map/MinimapCoordinates"),
            B("Map/HideMinimap"),
            B("Map/MinimapCone"),
            B("HUD/StatusRight"),
            B("HUD/StatusSplit"),
            P("HUD/StatusTimers", 2, "Mixed", "Top", "Bottom"),
            B("HUD/StatusIcons"),
            I("HUD/StatusIconSize", 20, 72),
            B("HUD/StatusIconsWide"),
            P("Map/RealClock", 2, "Off", "H24", "H12"),
            B("HUD/QuickSlots"),
            B("HUD/ActionSlots"),
            B("HUD/HideEmptySlots"),
            B("HUD/EnemyNames"),
            N("HUD/EnemyNameScale", 0.6, 2, 100),
            B("HUD/EnemyNameBack"),
            B("HUD/EnemyNameDecor"),
            B("HUD/EnemyCompact"),
            B("HUD/HealthInside"),
            I("HUD/MaxStars", 1, 8),
            P("HUD/EnemyStarAlign", 2, "Center", "Left", "Right"),
            B("HUD/StaminaCapacity"),
            B("HUD/EitrCapacity"),
            B("HUD/HealthCapacity"),
            B("HUD/EditorNoLimits")
        };

        /// <summary>
        /// Static fields are initialized in the order they appear in the source, so these two must
        /// come after the arrays they index.
        /// </summary>
        static readonly Dictionary<string, int> ElemAt = Index(Elems);
        static readonly Dictionary<string, int> GlobalAt = Index(Globals);

        /// <summary>
        /// Field describes how one setting is coded. Top is the highest step code and Bits is the
        /// stored width. Spare adds the code Top + 1, which stands for -1. Whole marks integer
        /// fields, and Rep marks fields that can be sent as same-as-last.
        /// </summary>
        sealed class Field
        {
            public readonly string Name;
            public readonly Kind Kind;
            public readonly double Low;
            public readonly double Scale;
            public readonly int Top;
            public readonly int Bits;
            public readonly bool Spare;
            public readonly bool Whole;
            public readonly bool Rep;
            public readonly string[] Names;

            public Field(string name, Kind kind, int bits = 0, double low = 0, double high = 0, double scale = 1,
                bool spare = false, bool whole = false, bool rep = false, string[] names = null)
            {
                Name = name;
                Kind = kind;
                Low = low;
                Scale = scale;
                Spare = spare;
                Whole = whole;
                Rep = rep;
                Names = names;
                Bits = bits;
                if (kind != Kind.Num)
                {
                    return;
                }
                // Bits is the smallest width that holds every code. For X, Top is 4000 and there
                // are 4002 codes including the spare, which needs 12 bits. For Opacity, Top is 90
                // and 7 bits are enough.
                Top = (int)Math.Round((high - low) * scale);
                var values = Top + (spare ? 2 : 1);
                Bits = 1;
                while (1 << Bits < values)
                {
                    Bits++;
                }
            }
        }

        /// <summary>
        /// Op is one change. Elem is used in the known group, Ext in the extension group, and Slot
        /// in every group except literal. Value is canonical text, and Drop means remove the key
        /// from the base.
        /// </summary>
        sealed class Op
        {
            public int Group;
            public int Elem;
            public int Slot;
            public string Ext;
            public string Key;
            public bool Drop;
            public string Value;
        }

        /// <summary>
        /// Bits is a growable bit string, stored most significant bit first in each byte. Len is
        /// the number of bits written; Pos is the read position used by Get and Ungamma.
        /// </summary>
        sealed class Bits
        {
            public int Len;
            public int Pos;
            byte[] _buf = new byte[64];

            public Bits()
            {
            }

            public Bits(byte[] buf, int len)
            {
                _buf = buf;
                Len = len;
            }

            public int this[int i]
            {
                get { return (_buf[i >> 3] >> (7 - (i & 7))) & 1; }
            }

            public void Put(int value, int count)
            {
                for (var x = count - 1; x >= 0; x--)
                {
                    One((value >> x) & 1);
                }
            }

            /// <summary>
            /// The buffer doubles when full. Bits beyond Len stay zero, which Sum relies on.
            /// </summary>
            public void One(int bit)
            {
                if (Len >> 3 >= _buf.Length)
                {
                    Array.Resize(ref _buf, _buf.Length * 2);
                }
                if (bit != 0)
                {
                    _buf[Len >> 3] |= (byte)(128 >> (Len & 7));
                }
                Len++;
            }

            /// <summary>
            /// Get reads up to 31 bits as an unsigned number. Reading past Len throws
            /// FormatException, which Decode turns into a false result.
            /// </summary>
            public int Get(int count)
            {
                if (count > 31 || Pos + count > Len)
                {
                    throw new FormatException();
                }
                var value = 0;
                for (var x = 0; x < count; x++)
                {
                    value = (value << 1) | this[Pos++];
                }
                return value;
            }

            /// <summary>
            /// Gamma writes an Elias-gamma code with k fixed low bits. With v = value + 2^k, it
            /// writes (top - k) zeros and then v in (top + 1) bits, where top is the highest set
            /// bit of v. So Gamma(2, 0) is 011 and Gamma(5, 2) is 01001.
            /// </summary>
            public void Gamma(int value, int k)
            {
                var v = value + (1L << k);
                var top = 0;
                while (v >> top > 1)
                {
                    top++;
                }
                for (var x = k; x < top; x++)
                {
                    One(0);
                }
                for (var x = top; x >= 0; x--)
                {
                    One((int)((v >> x) & 1));
                }
            }

            /// <summary>
            /// Ungamma counts the zeros up to the first 1 bit, then reads (zeros + k) bits and
            /// subtracts 2^k. More than 24 zeros means the data is corrupt.
            /// </summary>
            public int Ungamma(int k)
            {
                var zeros = 0;
                while (Get(1) == 0)
                {
                    if (++zeros > 24)
                    {
                        throw new FormatException();
                    }
                }
                var width = zeros + k;
                return (int)(((1L << width) | Get(width)) - (1L << k));
            }

            /// <summary>
            /// Sum is FNV-1a over the used bytes, with the bit length mixed in and the result
            /// folded to 12 bits. Because the length is included, a trailing zero bit also changes
            /// the checksum.
            /// </summary>
            public uint Sum()
            {
                var h = 2166136261u;
                for (var x = 0; x < (Len + 7) >> 3; x++)
                {
                    h = (h ^ _buf[x]) * 16777619u;
                }
                h = (h ^ (uint)Len) * 16777619u;
                return (h ^ (h >> SumBits) ^ (h >> 24)) & 4095u;
            }
        }

        enum Kind
        {
            Flag = 0,
            Num = 1,
            Color = 2,
            Text = 3,
            Ref = 4,
            Pick = 5
        }
    }
}
