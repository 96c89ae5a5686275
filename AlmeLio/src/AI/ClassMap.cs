/*
 * Maps a facet name to the class labels it groups, with case-insensitive keys. Members trims the
 * facet and returns null, not an empty array, for a blank or unknown facet.
 */
using System;
using System.Collections.Generic;

namespace AlmeLio.AI
{
    public static class ClassMap
    {
        public static readonly IReadOnlyDictionary<string, string[]> Facets =
           new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
           {
        ["person"] = new[] { "person", "people" },
        ["vehicle"] = new[] { "vehicle", "car", "truck", "bus", "motorcycle", "bicycle", "boat" },
        ["animal"] = new[] { "animal", "dog", "cat", "bird", "horse", "sheep", "cow", "dog_cat" },
        ["package"] = new[] { "package", "suitcase", "backpack", "handbag" },
        ["face"] = new[] { "face" },
           };

        public static string[] Members(string facet)
        {
            if (string.IsNullOrWhiteSpace(facet)) return null;
            // For example, " Vehicle " trims to "Vehicle", matches the "vehicle" key ignoring case
            // and returns its seven labels.
            return Facets.TryGetValue(facet.Trim(), out var m) ? m : null;
        }
    }
}
