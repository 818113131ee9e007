/*
 * Checks whether the methods this mod fully replaces, in the game or in other plugins, still have
 * the IL the replacements were written for. Start collects the targets from Harmony's patch
 * registry, loads the expected-hash table once, and hands only not-yet-seen targets to a
 * thread-pool batch. Run hashes each target's IL, keeps the shared counters and the missing and
 * changed lists, and reports each mismatch as a fault. Dump writes the table in the format Load
 * reads, using the same Key and Hash, so the two must change together. Done and Summary read the
 * shared state once every queued batch has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using HarmonyLib;

namespace LanlaNia.Core
{
    /// <summary>
    /// Finds out whether the Valheim this mod is replacing methods in is the one
    /// those replacements were written for.
    ///
    /// A prefix returning false discards the original, so when Iron Gate changes
    /// the method after a game update the mod neither refuses nor reports:
    /// the panel keeps working and quietly takes that part of the game with it.
    /// The same holds for methods of other mods that this mod replaces.
    ///
    /// Each replaced method's IL is hashed off the main thread and compared
    /// with the expected hash; a difference is reported as a fault.
    ///
    /// The expected hashes ship in <c>Resources/VanillaIL.txt</c>, written by
    /// <see cref="Dump"/>. Regenerate and review that file after every game update.
    /// </summary>
    public static class VanillaCheck
    {
        const string Resource = "LanlaNia.VanillaIL.txt";

        /// <summary>
        /// Opcode lookup by first byte for one-byte opcodes, and by second byte for the two-byte
        /// opcodes that follow a 0xFE prefix.
        /// </summary>
        static readonly OpCode[] One = new OpCode[256];
        static readonly OpCode[] Two = new OpCode[256];

        static readonly List<string> Missing = new List<string>(8);
        static readonly List<string> Diff = new List<string>(8);

        // Method keys already queued for checking, so a second Start only checks
        // what was patched since.
        static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);

        // Built from Resources/VanillaIL.txt.
        static Dictionary<string, string> _map;
        /// <summary>
        /// Plugin GUID to the plugin version the table was recorded against, read from its "# mod"
        /// lines.
        /// </summary>
        static Dictionary<string, string> _mods;
        /// <summary>
        /// Set before the first batch is queued, so Summary can tell "not run" from "running".
        /// </summary>
        static volatile bool _started;
        /// <summary>
        /// Count of queued batches not yet finished; Done needs it at zero, and the batch that
        /// takes it to zero writes the summary to the log.
        /// </summary>
        static int _pending;
        static int _game, _mod, _changed, _unknown, _unrecorded;
        static string _table;

        static VanillaCheck()
        {
            // Each public static field of OpCodes holds one opcode. A two-byte opcode's Value
            // carries 0xFE in its high byte, so masking with 0xFF gives its index in Two; for
            // example, a Value of 0xFE01 lands at Two[1].
            foreach (FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                OpCode op = (OpCode)f.GetValue(null);
                ushort v = (ushort)op.Value;
                if (op.Size == 1) One[v] = op; else Two[v & 0xFF] = op;
            }
        }

        public static void Start()
        {
            // The table is read once; later calls reuse it.
            if (_map == null) Load();
            _started = true;

            List<Target> targets = Targets();

            List<Target> fresh = new List<Target>(targets.Count);
            // Seen is locked because a second Start may overlap a batch still running.
            lock (Seen)
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    if (Seen.Add(targets[i].Key)) fresh.Add(targets[i]);
                }
            }

            // Nothing new was patched since the last call, so no batch is queued and _pending is
            // left alone.
            if (fresh.Count == 0) return;

            // Raised before queuing, so Done cannot read zero between this call and the batch
            // starting. Each batch then decrements it once, whether it finishes or throws.
            Interlocked.Increment(ref _pending);
            ThreadPool.QueueUserWorkItem(_ => Run(fresh));
        }

        public static bool Done => _started && Volatile.Read(ref _pending) == 0;

        /// <summary>Methods actually compared: replaced by one of our own patches and present in the table.</summary>
        public static int Total => Volatile.Read(ref _game) + Volatile.Read(ref _mod);
        public static int GameCount => Volatile.Read(ref _game);
        public static int ModCount => Volatile.Read(ref _mod);
        public static int ChangedCount => Volatile.Read(ref _changed);
        public static int Unknown => Volatile.Read(ref _unknown);
        public static int Unrecorded => Volatile.Read(ref _unrecorded);
        /// <summary>
        /// Empty until Load has read a "# valheim" line.
        /// </summary>
        public static string TableVersion => _table ?? "";

        /// <summary>
        /// Once all batches are done, the result reads like "12 game and 3 mod methods the mod
        /// replaces, 1 changed (table …)". The last two counts are added only when they are above
        /// zero.
        /// </summary>
        public static string Summary()
        {
            if (!_started) return "not run";
            if (!Done) return "running";
            string s = GameCount + " game and " + ModCount + " mod methods the mod replaces, "
                + ChangedCount + " changed";
            if (Unknown > 0)
            {
                s += ", " + Unknown + " not recorded";
            }
            if (Unrecorded > 0)
            {
                s += ", " + Unrecorded + " in mods the table does not know";
            }
            return s + " (table " + TableVersion + ")";
        }

        public static List<string> MissingKeys()
        {
            // A copy is made under the same lock Run appends with, so the caller can iterate it
            // while a batch is still running.
            lock (Missing) return new List<string>(Missing);
        }

        public static List<string> ChangedKeys()
        {
            lock (Diff) return new List<string>(Diff);
        }

        /// <summary>
        /// Maps each plugin's assembly to its plugin entry. When one assembly hosts several
        /// plugins, the first one listed is kept. Entries without an instance are skipped, because
        /// their assembly cannot be found.
        /// </summary>
        static Dictionary<Assembly, BepInEx.PluginInfo> Plugins()
        {
            Dictionary<Assembly, BepInEx.PluginInfo> byAssembly = new Dictionary<Assembly, BepInEx.PluginInfo>(64);
            foreach (BepInEx.PluginInfo pi in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                if (pi?.Instance == null) continue;
                Assembly a = pi.Instance.GetType().Assembly;
                if (!byAssembly.ContainsKey(a)) byAssembly[a] = pi;
            }
            return byAssembly;
        }

        /// <summary>
        /// A plugin counts as this mod's own if its GUID has the given prefix or it lives in this
        /// assembly. Targets skips methods declared in such plugins.
        /// </summary>
        static bool Own(BepInEx.PluginInfo pi)
        {
            return pi.Metadata.GUID.StartsWith("talmeVik.", StringComparison.OrdinalIgnoreCase)
                || pi.Instance.GetType().Assembly == typeof(Plugin).Assembly;
        }

        public static List<Target> Targets()
        {
            List<Target> targets = new List<Target>(96);
            Dictionary<Assembly, BepInEx.PluginInfo> plugins = Plugins();

            // Every method with a Harmony patch from any owner is visited. The filters below keep
            // only game methods, and methods of other known plugins, that this mod replaces
            // outright.
            foreach (MethodBase m in Harmony.GetAllPatchedMethods())
            {
                if (m == null || m.DeclaringType == null) continue;
                Assembly a = m.DeclaringType.Assembly;

                // Valheim's own assemblies have no BepInEx.PluginInfo, so
                // the instance lookup is only consulted for the rest.
                bool game = Game(a);
                BepInEx.PluginInfo who = null;
                // A method in an assembly that is neither the game's nor a loaded plugin's is
                // skipped, as is one in this mod's own plugins.
                if (!game && (!plugins.TryGetValue(a, out who) || Own(who))) continue;
                if (!Replaced(m)) continue;

                string key = Key(m);
                // Plugin methods are keyed with the GUID in front, as "guid/Type.Method(args)", so
                // the same signature in two plugins cannot collide. They also carry the metadata
                // that Run and Dump need.
                if (who != null)
                {
                    targets.Add(new Target
                    {
                        Method = m,
                        Guid = who.Metadata.GUID,
                        Name = who.Metadata.Name,
                        Version = who.Metadata.Version.ToString(),
                        Key = who.Metadata.GUID + "/" + key,
                    });
                }
                else
                {
                    targets.Add(new Target { Method = m, Key = key });
                }
            }
            return targets;
        }

        static bool Replaced(MethodBase m)
        {
            // Harmony returns null when the method has no patches at all.
            HarmonyLib.Patches p = Harmony.GetPatchInfo(m);
            if (p == null) return false;
            // Only a prefix from this owner that returns bool can skip the original. A void prefix
            // always lets the original run, so it does not count.
            foreach (Patch x in p.Prefixes)
            {
                if (x.owner == "talmeVik.valheim.ui" && x.PatchMethod != null
                    && x.PatchMethod.ReturnType == typeof(bool)) return true;
            }
            // Any transpiler from this owner rewrites the original's body, so its presence alone
            // counts as replacing.
            foreach (Patch x in p.Transpilers)
            {
                if (x.owner == "talmeVik.valheim.ui") return true;
            }
            return false;
        }

        public sealed class Target
        {
            public MethodBase Method;
            public string Key, Guid, Name, Version;
        }

        /// <summary>
        /// Game assemblies are told apart by this name prefix alone.
        /// </summary>
        static bool Game(Assembly a)
        {
            return a.GetName().Name.StartsWith("assembly_", StringComparison.Ordinal);
        }

        public static string Dump()
        {
            // Each target's key and hash become one tab-separated line. Each plugin GUID seen is
            // recorded once, with its current version, as a "# mod" header line.
            List<Target> targets = Targets();
            List<string> lines = new List<string>(targets.Count);
            SortedDictionary<string, string> mods = new SortedDictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < targets.Count; i++)
            {
                lines.Add(targets[i].Key + "\t" + Hash(targets[i].Method));
                if (targets[i].Guid != null) mods[targets[i].Guid] = targets[i].Version;
            }
            // Ordinal rather than the platform culture: the checked-in table
            // must diff cleanly.
            lines.Sort(StringComparer.Ordinal);

            StringBuilder b = new StringBuilder(8192);
            // The header line takes the running game's version, which Load reads back as _table.
            b.Append("# valheim ").Append(Version.GetVersionString(false)).Append('\n');
            foreach (KeyValuePair<string, string> m in mods) b.Append("# mod ").Append(m.Key).Append(' ').Append(m.Value).Append('\n');
            for (int i = 0; i < lines.Count; i++) b.Append(lines[i]).Append('\n');
            return b.ToString();
        }

        static void Load()
        {
            // Table format, one item per line: "# valheim <version>", "# mod <guid> <version>", or
            // "<key>\t<hash>". Lines matching none of these, including any other "#" line, are
            // ignored.
            Dictionary<string, string> map = new Dictionary<string, string>(256, StringComparer.Ordinal);
            Dictionary<string, string> mods = new Dictionary<string, string>(32, StringComparer.Ordinal);
            using (Stream s = typeof(VanillaCheck).Assembly.GetManifestResourceStream(Resource))
            {
                // If the resource is missing, both maps stay empty. Every game target then counts
                // as unknown and every plugin target as unrecorded.
                if (s != null)
                {
                    using (StreamReader r = new StreamReader(s))
                    {
                        string line;
                        while ((line = r.ReadLine()) != null)
                        {
                            if (line.StartsWith("# valheim ", StringComparison.Ordinal))
                            {
                                _table = line.Substring(10).Trim();
                                continue;
                            }
                            if (line.StartsWith("# mod ", StringComparison.Ordinal))
                            {
                                string it = line.Substring(6).Trim();
                                // The split is at the last space, so "some.guid 1.2.3" gives the
                                // key "some.guid" and the version "1.2.3".
                                int sp = it.LastIndexOf(' ');
                                if (sp > 0) mods[it.Substring(0, sp)] = it.Substring(sp + 1);
                                continue;
                            }
                            int tab = line.IndexOf('\t');
                            // A tab at position 0 would mean an empty key, so such a line is
                            // dropped. If a key appears twice, the later line wins.
                            if (tab > 0) map[line.Substring(0, tab)] = line.Substring(tab + 1).Trim();
                        }
                    }
                }
            }
            // Both maps are filled completely before they are published; Run reads them from the
            // worker thread.
            _mods = mods;
            _map = map;
        }

        static void Run(List<Target> targets)
        {
            try
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    Target t = targets[i];

                    // A mod the table has no version for cannot be compared.
                    if (t.Guid != null && !_mods.ContainsKey(t.Guid))
                    {
                        // Such targets are counted before the game/mod tally, so they never appear
                        // in GameCount, ModCount or Total.
                        Interlocked.Increment(ref _unrecorded);
                        continue;
                    }

                    if (t.Guid == null) Interlocked.Increment(ref _game); else Interlocked.Increment(ref _mod);

                    string expected;
                    // A target with no entry in the table is counted in GameCount or ModCount but
                    // also as unknown, and is listed for MissingKeys. It is never hashed.
                    if (!_map.TryGetValue(t.Key, out expected))
                    {
                        Interlocked.Increment(ref _unknown);
                        lock (Missing) Missing.Add(t.Key);
                        continue;
                    }

                    // When the drill is armed for this key, the word "drill" is compared instead
                    // of a real hash. Dump never writes that word, so the key is reported as
                    // changed.
                    string hash = FaultDrill.FakeChange(t.Key) ? "drill" : Hash(t.Method);
                    if (hash == expected) continue;

                    Interlocked.Increment(ref _changed);
                    lock (Diff) Diff.Add(t.Key);

                    if (t.Guid == null)
                    {
                        Faults.Report(2, t.Key,
                            "Valheim " + Version.GetVersionString(false) + " changed this method; "
                            + "the mod's replacement was written for " + (_table ?? "?"),
                            "hash " + expected + " -> " + hash);
                    }
                    else
                    {
                        // The title names the plugin and the bare method key, without the GUID.
                        // The text compares the plugin's current version with the version the
                        // table recorded.
                        Faults.Report(2, t.Name + " · " + Key(t.Method),
                            t.Name + " " + t.Version + " changed this method; the mod's patch on it was made for "
                            + t.Name + " " + _mods[t.Guid],
                            "hash " + expected + " -> " + hash);
                    }
                }
            }
            catch (Exception e)
            {
                // A throw ends the rest of this batch and is reported as a single fault. Counts
                // for targets not yet reached are simply missing.
                Faults.Report(1, "VanillaCheck", e.GetType().Name + ": " + e.Message, e.StackTrace);
            }

            if (Interlocked.Decrement(ref _pending) == 0)
            {
                Plugin.Log.LogInfo("TalmeVik UI: vanilla check " + Summary());
            }
        }

        /// <summary>
        /// The key the table is keyed by.
        /// </summary>
        public static string Key(MethodBase m)
        {
            // For example, a method Bar(int, string[]) on type N.Foo gives
            // "N.Foo.Bar(System.Int32,System.String[])". Overloads differ only in the parameter
            // list.
            return Tn(m.DeclaringType) + "." + m.Name + "(" + Params(m) + ")";
        }

        static string Params(MethodBase m)
        {
            ParameterInfo[] ps = m.GetParameters();
            StringBuilder b = new StringBuilder(64);
            for (int i = 0; i < ps.Length; i++)
            {
                if (i > 0) b.Append(',');
                b.Append(Tn(ps[i].ParameterType));
            }
            return b.ToString();
        }

        static string Tn(Type t)
        {
            if (t == null) return "?";
            // Type names are built recursively. For example, List<string> becomes
            // "System.Collections.Generic.List`1<System.String>", and a by-ref int becomes
            // "System.Int32&".
            if (t.IsByRef) return Tn(t.GetElementType()) + "&";
            if (t.IsArray) return Tn(t.GetElementType()) + "[]";
            // A generic parameter has FullName null, which would key an entry
            // as nothing at all.
            if (t.IsGenericParameter) return "!" + t.Name;
            if (t.IsGenericType && !t.IsGenericTypeDefinition)
            {
                Type[] a = t.GetGenericArguments();
                StringBuilder b = new StringBuilder(64);
                b.Append(Tn(t.GetGenericTypeDefinition())).Append('<');
                for (int i = 0; i < a.Length; i++)
                {
                    if (i > 0) b.Append(',');
                    b.Append(Tn(a[i]));
                }
                return b.Append('>').ToString();
            }
            return t.FullName ?? t.Name;
        }

        /// <summary>
        /// This naming is used only inside the hash. It uses "::" and differs from Key, so changing
        /// either one changes stored values of its own kind only.
        /// </summary>
        static string Member(MemberInfo m)
        {
            if (m == null) return "?";
            if (m is Type t1) return Tn(t1);

            if (m is MethodBase mb)
                return Tn(mb.DeclaringType) + "::" + mb.Name + "(" + Params(mb) + ")";

            return Tn(m.DeclaringType) + "::" + m.Name;
        }

        public static string Hash(MethodBase m)
        {
            // A method with no IL body, such as an abstract or extern one, hashes to the fixed
            // word "nobody".
            MethodBody body = m.GetMethodBody();
            if (body == null) return "nobody";

            byte[] il = body.GetILAsByteArray();
            Module module = m.Module;
            // The generic arguments of the type and the method are passed to ResolveMember, so
            // tokens that refer to generic instantiations can be resolved.
            Type[] ta = (m.DeclaringType != null && m.DeclaringType.IsGenericType)
                ? m.DeclaringType.GetGenericArguments() : null;
            Type[] ma = m.IsGenericMethod ? m.GetGenericArguments() : null;

            ulong h = 0xCBF29CE484222325UL;
            int i = 0;

            while (i < il.Length)
            {
                byte b = il[i++];
                // 0xFE starts a two-byte opcode, and the next byte indexes Two. Every other byte
                // indexes One.
                OpCode op = b == 0xFE && i < il.Length ? Two[il[i++]] : One[b];
                // The opcode is mixed as its full 16-bit value, low byte first, so one-byte and
                // two-byte opcodes cannot mix to the same input.
                h = Mix(h, (ushort)op.Value);

                switch (op.OperandType)
                {
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        h = Bytes(h, il, ref i, 1);
                        break;

                    case OperandType.InlineVar:
                        h = Bytes(h, il, ref i, 2);
                        break;

                    case OperandType.InlineBrTarget:
                    case OperandType.InlineI:
                    case OperandType.ShortInlineR:
                        h = Bytes(h, il, ref i, 4);
                        break;

                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        h = Bytes(h, il, ref i, 8);
                        break;

                    case OperandType.InlineSwitch:
                        // A switch operand is a 4-byte count n followed by n 4-byte branch
                        // offsets. For example, n = 3 hashes 4 + 12 bytes.
                        int n = BitConverter.ToInt32(il, i);
                        h = Bytes(h, il, ref i, 4);
                        h = Bytes(h, il, ref i, 4 * n);
                        break;

                    case OperandType.InlineString:
                        // The string's text is hashed rather than its token. Renumbered tokens
                        // leave the hash alone, while edited literal text changes it. A string
                        // that cannot be resolved hashes as "?".
                        h = Str(h, Resolve(() => module.ResolveString(BitConverter.ToInt32(il, i))));
                        i += 4;
                        break;

                    case OperandType.InlineSig:
                        // Signature tokens are not resolved. Every calli or standalone signature
                        // adds the same fixed word, so only its presence counts.
                        h = Str(h, "sig");
                        i += 4;
                        break;

                    case OperandType.InlineNone:
                        break;

                    default:
                        // Call/callvirt/newobj (Method), ldfld/stfld/ldflda
                        // (Field), ldtoken (Type) and any other member reference
                        // carry a 4-byte token, and resolving the token is what
                        // catches "the method this calls was replaced".
                        int tok = BitConverter.ToInt32(il, i);
                        h = Str(h, Resolve(() => Member(module.ResolveMember(tok, ta, ma))));
                        i += 4;
                        break;
                }
            }

            // The 64-bit hash is written as 16 lowercase hex digits, the form Dump stores and Run
            // compares against.
            return h.ToString("x16");
        }

        static string Resolve(Func<string> f)
        {
            try { return f(); } catch (Exception) { return "?"; }
        }

        // FNV-1a over opcodes, operand bytes and resolved names.

        static ulong Mix(ulong h, int v)
        {
            // Each 16-bit value is folded in as two bytes, low byte first. For example, 0x0A mixes
            // 0x0A and then 0x00.
            h = (h ^ (byte)v) * 0x100000001B3UL;
            return (h ^ (byte)(v >> 8)) * 0x100000001B3UL;
        }

        static ulong Bytes(ulong h, byte[] il, ref int i, int n)
        {
            // Stops at the end of the IL, so a cut-off operand hashes only the bytes that are
            // present.
            for (int c = 0; c < n && i < il.Length; c++) h = (h ^ il[i++]) * 0x100000001B3UL;
            return h;
        }

        static ulong Str(ulong h, string s)
        {
            for (int c = 0; c < s.Length; c++) h = Mix(h, s[c]);
            // A closing zero marks where each string ends, so "ab" followed by "c" hashes
            // differently from "a" followed by "bc".
            return Mix(h, 0);
        }
    }
}
