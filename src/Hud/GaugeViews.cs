/*
 * Keeps one GaugeView per HudGauge and ticks them all from a single GaugeHost object that survives
 * scene loads, created on first Add. Add replaces any view of the same gauge, Update marks views
 * Dirty so their next Tick rebuilds, and Remove and Clear drop the views' HUD objects before
 * forgetting them.
 */
using System.Collections.Generic;
using TalmeVik.API;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Hud
{
    /// <summary>Holds the mods' gauges on the HUD and draws them every frame.</summary>
    public static class GaugeViews
    {
        private static readonly List<GaugeView> Views = new List<GaugeView>(4);
        private static GaugeHost _host;

        public static int Count => Views.Count;

        public static bool Add(HudGauge g)
        {
            // Removing first keeps at most one view per gauge; Add returns true in every case.
            Remove(g);
            Views.Add(new GaugeView(g));
            Host();
            return true;
        }

        public static void Remove(HudGauge g)
        {
            // Walks backwards so RemoveAt leaves unvisited indices valid.
            for (int i = Views.Count - 1; i >= 0; i--)
                if (ReferenceEquals(Views[i].G, g)) { Views[i].Drop(); Views.RemoveAt(i); }
        }

        public static void Update(HudGauge g)
        {
            for (int i = 0; i < Views.Count; i++)
                if (ReferenceEquals(Views[i].G, g)) Views[i].Dirty = true;
        }

        public static void Clear()
        {
            for (int i = 0; i < Views.Count; i++) Views[i].Drop();
            Views.Clear();
        }

        public static void Tick()
        {
            for (int i = 0; i < Views.Count; i++) Views[i].Tick();
        }

        private static void Host()
        {
            // Unity's null check also recreates the host if its object was destroyed.
            if (_host) return;
            GameObject go = new GameObject("LanlaNia_Gauges");
            HotReload.Track(go);
            Object.DontDestroyOnLoad(go);
            _host = go.AddComponent<GaugeHost>();
        }
    }

    /// <summary>Drives the gauges every frame.</summary>
    public sealed class GaugeHost : MonoBehaviour
    {
        private void Update() => GaugeViews.Tick();
    }
}
