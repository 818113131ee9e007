using System;
using System.Text;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Profiling;

namespace LanlaNia.Core {
  // Lightweight per-frame timing of the mod's own UI work, for the Perf page.
  // Instrumented only at a few coarse spots (the per-frame update passes, the
  // slot-rebind cascade, element creation, TMP text assignment). Off by default;
  // it has no cost while off. Families (Skin/Grid) run everywhere, so they have
  // their own slots instead of adding to the per-frame total. The same numbers go
  // to the log every five seconds and whenever a frame takes longer than 45 ms.
  public static class Perf {
    /// <summary>
    /// Fixed slot ids index the Names and counter arrays directly; Base is both the number of fixed
    /// slots and the first id handed out by Slot().
    /// </summary>
    public const int Hud = 0, Hotbar = 1, InvGui = 2, InvView = 3, PlayerUpd = 4, Map = 5, Adopt = 6, Layout = 7,
      View = 8, Chest = 9, Craft = 10, Tabs = 11, Dlg = 12, Tip = 13, Show = 14, Skin = 15, Grid = 16, Status = 17,
      Minimap = 18, Compass = 19, Vitals = 20, Center = 21, Enemies = 22, Build = 23, Msg = 24, CraftList = 25,
      CraftDetail = 26, Preview = 27, Base = 28;

    static string[] Names = new string[] { "hud", "hotbar", "invgui", "invview", "player", "map", "adopt", "layout",
      "view", "chest", "craft", "tabs", "dlg", "tip", "show", "skin", "grid", "hud.status", "hud.minimap",
      "hud.compass", "hud.vitals", "hud.center", "hud.enemies", "hud.build/hints", "hud.msg", "craft.list",
      "craft.detail", "hud.preview" };
    public static int Count { get; private set; } = Base;
    static double[] Acc = new double[Base], Max = new double[Base], Cur = new double[Base], LAcc = new double[Base], LMax = new double[Base],
      Avg = new double[Base];
    static int[] Calls = new int[Base];
    static bool[] Used = new bool[Base];
    public static string Screen = "";
    public static bool On;
    public static int Version;

    // Dynamic slots for instrumented entry points that aren't on the fixed list.
    // An already registered name returns its slot; a new one grows the arrays in
    // place. Nested slots were started inside an entry point and aren't summed a
    // second time into the frame total.
    public static string LastLog;
    public static int Slot(string name) {
      for (int i = Base; i < Count; i++) {
        if (Names[i] == name) return i;
      }
      int n = Count + 1;
      Array.Resize(ref Names, n);
      Array.Resize(ref Acc, n);
      Array.Resize(ref Max, n);
      Array.Resize(ref Calls, n);
      Array.Resize(ref Cur, n);
      Array.Resize(ref LAcc, n);
      Array.Resize(ref LMax, n);
      Array.Resize(ref LAlloc, n);
      Array.Resize(ref Nested, n);
      Array.Resize(ref Avg, n);
      Array.Resize(ref Used, n);
      Names[Count] = name;
      Count = n;
      return n - 1;
    }
    public static int SubSlot(string name) { int s = Slot(name); Nested[s] = true; return s; }

    const float LogEvery = 5f;
    // a frame slower than this counts as a spike
    const float SpikeMs = 45;
    static int LFrames, LSpikes, LGc, _gc = -1;
    static float LDtSum, LDtMax, LLogAt;
    static long _lMem;
    // allocations charged per slot over the five-second log window, from the mono
    // heap growth between Begin and End
    static double[] LAlloc = new double[Base];
    static StringBuilder Sb = new StringBuilder(1024), LLb = new StringBuilder(1024);
    static bool[] Nested = new bool[Base];
    static double MsPerTick = 1000.0 / Stopwatch.Frequency;
    // stopwatch ticks go straight from End() into the current frame; hotbar and
    // inventory view are left out of the mod's own sum

    // heap before/after an instrumented region goes on a stack next to the
    // stopwatch start, so the five-second log can charge allocations to slots
    public static long Begin() {
      if (!On) return 0;
      // Past MaxSlots levels of nesting the depth still counts but no heap reading is kept, so
      // End() stays balanced and charges no allocation to those levels.
      if (AD < AStack.Length) AStack[AD] = Profiler.GetMonoUsedSizeLong();
      AD++;
      return Stopwatch.GetTimestamp();
    }
    public static void End(int slot, long start) {
      if (!On) return;
      double ms = (Stopwatch.GetTimestamp() - start) * MsPerTick;
      if (AD > 0) {
        AD--;
        if (AD < AStack.Length) {
          long a = Profiler.GetMonoUsedSizeLong() - AStack[AD];
          // A shrinking heap (a collection inside the region) is dropped, not charged as negative.
          if (a > 0) LAlloc[slot] += a;
        }
      } Acc[slot] += ms; Cur[slot] += ms;
      if (ms > Max[slot]) Max[slot] = ms;
      Calls[slot]++;
      // Hotbar and inventory view time is still kept per slot but never reaches FrameMod.
      if (slot == Hotbar || slot == InvView) return;
      // Only the first six fixed slots and non-nested dynamic slots add to the frame total, so
      // time in a slot nested inside another is counted once.
      if (slot < 6 || slot >= Base && !Nested[slot]) FrameMod += ms;
    }

    const int MaxSlots = 64;
    static long[] AStack = new long[MaxSlots];
    static int AD;
    static double FrameMod, ModSum, ModMax, LModSum, LModMax;
    static int Frames, Tmp;
    static float Next, DtSum, DtMax;
    static bool Hooked;
    public static void Frame() {
      if (!On) return;
      // The TMP text hook, the first log deadline and the heap baseline are set on the first frame
      // with timing on.
      if (!Hooked) {
        Hooked = true;
        TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnText);
        LLogAt = Time.unscaledTime + LogEvery;
        _lMem = GC.GetTotalMemory(false);
      }
      // Resetting the depth each frame keeps a Begin() without its End() from shifting every later
      // heap reading.
      AD = 0;
      float dt = Time.unscaledDeltaTime;
      int g = GC.CollectionCount(0), gc = g - _gc;
      // The first frame only sets the baseline count, since _gc starts at -1.
      bool gcHit = _gc >= 0 && gc != 0;
      if (gcHit) LGc += gc;
      _gc = g;
      // Spikes are ignored until more than 30 frames are counted, so startup hitches don't trigger
      // reports. This runs before FrameMod and Cur are cleared, so the report shows the slow
      // frame's own numbers.
      if (dt * 1000 > SpikeMs && Frames + LFrames > 30) Spike(dt, gcHit);
      Frames++;
      LFrames++;
      ModSum += FrameMod;
      LModSum += FrameMod;
      if (FrameMod > ModMax) ModMax = FrameMod;
      if (FrameMod > LModMax) LModMax = FrameMod;
      FrameMod = 0;
      for (int i = 0; i < Count; i++) {
        LAcc[i] += Cur[i];
        if (Cur[i] > LMax[i]) LMax[i] = Cur[i];
        Cur[i] = 0;
      }
      DtSum += dt;
      LDtSum += dt;
      if (dt > DtMax) DtMax = dt;
      if (dt > LDtMax) LDtMax = dt;
      if (Time.unscaledTime >= LLogAt) WriteLog();
      if (Time.unscaledTime < Next) return;
      Next = Time.unscaledTime + 1;
      // Divides by at least one, so an empty window shows zeros instead of NaN.
      int n = Frames > 0 ? Frames : 1;
      Sb.Length = 0;
      Sb.Append("TalmeVik UI  ").Append((ModSum / n).ToString("F3")).Append(" ms/frame  max ")
        .Append(ModMax.ToString("F2")).Append(" ms\n");
      Sb.Append("frame ").Append((DtSum / n * 1000).ToString("F1")).Append(" ms  max ")
        .Append((DtMax * 1000).ToString("F1")).Append(" ms  fps ").Append((n / (DtSum > 0 ? DtSum : 1)).ToString("F0"))
        .Append("  tmp/frame ").Append(((float)Tmp / n).ToString("F2"));
      for (int i = 0; i < Count; i++)
        if (Calls[i] > 0 || i < 6 || i >= Base) {
          Sb.Append("\n").Append(Names[i]).Append("  ").Append((Acc[i] / n).ToString("F3"))
            .Append(" ms  max ").Append(Max[i].ToString("F2")).Append("  x").Append(Calls[i]);
        }
      Screen = Sb.ToString();
      // Version goes up each time Screen is rebuilt, so the page can tell a new summary from an
      // old one.
      Version++;
      for (int i = 0; i < Count; i++) {
        Acc[i] = 0;
        Max[i] = 0;
        Calls[i] = 0;
      }
      Frames = 0; Tmp = 0; DtSum = 0; DtMax = 0; ModSum = 0; ModMax = 0;
    }
    static float _spikeNext;
    static int _spikeQuiet;
    // per-spike report of the frame that was slow: which timed slots were active,
    // with their per-frame total; at most one report a second
    static void Spike(float dt, bool gcHit) {
      LSpikes++;
      // Spikes inside one second of the last report are only counted; the next report gives how
      // many there were.
      if (Time.unscaledTime < _spikeNext) {
        _spikeQuiet++;
        return;
      }
      _spikeNext = Time.unscaledTime + 1;
      LLb.Length = 0;
      LLb.Append("[perf] spike ").Append((dt * 1000).ToString("F0")).Append(" ms (avg ")
        .Append((LFrames > 0 ? LDtSum / LFrames * 1000 : 0).ToString("F1")).Append(" ms)");
      LLb.Append(", TalmeVik UI ").Append(FrameMod.ToString("F2")).Append(" ms");
      if (gcHit) LLb.Append(", GC collected this frame");
      if (_spikeQuiet > 0) {
        LLb.Append(", ").Append(_spikeQuiet).Append(" more since the last report");
        _spikeQuiet = 0;
      }
      // Cur still holds this frame's per-slot times, because Frame() clears them only after
      // calling Spike().
      AppendTop(LLb, Cur, 4, 0.05);
      Plugin.Log.LogInfo(LLb.ToString());
    }

    static void WriteLog() {
      LLogAt = Time.unscaledTime + LogEvery;
      int n = LFrames > 0 ? LFrames : 1;
      long mem = GC.GetTotalMemory(false);
      LLb.Length = 0;
      LLb.Append("[perf] ").Append(LogEvery.ToString("F0")).Append(" s: fps ")
        .Append((n / (LDtSum > 0 ? LDtSum : 1)).ToString("F0"))
        .Append(", frame ").Append((LDtSum / n * 1000).ToString("F1")).Append(" ms max ")
        .Append((LDtMax * 1000).ToString("F0"));
      LLb.Append(", spikes >").Append(SpikeMs.ToString("F0")).Append(" ms: ").Append(LSpikes);
      LLb.Append(", TalmeVik UI ").Append((LModSum / n).ToString("F3")).Append(" ms/frame max ").Append(LModMax.ToString("F2"));
      LLb.Append(", GC ").Append(LGc).Append(", heap ").Append((mem / 1048576.0).ToString("F0")).Append(" MB (")
        .Append(mem >= _lMem ? "+" : "").Append(((mem - _lMem) / 1048576.0).ToString("F1")).Append(")");
      LLb.Append(", screen ").Append(UnityEngine.Screen.width).Append('x').Append(UnityEngine.Screen.height);
      for (int i = 0; i < Count; i++) {
        Avg[i] = LAcc[i] / n; // average ms per frame over the window, like the page
      }
      AppendTop(LLb, Avg, 6, 0.005);
      LLb.Append(" | max:");
      AppendTop(LLb, LMax, 10, 0.2);
      for (int i = 0; i < Count; i++) {
        // Bytes to KB per second, e.g. 5,120,000 bytes over 5 s gives 1000 KB/s.
        Avg[i] = LAlloc[i] / 1024.0 / LogEvery; // KB/s over the window
      } LLb.Append(" | alloc KB/s:");
      AppendTop(LLb, Avg, 8, 0.5);
      LastLog = LLb.ToString();
      Plugin.Log.LogInfo(LastLog);
      for (int i = 0; i < Count; i++) {
        LAcc[i] = 0;
        LMax[i] = 0;
        LAlloc[i] = 0;
      }
      // This heap reading is the baseline for the next window's change.
      LFrames = 0; LDtSum = 0; LDtMax = 0; LModSum = 0; LModMax = 0; LSpikes = 0; LGc = 0; _lMem = mem;
    }

    // top `n` slots with value >= `min`, space-separated; used for the log lines
    static void AppendTop(StringBuilder sb, double[] v, int n, double min) {
      // Each pass takes the largest value not yet picked, so n passes list up to n slots in
      // falling order; values below min never show.
      for (int k = 0; k < Count; k++) Used[k] = false;
      for (int k = 0; k < n; k++) {
        int b = -1;
        for (int i = 0; i < Count; i++) {
          if (Used[i] || v[i] < min) continue;
          if (b < 0 || v[i] > v[b]) b = i;
        }
        if (b < 0) break;
        Used[b] = true;
        sb.Append(' ').Append(Names[b]).Append(' ').Append(v[b].ToString("F2"));
      }
    }

    /// <summary>
    /// Counts every TMP text change, not just the mod's own, for the tmp/frame figure.
    /// </summary>
    static void OnText(UnityEngine.Object o) => Tmp++;
  }
}
