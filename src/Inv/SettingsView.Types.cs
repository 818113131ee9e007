/*
 * Declares helper types nested in the settings view: a feature record whose text and state come
 * from delegates evaluated on each call, an enum of element kinds, and a row-building callback
 * signature.
 */
using BepInEx.Configuration;
using LanlaNia.Core;
using LanlaNia.Map;
using LanlaNia.Mods;
using LanlaNia.Net;
using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LanlaNia.Inv
{
    public sealed partial class SettingsView
    {
        private struct Feat
        {
            public Func<string> Title;
            public Func<string> Sec;
            public Func<string> Why;
            public string Card;
            public Func<bool> Get;
            public Func<bool> Enabled;
            public Action<bool> Set;
            public int Tab;
        }

        private enum Kind
        {
            Static,
            Head,
            TabHead,
            Row,
            Card,
        }

        /// <summary>
        /// Taking y by ref lets each callback advance the shared vertical position that the caller
        /// sees afterwards.
        /// </summary>
        private delegate void Rows(ref float y);
    }
}
