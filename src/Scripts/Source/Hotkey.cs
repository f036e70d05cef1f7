using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Keystone
{
    /// <summary>A key the player gives to whatever the box is for, with whether something else has to be held down with it.</summary>
    ///
    /// <remarks>
    /// The preference screen cannot name keys itself, and a key read with Input.GetKey while somebody is busy with the machine is somebody typing at the machine.
    /// </remarks>
    public sealed class Hotkey : Setting
    {
        readonly KeyCode firstCode;
        readonly bool firstModifier;
        KeyCode code;
        bool modifier;

        /// <summary>The setting that is waiting for the next key in the air, at most one.</summary>
        internal static Hotkey Choosing;

        internal Hotkey(string key, string label, string hint, KeyCode code, bool modifier) : base(key, label, hint)
        {
            firstCode = this.code = code;
            // No key means no modifier either, so a box without a key is always written as plain
            // "None".
            firstModifier = this.modifier = modifier && code != KeyCode.None;
        }

        /// <summary>The key, or KeyCode.None for no key at all.</summary>
        public KeyCode Code { get { return code; } }
        /// <summary>True when the primary modifier has to be down with the key.</summary>
        public bool Modifier { get { return modifier; } }

        public void Set(KeyCode code, bool modifier)
        {
            // mouse buttons are not taken as keys
            if (code >= KeyCode.Mouse0 && code <= KeyCode.Mouse6) return;
            modifier = modifier && code != KeyCode.None;
            // Choosing the same key again changes nothing and touches nothing.
            if (code == this.code && modifier == this.modifier) return;
            this.code = code;
            this.modifier = modifier;
            Touch();
        }

        /// <summary>True on the frame the chosen key goes down, with the right modifier. Nobody typing, nobody choosing another key: a box with no hotkeys set costs nothing to ask.</summary>
        public bool Pressed { get { return code != KeyCode.None && Free && (Input.GetKeyDown(code) && GameSettings.MODIFIER_KEY.GetKey(false) == modifier); } }
        /// <summary>True for exactly as long as the chosen key is held, with the right modifier.</summary>
        public bool Held { get { return code != KeyCode.None && Free && (Input.GetKey(code) && GameSettings.MODIFIER_KEY.GetKey(false) == modifier); } }

        /// <summary>What the player chose, in words: "F9", "Option F2", "none".</summary>
        public string Shown { get { return code == KeyCode.None ? "none" : (modifier ? ModifierName + " " : "") + Say(code); } }

        /// <summary>The modifier key itself, in words, for the settings that only ever use it: it is not the same on a Mac keyboard as on a Windows one, and it already has a setting of its own in the game.</summary>
        public static string ModifierName
        {
            get
            {
                // Falls back to LeftAlt when the game's modifier setting or its primary key is not
                // there, so the name is always "Alt" or "Option" then.
                KeyCode key = GameSettings.MODIFIER_KEY != null && GameSettings.MODIFIER_KEY.primary != null ? GameSettings.MODIFIER_KEY.primary.code : KeyCode.LeftAlt;
                switch (key)
                {
                    case KeyCode.LeftAlt:
                    case KeyCode.RightAlt:
                    case KeyCode.AltGr:
                        return Application.platform == RuntimePlatform.OSXPlayer ? "Option" : "Alt";
                    case KeyCode.LeftControl:
                    case KeyCode.RightControl:
                        return "Ctrl";
                    case KeyCode.LeftCommand:
                    case KeyCode.RightCommand:
                        return Application.platform == RuntimePlatform.OSXPlayer ? "Cmd" : "Windows";
                    case KeyCode.LeftShift:
                    case KeyCode.RightShift:
                        return "Shift";
                    default:
                        return Say(key);
                }
            }
        }

        /// <summary>A key in words the player reads: "5", "Keypad 5", "Left Shift", "F9", "Page Down".</summary>
        public static string Say(KeyCode code)
        {
            // Alpha5 gives "5"; Keypad5 below gives "Keypad 5", so the two never read alike.
            if (code >= KeyCode.Alpha0 && code <= KeyCode.Alpha9) return ((int)code - (int)KeyCode.Alpha0).ToString(Plain);
            if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9) return "Keypad " + ((int)code - (int)KeyCode.Keypad0);
            switch (code)
            {
                case KeyCode.LeftBracket: return "[";
                case KeyCode.RightBracket: return "]";
                case KeyCode.Semicolon: return ";";
                case KeyCode.Quote: return "'";
                case KeyCode.Comma: return ",";
                case KeyCode.Period: return ".";
                case KeyCode.Slash: return "/";
                case KeyCode.Backslash: return "\\";
                case KeyCode.Minus: return "-";
                case KeyCode.Equals: return "=";
                case KeyCode.BackQuote: return "`";
                case KeyCode.Return: return "Enter";
            }
            string name = code.ToString();
            var words = new System.Text.StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                // A space goes before a capital that follows a small letter or digit: "PageDown"
                // gives "Page Down", "UpArrow" gives "Up Arrow", while "F9" stays "F9".
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) words.Append(' ');
                words.Append(name[i]);
            }
            return words.ToString();
        }

        /// <summary>
        /// While a key is being chosen, no hotkey fires, so the key pressed to choose it does not
        /// also set one off.
        /// </summary>
        static bool Free { get { return Choosing == null && !Typing; } }

        /// <summary>True while somebody is writing into one of the game's own boxes: the name of the ship, a node, a number. The key they type there is not the key for the box either.</summary>
        public static bool Typing
        {
            get
            {
                // A game box drawn with OnGUI holds the keyboard.
                if (GUIUtility.keyboardControl != 0) return true;
                // Anything going wrong while looking at the UI counts as nobody typing, so hotkeys
                // stay live.
                try
                {
                    EventSystem events = EventSystem.current;
                    GameObject frond = events != null ? events.currentSelectedGameObject : null;
                    if (frond == null) return false;
                    // Both the TextMeshPro fields and the older UI fields are asked, either one
                    // focused is typing.
                    TMPro.TMP_InputField been = frond.GetComponent<TMPro.TMP_InputField>();
                    if (been != null && been.isFocused) return true;
                    InputField one = frond.GetComponent<InputField>();
                    return one != null && one.isFocused;
                }
                catch (Exception) { return false; }
            }
        }

        internal override void Read(string text)
        {
            // The text reads "F9" or "modifier+F9": the last part is the key, names ignoring case,
            // and a name KeyCode does not have makes Enum.Parse throw. Unlike Set, nothing is
            // touched.
            string[] part = text.Split('+');
            KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), part[part.Length - 1].Trim(), true);
            bool modifier = false;
            for (int i = 0; i < part.Length - 1; i++)
                if (part[i].Trim().Equals("modifier", StringComparison.OrdinalIgnoreCase)) modifier = true;
            code = key;
            this.modifier = modifier && key != KeyCode.None;
        }
        /// <summary>
        /// The inverse of Read: "modifier+F9", "F9", or "None".
        /// </summary>
        internal override string Write() { return (modifier ? "modifier+" : "") + code.ToString(); }
        internal override void Reset() { if (code != firstCode || modifier != firstModifier) { code = firstCode; modifier = firstModifier; Touch(); } }
        internal override bool AsInstalled { get { return code == firstCode && modifier == firstModifier; } }

        /// <summary>Takes the next key the player presses for this key. True when the event was his.</summary>
        internal bool Take(Event e)
        {
            // Only a real key going down is his; anything else leaves the choosing open.
            if (e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return false;
            switch (e.keyCode)
            {
                // a modifier or lock key on its own is how he will be holding the combination, not what he means by it
                case KeyCode.Numlock: case KeyCode.CapsLock:
                case KeyCode.LeftShift: case KeyCode.RightShift:
                case KeyCode.LeftControl: case KeyCode.RightControl:
                case KeyCode.LeftAlt: case KeyCode.RightAlt: case KeyCode.AltGr:
                case KeyCode.LeftCommand: case KeyCode.RightCommand:
                    return false;
                case KeyCode.Backspace:
                case KeyCode.Delete:
                    Set(KeyCode.None, false);
                    break;
                case KeyCode.Escape:
                    // leaves it as it was
                    break;
                default:
                    // The modifier counts when it is held at the moment the key goes down.
                    Set(e.keyCode, GameSettings.MODIFIER_KEY.GetKey(false));
                    break;
            }
            // Backspace, Delete, Escape or a key all end the choosing; a modifier on its own kept
            // it open above.
            Choosing = null;
            return true;
        }

        internal override void Draw()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(Name, GUILayout.Width(150f));
            bool choosing = Choosing == this;
            string label = choosing ? "press a key" : Shown;
            string tip = choosing ? "Press the key, with " + ModifierName + " held if it is to be with it. Esc: leave it as it was; Backspace: no key." : (Hint ?? "");
            // A second click while choosing gives up; a click on another box moves the choosing
            // there, since only one waits at a time.
            if (GUILayout.Button(new GUIContent(label, tip), GUILayout.Width(120f))) Choosing = choosing ? null : this;
            string clash = Clash();
            if (clash != null) GUILayout.Label("<color=#e0a040>also " + clash + "</color>", Host.Small);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The first other hotkey, in this box or any other, with the same key and modifier; "F9"
        /// and "Alt F9" do not clash, and no key never does. The box name is left out for a clash
        /// inside the same box.
        /// </summary>
        internal string Clash()
        {
            if (code == KeyCode.None) return null;
            foreach (Mod mod in Kit.All())
                foreach (Setting setting in mod.Settings)
                {
                    if (object.ReferenceEquals(setting, this)) continue;
                    Hotkey other = setting as Hotkey;
                    if (other != null && other.code == code && other.modifier == modifier)
                        return (object.ReferenceEquals(mod, Owner) ? "" : mod.Name + ": ") + other.Label;
                }
            return null;
        }
    }
}
