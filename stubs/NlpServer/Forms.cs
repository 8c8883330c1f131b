// Stand-in for the NLP server's knowledge of the forms: reads the forms (their fields and the items of their lists) from the back-end stand-in's data file.
using System.Xml.Linq;

namespace Stubs.NlpServer;

public static class Forms
{
    public const string DefaultPath = "../BackendServer/data.xml";

    /// <summary>Form id → its fields (list fields with their list's selectable items; scale fields left out, a slider
    /// takes no list item). Read anew each time: the file may change.</summary>
    public static Dictionary<string, List<FormField>> Load(string path)
    {
        var doc = XDocument.Load(path);
        string A(XElement e, string name) => (string)e.Attribute(name);
        var lists = doc.Descendants().Where(e => e.Name.LocalName == "list" && A(e, "id") != null)
            .GroupBy(e => A(e, "id")).ToDictionary(g => g.Key, g => g.First().Descendants().Where(i => i.Name.LocalName == "item" && (bool?)i.Attribute("selectable") != false)
                .Select(i => new ListItem(A(i, "id"), A(i, "name"), (bool?)i.Attribute("other") ?? false)).ToList());
        return doc.Descendants().Where(e => e.Name.LocalName == "form" && A(e, "id") != null && e.Descendants().Any(f => f.Name.LocalName == "field"))
            .GroupBy(e => A(e, "id")).ToDictionary(g => g.Key, g => g.First().Descendants().Where(f => f.Name.LocalName == "field" && A(f, "layout") != "scale").Select(f =>
            {
                var listValue = f.Descendants().FirstOrDefault(e => e.Name.LocalName == "listValue");
                var listId = listValue?.Descendants().FirstOrDefault(e => e.Name.LocalName == "listRef") is { } r ? A(r, "id") : null;
                return new FormField(A(f, "id"), A(f, "name"), A(f, "dataType"), A(f, "layout"), listId,
                    (bool?)listValue?.Attribute("isMultiSelect") ?? false, listId != null && lists.TryGetValue(listId, out var items) ? items : []);
            }).ToList());
    }
}
