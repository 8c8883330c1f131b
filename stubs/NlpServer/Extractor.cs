// Stand-in for the NLP server's language model: finds a form's field names in a note and reads the value after each.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Stubs.NlpServer;

public record ListItem(string Id, string Name, bool Other);
public record Hit(string Match, string ListItemId, double Score);
public record FormField(string Id, string Name, string DataType, string Layout, string ListId, bool MultiSelect, List<ListItem> Items);

public static class Extractor
{
    /// <summary>The fields found in the note, in the JSON shape of the app's FieldValueModel / ListFieldValueModel.</summary>
    public static List<object> Extract(string note, IEnumerable<FormField> fields)
    {
        // The first mention of each field name, longer names first so "start date" wins over "date".
        var spans = new List<(int Start, int End, FormField Field)>();
        foreach (var f in fields.Where(f => !string.IsNullOrWhiteSpace(f.Name)).OrderByDescending(f => f.Name.Length))
        {
            var m = Regex.Matches(note, $@"\b{Regex.Escape(f.Name.Trim())}\b", RegexOptions.IgnoreCase)
                .FirstOrDefault(m => !spans.Any(s => m.Index < s.End && s.Start < m.Index + m.Length));
            if (m != null) spans.Add((m.Index, m.Index + m.Length, f));
        }
        spans.Sort((a, b) => a.Start.CompareTo(b.Start));

        var result = new List<object>();
        foreach (var f in fields)
        {
            var i = spans.FindIndex(s => s.Field == f);
            string segment = null;
            if (i >= 0)
            {
                var end = i + 1 < spans.Count ? spans[i + 1].Start : note.Length;
                segment = note[spans[i].End..end];
                var stop = Regex.Match(segment, @"[.;!?\n](\s|$)");
                if (stop.Success) segment = segment[..stop.Index];
                segment = Regex.Replace(segment, @"^\s*(:|=|-|\bis\b|\bwas\b|\bare\b|\bof\b)?\s*", "", RegexOptions.IgnoreCase).Trim().TrimEnd(',', '.');
            }
            if (f.DataType == "list")
            {
                result.AddRange(ListValues(f, string.IsNullOrEmpty(segment) ? note : segment, exactOnly: segment == null));
                continue;
            }
            var value = string.IsNullOrEmpty(segment) ? null : f.DataType switch
            {
                "text" => segment,
                "integer" when f.Layout == "timespan" => Seconds(segment),
                "integer" => Regex.Match(segment, @"-?\d+") is { Success: true } n ? n.Value : null,
                "date" => Date(segment),
                "bool" => Regex.IsMatch(segment, @"^(yes|true|checked|done)\b", RegexOptions.IgnoreCase) ? "True"
                        : Regex.IsMatch(segment, @"^(no|false|not)\b", RegexOptions.IgnoreCase) ? "False" : null,
                _ => null,
            };
            if (value != null) result.Add(new { FieldId = f.Id, FieldDataType = f.DataType, FieldValue = value });
        }
        return result;
    }

    /// <summary>List items named in the text: a whole name scores 1, else the share of its words found.</summary>
    static IEnumerable<object> ListValues(FormField f, string text, bool exactOnly)
    {
        var hits = f.Items.Where(item => !item.Other && !string.IsNullOrWhiteSpace(item.Name)).Select(item =>
        {
            if (Regex.IsMatch(text, $@"\b{Regex.Escape(item.Name.Trim())}\b", RegexOptions.IgnoreCase)) return (item, Score: 1.0);
            var words = Regex.Matches(item.Name, @"\w{3,}").Select(w => w.Value).ToList();
            var found = words.Count(w => Regex.IsMatch(text, $@"\b{Regex.Escape(w)}\b", RegexOptions.IgnoreCase));
            return (item, Score: words.Count == 0 ? 0 : (double)found / words.Count);
        }).Where(h => h.Score >= (exactOnly ? 1 : 0.5)).OrderByDescending(h => h.Score).Take(5)
          .Select(h => new Hit(h.item.Name, h.item.Id, h.Score)).ToList();
        if (hits.Count == 0) return [];
        object Entry(List<Hit> entryHits) => new
        {
            FieldId = f.Id, FieldDataType = f.DataType, FieldListId = f.ListId,
            FieldValue = new { BestMatch = entryHits[0].Match, entryHits[0].ListItemId, entryHits[0].Score, Hits = entryHits },
        };
        // A multi-select list gets an entry per item named in full; a single select one entry with all hits.
        return f.MultiSelect && hits[0].Score == 1 ? hits.Where(h => h.Score == 1).Select(h => Entry([h])) : [Entry(hits)];
    }

    static string Seconds(string text)
    {
        var total = 0.0;
        foreach (Match m in Regex.Matches(text, @"(\d+(?:\.\d+)?)\s*(hours?|hrs?|h|minutes?|mins?|m|seconds?|secs?|s)?\b", RegexOptions.IgnoreCase))
        {
            var unit = m.Groups[2].Value.ToLowerInvariant();
            total += double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * (unit.StartsWith('h') ? 3600 : unit.StartsWith('s') ? 1 : 60);
        }
        return total > 0 ? total.ToString(CultureInfo.InvariantCulture) : null;
    }

    static string Date(string text)
    {
        foreach (var candidate in new[] { text }.Concat(Regex.Matches(text, @"\d{4}-\d{1,2}-\d{1,2}|\d{1,2}/\d{1,2}/\d{4}|\d{1,2} \w+ \d{4}|\w+ \d{1,2},? \d{4}").Select(m => m.Value)))
            if (DateTime.TryParse(candidate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d.ToString("yyyy-MM-dd");
        return null;
    }
}
