using System;
using System.Collections.Generic;

namespace AlmeLio.AI
{
    /// <summary>
    /// One thing an alert is about (an object label, a face, a plate, a sound), with the name it
    /// is shown under and the alert zones it was found in.
    /// </summary>
    public class AlertTag
    {
        public AlertTag(string tag)
        {
            Text = tag ?? "";
            Alias = "";
            Zones = new List<int>();
        }

        /// <summary>The detector's own label (object class, face name, plate text, sound class).</summary>
        public string Text { get; set; }

        /// <summary>Set when the thing is a known one (a plate on the known list).</summary>
        public bool Found { get; set; }

        /// <summary>The label as shown to the user (translated or renamed); empty when the same.</summary>
        public string Alias { get; set; }

        /// <summary>Indexes of the alert zones the thing was found in.</summary>
        public List<int> Zones { get; set; }

        /// <summary>True when the tag or its alias is the given text (case ignored).</summary>
        public bool Matches(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            text = text.Trim();
            return string.Equals(Text, text, StringComparison.OrdinalIgnoreCase) ||
                   (!string.IsNullOrEmpty(Alias) && string.Equals(Alias, text, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Alias) ? Text : Alias;
        }
    }
}
