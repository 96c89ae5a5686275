/*
 * A tag is a text with an integer score, and the two JSON methods write tag collections as arrays
 * of objects with "t" (text lowercased and trimmed) and "s" (score).
 */
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Globalization;

namespace AlmeLio;

public class Tag
{
    public string t; // tag
    public int s; // score
    public Tag(string t, int s)
    {
        this.t = t;
        this.s = s;
    }

    /// <summary>
    /// Sorts by ascending score and skips nulls. With compress on, a tag whose normalized text was
    /// seen before is dropped when its score is within 2 of the last kept score for that text. For
    /// example, "cat" scores 5, 6, 8 and 9 keep 5 and 8.
    /// </summary>
    public static string JSON(ConcurrentBag<Tag> tags, bool compress = true)
    {
        var tagSort = tags.Where(t=>t != null).OrderBy(t=>t.s);
        var tagMap = new Dictionary<string, int>();
        var sb = new StringBuilder("[");
        foreach (var e in tagSort)
        {
            string lower = e.t.ToLowerInvariant().Trim();
            bool add = true;
            if (tagMap.TryGetValue(lower, out int high))
            {
                if (compress && e.s <= high + 2)
                    add = false;
                else
                    tagMap[lower] = e.s;
            }
            else
            {
                tagMap[lower] = e.s;
            }

            if (add)
            {
                if (sb.Length > 1) sb.Append(',');
                sb.Append($"{{\"t\":{JsonSerializer.Serialize(lower)},\"s\":{e.s.ToString(CultureInfo.InvariantCulture)}}}");
            }
        }

        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Keeps list order and duplicates, and skips null entries.
    /// </summary>
    public static string JSON(List<Tag> tags)
    {
        var sb = new StringBuilder("[");
        foreach (var e in tags)
        {
            if (e == null) continue;
            if (sb.Length > 1) sb.Append(',');
            sb.Append($"{{\"t\":{JsonSerializer.Serialize(e.t.ToLowerInvariant().Trim())},\"s\":{e.s.ToString(CultureInfo.InvariantCulture)}}}");
        }
        sb.Append(']');
        return sb.ToString();
    }
}
