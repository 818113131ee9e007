using System;
using BepInEx.Configuration;
using LanlaNia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LanlaNia.Hud
{
    // One row of the editor: a label on the left, and on the right either a switch
    // (Bool), a set of switches (Set), a stepper (Int, Float) or a text box (String).
    public sealed class EditToggle
    {
        /// <summary>
        /// Names the switch; read each time it is drawn.
        /// </summary>
        public Func<string> Label;
        public Func<bool> Get;
        public Action<bool> Set;
        // Disabled, not hidden.
        public Func<bool> Enabled;
    }

    public sealed class EditOption
    {
        // Which tab a widget is drawn under.
        public const int TabLook = 0, TabContent = 1, TabBehavior = 2, TabAttach = 3,
            TabCaption = 4, TabColors = 5;

        /// <summary>
        /// One of the Tab constants below.
        /// </summary>
        public int Tab;

        /// <summary>
        /// Decides which of the field groups below are used; the others can stay null.
        /// </summary>
        public EditKind Kind;
        public Func<string> Label;
        /// <summary>
        /// Like EditToggle.Enabled: the row is disabled, not hidden.
        /// </summary>
        public Func<bool> Enabled;

        // Bool, and Choice (two entries).
        public Func<bool> GetB; public Action<bool> SetB;

        // Set: one switch per entry.
        public EditToggle[] Items;
        // Choice and Palette: the entries' names.
        public Func<string[]> Names;
        // Choice, Int and Palette.
        public Func<int> GetI; public Action<int> SetI;

        // Float: min, max, step and a formatter for the number shown.
        public float Min, Max, Step;
        public Func<float> GetF; public Action<float> SetF;
        public Func<float, string> Fmt;

        // String, and Path: the box's stored text, and the length it is cut at.
        public Func<string> GetS; public Action<string> SetS; public int Limit;
    }
}
