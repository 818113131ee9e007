// Small working replacement for the shared TalmeVik API (not the published assembly): one tab a mod adds to the character window's tabs.
using System;
using UnityEngine;

namespace TalmeVik.API
{
    public class CharacterTab
    {
        public string Owner { get; }
        public string Id { get; }
        readonly Func<string> _title;
        readonly Action _click;

        public Sprite Icon { get; set; }
        public string IconName { get; set; }
        // The tab shows as on (its window is open).
        public Func<bool> Active { get; set; }
        public string TipText { get; set; }
        public bool Shown { get; set; } = true;
        // A badge number; 0 or less shows none.
        public int Count { get; set; }

        internal CharacterTab(string owner, string id, Func<string> title, Action click)
        {
            Owner = owner; Id = id; _title = title; _click = click;
        }

        public string Text
        {
            get { try { return _title != null ? _title() ?? Id : Id; } catch { return Id; } }
        }

        public bool On
        {
            get { try { return Active != null && Active(); } catch { return false; } }
        }

        public void Click() => _click?.Invoke();
    }
}
