/*
 * Serves localized strings from two sources, each cached per language code. Embedded
 * shared-content language files are loaded by LoadLanguage into LanguageTranslations and read
 * through GetString. Web language JSON files are flattened into dotted keys and read through
 * GetWebString and the AI-tag helpers. The reverse tag map is built from the same web keys, so
 * typed translated tags can be turned back into lowercase English for matching. Init fills
 * AvailableLanguages, settles Statics.Conf.Language and preloads that language, which the
 * one-argument GetString depends on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using AlmeLio.Utilities;
using AlmeLio.Objects;
using System.Text.Json;

namespace AlmeLio
{
        public static class LocRm
	{
		/// <summary>
		/// Holds only successfully loaded languages. GetLanguage never reuses a null entry, so a
		/// missing language file is retried and logged on every lookup.
		/// </summary>
		private static readonly ConcurrentDictionary<string, LanguageTranslations> translationsByLanguage = new ConcurrentDictionary<string, LanguageTranslations>();
		/// <summary>
		/// Filled by Init, which appends without clearing. The default tuple returned by
		/// FirstOrDefault on a miss has both fields null.
		/// </summary>
		public static List<(string name, string culturecode)> AvailableLanguages { get; private set; } = new List<(string name, string culturecode)>();

                /// <summary>
                /// Shape of one shared-content language file as deserialized by LoadLanguage. The
                /// translations dictionary maps an identifier to its text.
                /// </summary>
                public class LanguageTranslations
		{
			public string name { get; set; }
			public string culturecode { get; set; }
			public Dictionary<string, string> translations { get; set; }
                }

                // Web language files, flattened into "section.key" entries and cached per language.
                private static readonly ConcurrentDictionary<string, Dictionary<string, string>> webTranslationsByLanguage =
                    new ConcurrentDictionary<string, Dictionary<string, string>>();

                /// <summary>
                /// Returns null only for a null or empty code. Otherwise it builds the map once and
                /// caches it, even when it is empty because the resource was missing or the JSON
                /// failed to parse, so such a language is not reloaded. For example,
                /// {"menu":{"save":"Save"}} yields the key "menu.save".
                /// </summary>
                private static Dictionary<string, string> GetWebLanguage(string languageCode)
                {
                        if (string.IsNullOrEmpty(languageCode))
                                return null;

                        if (webTranslationsByLanguage.TryGetValue(languageCode, out var cached))
                                return cached;

                        var map = new Dictionary<string, string>();

                        void Flatten(System.Text.Json.JsonElement el, string prefix)
                        {
                                // Only string values are stored and nested objects are recursed
                                // into. Numbers, arrays, booleans and nulls are skipped.
                                foreach (var prop in el.EnumerateObject())
                                {
                                        // An empty prefix marks the root level, so top-level keys
                                        // get no leading dot.
                                        var key = prefix == "" ? prop.Name : prefix + "." + prop.Name;
                                        if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                                        {
                                                map[key] = prop.Value.GetString();
                                        } else if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                                        {
                                                Flatten(prop.Value, key);
                                        }
                                }
                        }

                        try
                        {
                                var content = Helper.GetResourceText("local/langs/" + languageCode + ".json");
                                if (content != null)
                                {
                                        using (var doc = System.Text.Json.JsonDocument.Parse(content))
                                                Flatten(doc.RootElement, "");
                                }
                        }
                        catch (Exception ex)
                        {
                                Logger.LogError("Error loading web language file '" + languageCode + "': " + ex.Message, null, false, "GetWebLanguage");
                        }

                        // Two threads missing the cache at once may both build the map; the last
                        // write to the dictionary wins.
                        webTranslationsByLanguage[languageCode] = map;
                        return map;
                }

                /// <summary>
                /// Plain exact-key lookup in the flattened web map, with no case folding. The
                /// fallback is returned when the key or the language is missing.
                /// </summary>
                public static string GetWebString(string identifier, string languageCode, string returnOtherwise)
                {
                        var map = GetWebLanguage(languageCode);
                        if (map != null && map.TryGetValue(identifier, out var val))
                                return val;
                        return returnOtherwise;
                }

                // Localize a single AI tag for display. Web translation files store it under a
                // few different keys, so try the known variants until one is found.
                public static string LocalizeTag(string tag, string languageCode)
                {
                        // Null or blank input is returned unchanged. Any other tag is trimmed, and
                        // the trimmed form is returned when no translation is found.
                        var t = tag?.Trim();
                        if (string.IsNullOrEmpty(t))
                                return tag;

                        var map = GetWebLanguage(languageCode);
                        if (map == null)
                                return t;

                        if (map.TryGetValue("ai_" + t, out var hit))
                                return hit;

                        // The second key form replaces spaces and commas with underscores. For
                        // example, "person, car" becomes "aai_person__car".
                        if (map.TryGetValue("aai_" + t.Replace(" ", "_").Replace(",", "_"), out hit))
                                return hit;

                        return t;
                }

                // Translated-tag -> English-tag (for the current language). The server stores AI tags in
                // English, while the web list shows them localized, so typing the visible (translated) form
                // into the filter / search field needs converting back for storage comparisons.
                private static readonly ConcurrentDictionary<string, Dictionary<string, string>> reverseTagsByLanguage =
                    new ConcurrentDictionary<string, Dictionary<string, string>>();

                /// <summary>
                /// Inverts the "ai_" and "aai_" web entries into a map from the trimmed, lowercased
                /// translation to the lowercased English tag. For example, "aai_traffic_light" with
                /// the value "Ampel" gives "ampel" -&gt; "traffic light". Underscores come back as
                /// spaces, but commas are not restored. Entries with blank values are skipped. The
                /// map is cached even when it is empty.
                /// </summary>
                private static Dictionary<string, string> GetReverseTags(string languageCode)
                {
                        if (string.IsNullOrEmpty(languageCode))
                                return null;

                        if (reverseTagsByLanguage.TryGetValue(languageCode, out var cached))
                                return cached;

                        var map = new Dictionary<string, string>();
                        var web = GetWebLanguage(languageCode);
                        if (web != null)
                        {
                                foreach (var kvp in web)
                                {
                                        string englishTag = null;
                                        if (kvp.Key.StartsWith("ai_", StringComparison.Ordinal))
                                                englishTag = kvp.Key.Substring(3);
                                        else if (kvp.Key.StartsWith("aai_", StringComparison.Ordinal))
                                                englishTag = kvp.Key.Substring(4).Replace("_", " ");
                                        // First match wins on duplicate translations.
                                        if (englishTag != null && kvp.Value.Trim() != "" && !map.ContainsKey(kvp.Value.Trim().ToLowerInvariant()))
                                                map[kvp.Value.Trim().ToLowerInvariant()] = englishTag.ToLowerInvariant();
                                }
                        }
                        reverseTagsByLanguage[languageCode] = map;
                        return map;
                }

                // Returns the tag plus any equivalent spellings (English <-> translated, any case) to match against stored AI tags.
                public static List<string> TagEquivalents(string tag, string languageCode)
                {
                        // Everything is compared in trimmed lowercase. For example, "Hund" may
                        // yield ["hund", "dog"] when the web map has ai_dog = "Hund", and "dog"
                        // may yield ["dog", "hund"].
                        var t = (tag ?? "").Trim().ToLowerInvariant();
                        var list = new List<string>();
                        if (t == "")
                                return list;

                        list.Add(t);
                        var localizedFrom = LocalizeTag(t, languageCode).Trim().ToLowerInvariant();
                        if (localizedFrom != "" && !list.Contains(localizedFrom))
                                list.Add(localizedFrom);

                        var reverse = GetReverseTags(languageCode);
                        // The reverse map is keyed by translated text, so this adds the English
                        // form only when the input was a translation.
                        if (reverse != null && reverse.TryGetValue(t, out var internalTag) && !list.Contains(internalTag))
                                list.Add(internalTag);

                        return list;
                }

                /// <summary>
                /// Blank items between commas are dropped. Each remaining item is localized and
                /// trimmed, and case-insensitive duplicates are removed. For example, "dog,
                /// Dog,,cat" localizes "dog" once and "cat" once.
                /// </summary>
                public static string LocalizeTags(string commaList, string languageCode)
                {
                        if (string.IsNullOrEmpty(commaList))
                                return commaList;

                        return string.Join(",", commaList.Split(',')
                                .Where(t => !string.IsNullOrWhiteSpace(t))
                                .Select(t => LocalizeTag(t, languageCode))
                                .Distinct(StringComparer.OrdinalIgnoreCase));
                }

                /// <summary>
                /// Tries the exact identifier first. A non-null fallback is returned right away,
                /// which skips the lowercase retry. Without a fallback, the lowercased identifier
                /// is tried, then the miss is logged and the identifier itself is returned.
                /// </summary>
                public static string GetString(string identifier, string languageCode, string returnOtherwise = null)
		{
			var translations = GetLanguage(languageCode)?.translations;
			if (translations != null && translations.TryGetValue(identifier, out var translation))
				return translation;

			if (returnOtherwise != null)
				return returnOtherwise;

			if (translations != null)
			{
				var lower = identifier.ToLowerInvariant();
				if (lower != identifier && translations.TryGetValue(lower, out var lowerTranslation))
					return lowerTranslation;
			}

			Logger.LogDebug("Missing Translation: " + identifier);
			return returnOtherwise ?? identifier;
		}

		/// <summary>
		/// Cache first, then a load. Only non-null results are stored, so a failed load is not
		/// cached.
		/// </summary>
		static LanguageTranslations GetLanguage(string languageCode)
		{
			if (translationsByLanguage.TryGetValue(languageCode, out var cachedTranslations) && cachedTranslations != null)
				return cachedTranslations;

			var loadedTranslations = LoadLanguage(languageCode);
			if (loadedTranslations != null)
				translationsByLanguage[languageCode] = loadedTranslations;

			return loadedTranslations;
		}

		/// <summary>
		/// The resource name is the shared-content prefix plus the code and ".json". Any exception
		/// from reading or deserializing is logged and turned into null.
		/// </summary>
		static LanguageTranslations LoadLanguage(string languageCode)
		{
			try
			{
				return Json.Deserialize<LanguageTranslations>(Helper.GetResourceText("AlmeLio.SharedContent.JSON." + languageCode + ".json"));
			}
			catch (Exception ex)
			{
				Logger.LogError("Error loading language file '" + languageCode + "': " + ex.Message);
			}

			return null;
		}

		/// <summary>
		/// Uses the configured language, so Init should have set Statics.Conf.Language before this
		/// is called.
		/// </summary>
		public static string GetString(string identifier)
		{
			return GetString(identifier, Statics.Conf.Language);
		}

		public static void Init()
		{
			// Every matching resource is loaded in full just to read its display name and culture
			// code. Files that fail to load are skipped and not listed.
			var resources = Helper.FindResources("SharedContent.JSON");

			var prefix = "AlmeLio.SharedContent.JSON.";
			foreach (var r in resources)
			{
				try
				{
					// Strips the namespace prefix and the extension to get the code. For example
					// "AlmeLio.SharedContent.JSON.de.json" gives "de".
					var lang = LoadLanguage(r.Substring(prefix.Length).Replace(".json", ""));
					if (lang == null)
						continue;
					AvailableLanguages.Add((lang.name, lang.culturecode));
				}
				catch (Exception ex)
				{
					Logger.LogError("Error loading language file '" + r + "': " + ex.Message);
				}
			}

			// When no language is configured, it is derived from the system culture. "zh-tw" and
			// "zh-cn" are kept whole and others are cut to the part before the first dash, so
			// "de-AT" becomes "de". Any failure falls back to "en".
			if (Statics.Conf.Language == "NotSet" || Statics.Conf.Language == null)
			{
				var lang = "en";
				try
				{
					lang = Statics.SystemCultureName.ToLowerInvariant();
					if (lang != "zh-tw" && lang != "zh-cn")
						lang = lang.Split('-')[0];
					if (lang == "")
						lang = "en";
				}
				catch (System.Exception)
				{
					lang = "en";
				}

				Statics.Conf.Language = lang;
			}

			// A culture code not among the loaded files matches nothing, and the default tuple
			// with null fields leads to the "en" entry.
			var language = AvailableLanguages.FirstOrDefault(p => p.culturecode == Statics.Conf.Language);
			if (language.name == null && language.culturecode == null)
			{
				language = AvailableLanguages.FirstOrDefault(p => p.culturecode == "en");
				Statics.Conf.Language = "en";
			}

			// Stores the chosen language directly, replacing any cached copy. A null load stored
			// here is treated as a miss by GetLanguage.
			translationsByLanguage[language.culturecode] = LoadLanguage(language.culturecode);
			Statics.Conf.Language = language.culturecode;
		}
	}
}
