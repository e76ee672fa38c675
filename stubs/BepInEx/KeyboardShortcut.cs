// Stand-in for BepInEx's key binding setting (BepInEx.Configuration.KeyboardShortcut); written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>A main key plus modifier keys; down in the frame the main key goes down while every modifier is held.</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        // The main key first, then the modifiers without duplicates, in key order (as BepInEx keeps them).
        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) : this(Sanitize(mainKey, modifiers))
        {
            if (mainKey == KeyCode.None && modifiers.Length > 0)
            {
                throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            }
        }

        private KeyboardShortcut(KeyCode[] keys)
        {
            _allKeys = keys;
        }

        public KeyCode MainKey
        {
            get { return _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None; }
        }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return (_allKeys ?? new KeyCode[0]).Skip(1); }
        }

        public bool IsDown()
        {
            KeyCode main = MainKey;
            if (main == KeyCode.None)
            {
                return false;
            }
            // This stub tests only the shortcut's own modifiers. BepInEx's IsDown also returns
            // false while a modifier key outside the shortcut is held.
            return Input.GetKeyDown(main) && Modifiers.All(k => Input.GetKey(k));
        }

        /// <summary>The file's form: "F6", "LeftControl + F6", or "None".</summary>
        public string Serialize()
        {
            if (_allKeys == null || _allKeys.Length == 0)
            {
                return KeyCode.None.ToString();
            }
            return string.Join(" + ", _allKeys.Select(k => k.ToString()));
        }

        /// <summary>Reads the file's form; text naming no known key gives Empty, as BepInEx does.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] parts = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x)).ToArray();
                if (parts.Length == 0)
                {
                    return Empty;
                }
                return new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
            }
            catch (SystemException e)
            {
                BepInEx.Logging.InternalLog.Source.LogError("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString()
        {
            if (MainKey == KeyCode.None)
            {
                return "Not set";
            }
            return string.Join(" + ", _allKeys.Select(k => k.ToString()));
        }

        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut && Equals((KeyboardShortcut)obj);
        }

        public override int GetHashCode()
        {
            int hash = (int)MainKey;
            foreach (KeyCode k in Modifiers)
            {
                hash = hash * 31 + (int)k;
            }
            return hash;
        }

        private static KeyCode[] Sanitize(KeyCode mainKey, KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None)
            {
                return new[] { KeyCode.None };
            }
            return new[] { mainKey }.Concat(modifiers.Distinct().Where(k => k != mainKey).OrderBy(k => (int)k)).ToArray();
        }
    }
}
