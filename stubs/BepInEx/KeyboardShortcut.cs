// Stand-in for BepInEx's KeyboardShortcut: a main key with modifier keys, saved as "LeftShift + G".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// This stub lacks IsDown, IsPressed and IsUp, which BepInEx's KeyboardShortcut offers for
    /// checking keys against Unity's input.
    /// </summary>
    public struct KeyboardShortcut
    {
        readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public KeyCode MainKey { get { return keys != null && keys.Length > 0 ? keys[0] : KeyCode.None; } }
        public IEnumerable<KeyCode> Modifiers { get { return (keys ?? new KeyCode[0]).Skip(1); } }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] parts = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p.Trim(), true)).ToArray();
            return parts.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(parts[parts.Length - 1], parts.Take(parts.Length - 1).ToArray());
        }

        public override bool Equals(object o) { return o is KeyboardShortcut k && k.ToString() == ToString(); }
        public override int GetHashCode() { return ToString().GetHashCode(); }
    }
}
