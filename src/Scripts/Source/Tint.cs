/*
 * Holds one player-chosen colour, keeping the installed colour beside the current one. It is saved
 * as four comma-separated channels, read back from three or four, and edited in a mixer that the
 * swatch or button opens. Mixer results pass through Value, which calls Touch only on a real
 * change.
 */
using System;
using UnityEngine;

namespace Keystone
{
    /// <summary>A colour the player picks.</summary>
    public sealed class Tint : Setting
    {
        readonly Color first;
        Color value;
        bool open;

        internal Tint(string key, string label, string hint, Color value) : base(key, label, hint) { first = this.value = value; }

        public Color Value { get { return value; } set { if (value == this.value) return; this.value = value; Touch(); } }
        public static implicit operator Color(Tint tint) { return tint.value; }

        internal override void Read(string text)
        {
            string[] part = text.Split(',');
            // Three parts leave alpha at 1; fewer than three throw.
            value = new Color(float.Parse(part[0], Plain), float.Parse(part[1], Plain), float.Parse(part[2], Plain),
                              part.Length > 3 ? float.Parse(part[3], Plain) : 1f);
        }
        internal override string Write() { return value.r.ToString("F3", Plain) + "," + value.g.ToString("F3", Plain) + "," + value.b.ToString("F3", Plain) + "," + value.a.ToString("F3", Plain); }
        internal override void Reset() { if (value != first) { value = first; Touch(); } }
        /// <summary>
        /// Write keeps three decimals, so a read-back channel can be off by up to 0.0005; the
        /// 0.0006 margin still counts it as installed.
        /// </summary>
        internal override bool AsInstalled { get { return Mathf.Abs(value.r - first.r) < 0.0006f && Mathf.Abs(value.g - first.g) < 0.0006f && Mathf.Abs(value.b - first.b) < 0.0006f && Mathf.Abs(value.a - first.a) < 0.0006f; } }

        internal override void Draw()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(Name, GUILayout.Width(150f));
            if (Host.Pick(value, 46f, 18f)) open = !open;
            if (GUILayout.Button(open ? "done" : "change", GUILayout.Width(64f))) open = !open;
            GUILayout.EndHorizontal();
            if (open) Value = Host.Mixer(value, "keystone:" + Owner.Name + ":" + Key + ":colour");
        }
    }
}
