using UnityEngine;

namespace Keystone
{
    /// <summary>A line that says which box the rows under it belong to.</summary>
    public sealed class Heading : Setting
    {
        internal Heading(string label) : base(null, label, null) { }

        internal override void Read(string text) { }
        internal override string Write() { return ""; }
        internal override void Reset() { }
        internal override bool AsInstalled { get { return true; } }
        internal override void Draw() { GUILayout.Label("<b>" + Label + "</b>", Host.Rich); }
    }
}
