/*
 * Keeps a history of one character's statistics, both in memory and in a binary file under the
 * BepInEx config folder. Tick runs each frame and about every five seconds calls Ensure, which
 * switches files when the profile changes: it saves the old history if it has unsaved changes,
 * loads the new one, or takes a first snapshot. Played time builds up in Tick, and each Interval
 * adds a forced snapshot. Take copies all N stat values into a Snap. Version increases on every
 * change so readers can tell when to rebuild. Delta compares a live total with the snapshot
 * nearest the requested age.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace LanlaNia.Inv
{
    // Every character's own statistics, over a long record. The store keeps raw totals, so the span a
    // total covers is not derivable from one sample: snapshots are taken on a slow cadence.
    public static class StatHistory
    {
        /// <summary>
        /// Number of stat slots stored per snapshot; the stat types are read by index from 0 to
        /// N-1.
        /// </summary>
        public const int N =205;
        const int Magic = 0x53545348;             // "STSH"
        const int FileVersion = 1;
        const float Interval = 3600f;             // seconds of played time between snapshots
        /// <summary>
        /// Non-forced snapshots closer together than ten minutes of real time are rejected.
        /// </summary>
        const long MinGap = TimeSpan.TicksPerMinute * 10;
        /// <summary>
        /// Thin runs once the list passes Cap, and it never touches the newest Recent snapshots.
        /// </summary>
        const int Cap = 3000;
        const int Recent = 500;

        /// <summary>
        /// Real is the UTC time in ticks, Day is the world day or 0 without an environment, and V
        /// holds the stat values indexed by stat type.
        /// </summary>
        public sealed class Snap
        {
            public long Real;
            public int Day;
            public float[] V;
        }

        /// <summary>
        /// Oldest first, because Take appends.
        /// </summary>
        public static readonly List<Snap> All = new List<Snap>(256);
        public static int Version;

        static string _file;
        /// <summary>
        /// _dirty marks unsaved snapshots; _played is the time since the last scheduled snapshot;
        /// _check counts down to the next Ensure.
        /// </summary>
        static bool _dirty;
        static float _played;
        static float _check;

        static string FilePath()
        {
            PlayerProfile pr = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // No game or no profile filename means no file, which pauses recording.
            if (pr == null || string.IsNullOrEmpty(pr.GetFilename()))
                return null;
            return Path.Combine(
                Path.Combine(Path.Combine(Paths.ConfigPath, "TalmeVik-UI"), "stats"),
                pr.GetFilename() + ".dat");
        }

        static PlayerProfile.PlayerStats Raw()
        {
            PlayerProfile pr = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // The stats are read from the profile's first m_playerStats entry.
            return pr != null ? pr.m_playerStats[0] : null;
        }

        public static float Current(PlayerStatType t)
        {
            PlayerProfile.PlayerStats ps = Raw();
            float v;
            // Gives 0 when there is no profile or the stat has never been set.
            return ps != null && ps.m_stats.TryGetValue(t, out v) ? v : 0f;
        }

        // Reopen (or open) the file for whoever is playing now.
        public static void Ensure()
        {
            string f = FilePath();
            // Does nothing when the same profile is still playing.
            if (f == _file)
                return;
            // Saved before the switch so the previous character's unsaved snapshots are kept.
            if (_file != null && _dirty)
                Save();
            _file = f;
            _dirty = false;
            _played = 0f;
            All.Clear();
            Version++;
            if (f == null)
                return;
            if (File.Exists(f))
            {
                // An unreadable file is logged and replaced by a new history; the partly filled
                // list is cleared first.
                try { Load(f); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Statistics history could not be read, starting a new one: " + e.Message);
                    All.Clear();
                }
            }
            // A new or empty history gets an immediate baseline snapshot.
            if (All.Count == 0)
                Take(true);
            Version++;
        }

        // One snapshot of the current totals; repeats of an unchanged set are dropped.
        public static bool Take(bool force)
        {
            PlayerProfile.PlayerStats ps = Raw();
            if (ps == null || _file == null)
                return false;
            long now = DateTime.UtcNow.Ticks;
            Snap last = All.Count > 0 ? All[All.Count - 1] : null;
            if (!force && last != null && now - last.Real < MinGap)
                return false;
            float[] v = new float[N];
            // Starts true only when there is a previous snapshot, and any differing value turns it
            // false.
            bool same = last != null;
            for (int i = 0; i < N; i++)
            {
                float x;
                v[i] = ps.m_stats.TryGetValue((PlayerStatType)i, out x) ? x : 0f;
                if (same && last.V[i] != v[i])
                    same = false;
            }
            // Forced snapshots are kept even when nothing changed.
            if (same && !force)
                return false;
            All.Add(new Snap { Real = now, Day = EnvMan.instance ? EnvMan.instance.GetDay() : 0, V = v });
            if (All.Count > Cap)
                Thin();
            _dirty = true;
            Version++;
            return true;
        }

        // Drop every other old snapshot so the history stays inside Cap.
        static void Thin()
        {
            // Walks from high to low so the indices still to remove stay valid. With 3001
            // snapshots it removes indices 2500, 2498 and so on down to 2, which is 1250 of them
            // and leaves 1751; indices 0 and 1 and the newest 500 survive.
            for (int i = All.Count - Recent - 1; i >= 1; i -= 2)
                All.RemoveAt(i);
        }

        public static void Tick(float dt)
        {
            _check -= dt;
            // While no file is open, Ensure is retried every frame instead of every five seconds.
            if (_check <= 0f || _file == null)
            {
                _check = 5f;
                Ensure();
            }
            if (_file == null)
                return;
            _played += dt;
            if (_played >= Interval)
            {
                _played = 0f;
                Take(true);
            }
        }

        public static void Save()
        {
            if (!_dirty || _file == null)
                return;
            // Cleared before writing, so a failed save is only retried after the next snapshot.
            _dirty = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                // Writes a temporary file first and only then replaces the old one, so a failed
                // write leaves the old file in place.
                string tmp = _file + ".tmp";
                using (BinaryWriter w = new BinaryWriter(File.Create(tmp)))
                {
                    w.Write(Magic);
                    w.Write(FileVersion);
                    // Layout: magic, version, values per snapshot and count, then for each
                    // snapshot its ticks, day and N floats.
                    w.Write(N);
                    w.Write(All.Count);
                    for (int i = 0; i < All.Count; i++)
                    {
                        w.Write(All[i].Real);
                        w.Write(All[i].Day);
                        for (int k = 0; k < N; k++)
                            w.Write(All[i].V[k]);
                    }
                }
                if (File.Exists(_file))
                    File.Delete(_file);
                File.Move(tmp, _file);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Statistics history could not be saved: " + e.Message);
            }
        }

        static void Load(string f)
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(f)))
            {
                if (r.ReadInt32() != Magic || r.ReadInt32() != FileVersion)
                    throw new InvalidDataException("unknown file");
                // The stored count per snapshot may differ from N: extra values are read and
                // dropped, and missing ones stay 0.
                int n = r.ReadInt32();
                int cnt = r.ReadInt32();
                for (int i = 0; i < cnt; i++)
                {
                    Snap s = new Snap { Real = r.ReadInt64(), Day = r.ReadInt32(), V = new float[N] };
                    for (int k = 0; k < n; k++)
                    {
                        float x = r.ReadSingle();
                        if (k < N)
                            s.V[k] = x;
                    }
                    All.Add(s);
                }
            }
        }

        // Change in one stat over about the span asked. When the history reaches that far back it is
        // exact; when it does not, the oldest snapshot is used and the range says so.
        public static float Delta(PlayerStatType t, long spanTicks, out bool full)
        {
            full = false;
            if (All.Count == 0)
                return 0f;
            int i = (int)t;
            float now = Current(t);
            long cut = DateTime.UtcNow.Ticks - spanTicks;
            Snap baseSnap = null;
            // Searches newest first, so it picks the latest snapshot at or before the cutoff; with
            // hourly snapshots and a one-day span, that is the one just over 24 hours old.
            for (int k = All.Count - 1; k >= 0; k--)
                if (All[k].Real <= cut)
                {
                    baseSnap = All[k];
                    full = true;
                    break;
                }
            if (baseSnap == null)
                baseSnap = All[0];
            // Uses the live total, so changes since the newest snapshot are counted too.
            return now - baseSnap.V[i];
        }
    }
}
