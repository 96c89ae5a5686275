/*
 * Resolves fonts for text rendering with SixLabors.Fonts, combining installed system fonts with a
 * font family loaded from a bundled resource. EmbeddedFamily loads the bundled font once under a
 * lock. TryGetFamily looks a name up among system fonts first and then compares it with the
 * bundled family's name. AvailableFonts and FallbackFamilies build their lists from those two
 * sources on first access and cache them. GetFont takes the first candidate name that resolves,
 * builds a Font in the requested style and caches it under a composite key, and after a failure it
 * returns null for 30 seconds without retrying.
 */
using SixLabors.Fonts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace AlmeLio.Utilities
{
    public static class FontUtilities
    {
        /// <summary>
        /// Guards the one-time load of the bundled font, used with _embeddedLoaded as a
        /// double-checked flag.
        /// </summary>
        private static readonly Lock _embeddedLock = new Lock();
        private static SixLabors.Fonts.FontCollection _embeddedCollection;
        private static FontFamily? _embeddedFamily;
        private static bool _embeddedLoaded;

        public static FontFamily? EmbeddedFamily
        {
            get
            {
                // The first check skips the lock once loading has happened, and the second check
                // inside the lock lets only one thread do the load.
                if (!_embeddedLoaded)
                {
                    using (_embeddedLock.EnterScope())
                    {
                        if (!_embeddedLoaded)
                        {
                            try
                            {
                                var resourceBytes = Helper.GetResourceBytes("Fonts/DejaVuSans.ttf");
                                // When the resource bytes are null, the family stays null and
                                // nothing is added to the collection.
                                if (resourceBytes != null)
                                {
                                    using (var ms = new MemoryStream(resourceBytes))
                                    {
                                        _embeddedCollection = new SixLabors.Fonts.FontCollection();
                                        _embeddedFamily = _embeddedCollection.Add(ms);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(ex);
                            }
                            // Set after the try/catch, so a missing resource or a failed load is
                            // not retried, and every later call returns null.
                            _embeddedLoaded = true;
                        }
                    }
                }
                return _embeddedFamily;
            }
        }

        /// <summary>
        /// Try to retrieve a FontFamily either from system fonts or from the embedded fallback.
        /// </summary>
        private static bool TryGetFamily(string name, out FontFamily fam)
        {
            // Null or blank names skip both lookups and return false with a default family.
            if (!string.IsNullOrWhiteSpace(name))
            {
                try
                {
                    // Exceptions from the system collection are swallowed, so the comparison with
                    // the bundled font still runs when system fonts cannot be read.
                    if (SystemFonts.Collection.TryGet(name, out fam))
                        return true;
                }
                catch { /* ignore */
                }

                var embedded = EmbeddedFamily;
                // The bundled family matches only by its own name, compared case-insensitively,
                // and is not used as a general substitute here.
                if (embedded.HasValue && string.Equals(name, embedded.Value.Name, StringComparison.OrdinalIgnoreCase))
                {
                    fam = embedded.Value;
                    return true;
                }
            }

            fam = default;
            return false;
        }

        /// <summary>
        /// List all installed system fonts (families).
        /// </summary>
        private static List<string> _availableFonts;

        public static List<string> AvailableFonts
        {
            get
            {
                // Built once on first access, so fonts installed while the program runs do not
                // appear in the cached list.
                if (_availableFonts == null)
                {
                    var fonts = new List<string>();
                    try
                    {
                        // When enumeration throws, the list may end up holding only the bundled
                        // font's name.
                        fonts.AddRange(SystemFonts.Collection.Families.Select(f => f.Name));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                        // After the exception is logged, a platform-specific hint is logged as
                        // well.
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                        {
                            Logger.LogError("Missing Fonts - run: sudo apt-get install fonts-noto-core fonts-noto-cjk");
                        } else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                        {
                            Logger.LogError("Missing Fonts - brew tap homebrew/cask-fonts && brew install --cask font-noto-sans font-noto-sans-cjk");
                        } else
                        {
                            Logger.LogError("Missing Fonts - ensure system fonts are installed");
                        }
                    }

                    // The bundled font is added to the list only if its name is not already
                    // present.
                    var embedded = EmbeddedFamily;
                    if (embedded.HasValue && !fonts.Contains(embedded.Value.Name))
                    {
                        fonts.Add(embedded.Value.Name);
                    }

                    _availableFonts = fonts;
                }

                return _availableFonts;
            }
        }

        /// <summary>
        /// Ordered list of fallback fonts (first match wins). Includes multilingual coverage.
        /// </summary>
        private static readonly string[] FallbackNames =
        {
            // Latin / European
            "Segoe UI", "Tahoma", "Arial", "Noto Sans", "DejaVu Sans", "Helvetica Neue", "Liberation Sans",
            // Arabic / RTL
            "Noto Sans Arabic", "Noto Naskh Arabic", "Geeza Pro",
            // Hebrew
            "Noto Sans Hebrew", "Arial Hebrew",
            // Devanagari (Hindi etc.)
            "Nirmala UI", "Noto Sans Devanagari",
            // Bengali
            "Noto Sans Bengali",
            // Tamil
            "Noto Sans Tamil",
            // Telugu
            "Noto Sans Telugu",
            // Gujarati
            "Noto Sans Gujarati",
            // Gurmukhi (Punjabi)
            "Noto Sans Gurmukhi",
            // Kannada
            "Noto Sans Kannada",
            // Malayalam
            "Noto Sans Malayalam",
            // Devanagari (additional)
            "Kohinoor Devanagari",
            // Thai
            "Leelawadee UI", "Noto Sans Thai", "Thonburi",
            // Lao
            "Noto Sans Lao",
            // Khmer
            "Noto Sans Khmer",
            // Myanmar (Burmese)
            "Noto Sans Myanmar",
            // CJK (Chinese, Japanese, Korean)
            "Microsoft YaHei", "Yu Gothic", "Malgun Gothic", "Microsoft JhengHei",
            "Noto Sans CJK SC", "Noto Sans CJK JP", "Noto Sans CJK KR", "Noto Sans CJK TC",
            "WenQuanYi Micro Hei", "PingFang SC", "Hiragino Sans", "Apple SD Gothic Neo",
            // Additional scripts
            "Ebrima", "Gadugi",
            // SMP (Historic, Emoji)
            "Segoe UI Historic", "Segoe UI Emoji", "Noto Emoji",
            // BMP extras (Symbols)
            "Segoe UI Symbol", "Noto Sans Symbols", "Noto Sans Symbols2", "Apple Symbols"
        };

        private static IReadOnlyList<FontFamily> _fallbackFamilies;

        /// <summary>
        /// Resolved fallback families in order, without duplicates, ending with the embedded font.
        /// </summary>
        public static IReadOnlyList<FontFamily> FallbackFamilies
        {
            get
            {
                if (_fallbackFamilies == null)
                {
                    var families = new List<FontFamily>();
                    // Deduplicates by the resolved family name, ignoring case, and keeps the order
                    // of FallbackNames. For example, if two requested names resolve to the same
                    // installed family, only the first occurrence is kept.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var fallbackName in FallbackNames)
                    {
                        // TryGetFamily also matches the bundled font by name. If its name appears
                        // in FallbackNames, it takes that position, and the later Add on seen
                        // fails, so it is not appended again.
                        if (TryGetFamily(fallbackName, out var family) && seen.Add(family.Name))
                        {
                            families.Add(family);
                        }
                    }

                    var embedded = EmbeddedFamily;
                    if (embedded.HasValue && seen.Add(embedded.Value.Name))
                    {
                        families.Add(embedded.Value);
                    }

                    _fallbackFamilies = families;
                }

                return _fallbackFamilies;
            }
        }

        /// <summary>
        /// Keyed by name, size and style flags, so each combination is created once and then
        /// reused.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Font> _cachedFonts = new ConcurrentDictionary<string, Font>();
        /// <summary>
        /// Used with _lastFontCheck to throttle retries after a failed lookup.
        /// </summary>
        private static bool _noFont
            = false; // Default to false so we try to load the default font the first time
        private static DateTime _lastFontCheck = DateTime.MinValue;

        /// <summary>
        /// Get a Font instance by family + size + style, using fallback if needed.
        /// </summary>
        public static Font GetFont(string name, int size, bool bold, bool italic)
        {
            // This check runs before the cache lookup, so during the 30-second window even fonts
            // already cached return null. For example, after a failure at t=0s, a call at t=10s
            // returns null at once, while a call at t=31s does the full lookup again.
            if (_noFont && (DateTime.UtcNow - _lastFontCheck) < TimeSpan.FromSeconds(30)) // Limit repeated failures
                return null;
            // For example, name "Arial", size 12, bold true and italic false give
            // "Arial_12_True_False". A null name gives "_12_True_False".
            var key = $"{name}_{size}_{bold}_{italic}";

            if (_cachedFonts.TryGetValue(key, out var cachedFont))
                return cachedFont;

            try
            {
                FontFamily? fam = null;
                // The requested name is tried first, then the configured default, then fixed
                // common names. Null or blank entries are skipped by TryGetFamily.
                string[] candidates =
                    { name, Statics.Conf.DefaultFont, "Segoe UI", "Arial", "Helvetica", "Liberation Sans" };
                foreach (var candidate in candidates)
                {
                    if (TryGetFamily(candidate, out var found))
                    {
                        fam = found;
                        break;
                    }
                }

                // Uses the bundled family when no candidate resolved by name.
                fam ??= EmbeddedFamily;

                // Null here only when no candidate resolved and the bundled font did not load.
                if (!fam.HasValue)
                {
                    Logger.LogError("Failed to load system fonts. Please install necessary fonts.");
                    _noFont = true;
                    _lastFontCheck = DateTime.UtcNow;
                    return null;
                }

                FontStyle style = FontStyle.Regular;
                // Both flags set map to BoldItalic. Otherwise each flag maps to its own style, and
                // Regular is the default.
                if (bold && italic) style = FontStyle.BoldItalic;
                else if (bold) style = FontStyle.Bold;
                else if (italic) style = FontStyle.Italic;

                var font = CreateFontSafe(fam.Value, size, style);
                // Concurrent callers with the same key may each build a font, and the last write
                // stays in the cache.
                _cachedFonts[key] = font;
                return font;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                Logger.LogError("Failed to load system fonts. Please install necessary fonts.");
                _noFont = true;
                _lastFontCheck = DateTime.UtcNow;
                return null;
            }
        }

        /// <summary>
        /// Falls back to the family's first available style when creating the requested style
        /// throws. If that also throws, or the family reports no styles so First throws, the
        /// exception reaches GetFont's catch.
        /// </summary>
        private static Font CreateFontSafe(FontFamily fam, int size, FontStyle style)
        {
            try
            {
                return fam.CreateFont(size, style);
            }
            catch
            {
                var available = fam.GetAvailableStyles();
                return fam.CreateFont(size, available.First());
            }
        }
    }
}
