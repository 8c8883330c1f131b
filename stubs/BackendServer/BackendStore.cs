// Stand-in for the SOAP back-end's store: forms, lists, activities and registered devices, read from data.xml and changed by saves and deletes.
using System.Xml.Linq;

namespace BackendServer;

public record Device(string User, string Token, string DeviceType);

/// <summary>The back-end's data, kept in memory; saves and deletes change it.</summary>
public class BackendStore
{
    public static string DefaultDataPath => Path.Combine(AppContext.BaseDirectory, "data.xml");
    static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    readonly object gate = new();
    readonly string statePath;

    public string ProgramName { get; }
    /// <summary>Forms by id: the form element (id, evalRole, versionToken, canCreate, name) with its sections.</summary>
    public Dictionary<string, XElement> Forms { get; } = [];
    public Dictionary<string, XElement> Lists { get; } = [];
    /// <summary>Activities in the reply's form (without namespace), in the order of the data file.</summary>
    public List<XElement> Activities { get; } = [];
    public List<Device> Devices { get; } = [];

    /// <summary>
    /// The data file (no namespace), root <c>backend programName="…"</c> holding:
    /// <c>form id evalRole versionToken canCreate</c> with <c>name</c> and <c>section name</c> of
    /// <c>field id name dataType layout required summaryPriority</c> with its <c>fieldValue</c>, as the app reads them;
    /// <c>list id versionToken</c> of nested <c>item id name description selectable other</c>;
    /// <c>activity guid formId versionToken activityDate modifyTimestamp evaluationStatus associatedGuid</c> with
    /// <c>v f="fieldId"</c> values (list fields: item ids separated by spaces; <c>other="text"</c> for the "Other" item),
    /// or the full form the state file keeps; <c>device user token deviceType</c>.
    /// </summary>
    public BackendStore(string dataPath, string stateFolder = null)
    {
        if (stateFolder != null)
        {
            Directory.CreateDirectory(stateFolder);
            statePath = Path.Combine(stateFolder, "data.xml");
            if (File.Exists(statePath))
                dataPath = statePath;
        }

        var root = XElement.Load(dataPath);
        ProgramName = (string)root.Attribute("programName") ?? "";
        foreach (var form in root.Elements("form"))
            Forms[(string)form.Attribute("id")] = form;
        foreach (var list in root.Elements("list"))
            Lists[(string)list.Attribute("id")] = list;
        foreach (var device in root.Elements("device"))
            Devices.Add(new((string)device.Attribute("user"), (string)device.Attribute("token"), (string)device.Attribute("deviceType")));
        foreach (var activity in root.Elements("activity"))
            Activities.Add(activity.Element("form") != null ? activity : Expand(activity));
    }

    public XElement FindActivity(string guid) => Activities.FirstOrDefault(a => (string)a.Attribute("guid") == guid);

    /// <summary>The text of a field of an activity: its value, or the names of its list items.</summary>
    public string FieldText(string guid, string fieldId)
    {
        lock (gate)
            return FieldText(Fields(FindActivity(guid)).FirstOrDefault(f => (string)f.Attribute("id") == fieldId));
    }

    /// <summary>Changes an activity on the server side (as another device would): a new value and version token.</summary>
    public void SetFieldValue(string guid, string fieldId, string value, string other = null)
    {
        lock (gate)
        {
            var activity = FindActivity(guid) ?? throw new ArgumentException("No activity " + guid);
            SetValue(Fields(activity).First(f => (string)f.Attribute("id") == fieldId), value, other);
            activity.SetAttributeValue("versionToken", NewToken());
            activity.SetAttributeValue("modifyTimestamp", DateTime.UtcNow);
            SaveState();
        }
    }

    public XElement FetchForms(bool includeEvaluationForms) => new("fetchFormsResponse",
        Forms.Values.Where(f => includeEvaluationForms || (string)f.Attribute("evalRole") != "evaluation").Select(FormHeader));

    /// <summary>A form's template: an activity without guid, its fields with their defaults, modified when the form says (else never).</summary>
    public XElement FetchFormTemplate(string formId)
    {
        var form = Form(formId);
        return new("fetchActivityResponse", new XElement("activity",
            new XAttribute("evalRole", (string)form.Attribute("evalRole") ?? "noEvalRole"), new XAttribute("evaluationStatus", "notEvaluated"),
            new XAttribute("activityDate", DateTime.MinValue), new XAttribute("modifyTimestamp", (DateTime?)form.Attribute("modifyTimestamp") ?? DateTime.MaxValue.Date),
            FormHeader(form), Sections(form)));
    }

    public XElement FetchLists(string formId) => new("fetchListsResponse",
        Form(formId).Descendants("listRef").Select(r => (string)r.Attribute("id")).Distinct().Where(Lists.ContainsKey).Select(id => Lists[id]));

    /// <summary>One page of summaries (pages from 1); a page after the last is empty.</summary>
    public XElement FetchSummaries(int rpp, int page, string evalFilter, DateTime? minDate, bool lastModifiedDateFilter)
    {
        lock (gate)
        {
            var matching = Activities.Where(a => evalFilter switch
                {
                    "onlyEval" => (string)a.Attribute("evalRole") != "noEvalRole",
                    "onlyNonEval" => (string)a.Attribute("evalRole") == "noEvalRole",
                    _ => true
                })
                .Where(a => minDate == null || (DateTime)a.Attribute(lastModifiedDateFilter ? "modifyTimestamp" : "activityDate") >= minDate)
                .ToList();

            return new("fetchActivitySummariesResponse", new XAttribute("totalItems", matching.Count),
                matching.Skip(Math.Max(page - 1, 0) * rpp).Take(rpp).Select(a => new XElement("activitySummary",
                    a.Attributes().Where(x => x.Name.LocalName is "guid" or "associatedGuid" or "versionToken" or "modifyTimestamp" or "evalRole" or "evaluationStatus"),
                    new XAttribute("date", (string)a.Attribute("activityDate")),
                    a.Element("form"),
                    new XElement("summary", Summary(a)))));
        }
    }

    public XElement FetchActivities(IEnumerable<string> guids)
    {
        lock (gate)
            return new("fetchActivitiesResponse", new XElement("activities",
                guids.Select(FindActivity).Where(a => a != null).Select(a => new XElement(a))));
    }

    /// <summary>
    /// Refuses an activity whose required fields (as its form has them) are empty (field-validation)
    /// or whose version token isn't the stored one (version-mismatch); else stores it with a new token.
    /// </summary>
    public XElement Save(XElement posted)
    {
        var activity = InNamespace(posted ?? throw new SoapFault("s:Sender", "s:MalformedRequest", "No activity to save."), XNamespace.None);
        string guid = (string)activity.Attribute("guid");
        if (string.IsNullOrEmpty(guid))
            throw new SoapFault("s:Sender", "s:MalformedRequest", "The activity has no guid.");
        var form = Form((string)activity.Element("form")?.Attribute("id"));

        lock (gate)
        {
            var errors = Fields(form).Where(f => (bool?)f.Attribute("required") == true)
                .Where(f => FieldText(Fields(activity).FirstOrDefault(x => (string)x.Attribute("id") == (string)f.Attribute("id"))).Length == 0)
                .Select(f => new XElement("error", new XAttribute("fieldId", (string)f.Attribute("id")), $"{(string)f.Attribute("name")} is required."))
                .ToList();
            if (errors.Count > 0)
                return SaveResponse(false, "field-validation", activity, new XElement("fieldValidationErrors", errors));

            var stored = FindActivity(guid);
            if (stored != null && (string)stored.Attribute("versionToken") != (string)activity.Attribute("versionToken"))
                return SaveResponse(false, "version-mismatch", new XElement(stored));

            activity.SetAttributeValue("versionToken", NewToken());
            activity.SetAttributeValue("modifyTimestamp", DateTime.UtcNow);
            activity.SetAttributeValue("evalRole", (string)activity.Attribute("evalRole") ?? (string)form.Attribute("evalRole") ?? "noEvalRole");
            activity.SetAttributeValue("evaluationStatus", (string)activity.Attribute("evaluationStatus") ?? "notEvaluated");
            activity.SetAttributeValue("associatedGuid", (string)stored?.Attribute("associatedGuid") ?? (string)activity.Attribute("associatedGuid"));
            var date = Fields(activity).FirstOrDefault(f => (string)f.Attribute("dataType") == "date" && FieldText(f).Length > 0);
            if (date != null)
                activity.SetAttributeValue("activityDate", FieldText(date));

            if (stored != null)
                Activities[Activities.IndexOf(stored)] = activity;
            else
                Activities.Add(activity);
            SaveState();
            return SaveResponse(true, null, new XElement(activity));
        }
    }

    public XElement Delete(string guid)
    {
        lock (gate)
        {
            if (!Activities.Remove(FindActivity(guid ?? "")))
                throw new SoapFault("s:Sender", "s:ActivityNotFound", $"Activity {guid} not found.");
            SaveState();
        }
        return new("deleteActivityResponse");
    }

    public XElement RegisterDevice(string user, string token, string deviceType)
    {
        if (string.IsNullOrEmpty(token))
            throw new SoapFault("s:Sender", "s:MalformedRequest", "No device token.");
        lock (gate)
        {
            Devices.RemoveAll(d => d.Token == token);
            Devices.Add(new(user, token, deviceType));
            SaveState();
        }
        Console.WriteLine($"backend: device {deviceType} {token} registered for {user}");
        return new("registerDeviceResponse", new XElement("programName", ProgramName));
    }

    /// <summary>The element and its descendants moved to a namespace; namespace declarations dropped.</summary>
    public static XElement InNamespace(XElement element, XNamespace ns) => new(ns + element.Name.LocalName,
        element.Attributes().Where(a => !a.IsNamespaceDeclaration),
        element.Nodes().Select(n => n is XElement child ? InNamespace(child, ns) : n));

    static XElement SaveResponse(bool success, string reason, XElement activity, XElement errors = null) => new("saveActivityResponse",
        new XElement("success", reason == null ? null : new XAttribute("saveFailReason", reason), success), activity, errors);

    static string NewToken() => Guid.NewGuid().ToString("N")[..12];

    XElement Form(string formId) => formId != null && Forms.TryGetValue(formId, out var form) ? form
        : throw new SoapFault("s:Sender", "s:FormNotFound", $"Form {formId} not found.");

    static XElement FormHeader(XElement form) => new("form", form.Attributes(), form.Element("name"));

    static IEnumerable<XElement> Fields(XElement activityOrForm) => activityOrForm?.Elements("section").Elements("field") ?? [];

    /// <summary>The form's sections, their list references carrying the list's current version token.</summary>
    IEnumerable<XElement> Sections(XElement form)
    {
        var sections = form.Elements("section").Select(s => new XElement(s)).ToList();
        foreach (var listRef in sections.Descendants("listRef"))
            if (Lists.TryGetValue((string)listRef.Attribute("id"), out var list))
                listRef.SetAttributeValue("versionToken", (string)list.Attribute("versionToken"));
        return sections;
    }

    /// <summary>An activity of the data file's short form, with its form's sections and its values.</summary>
    XElement Expand(XElement data)
    {
        var form = Form((string)data.Attribute("formId"));
        var activity = new XElement("activity", data.Attributes().Where(a => a.Name != "formId"), FormHeader(form), Sections(form));
        activity.SetAttributeValue("evalRole", (string)data.Attribute("evalRole") ?? (string)form.Attribute("evalRole"));
        foreach (var value in data.Elements("v"))
            SetValue(Fields(activity).First(f => (string)f.Attribute("id") == (string)value.Attribute("f")), value.Value, (string)value.Attribute("other"));
        return activity;
    }

    /// <summary>Sets a field's value from text by its data type; list fields take item ids separated by spaces.</summary>
    void SetValue(XElement field, string value, string other)
    {
        var fieldValue = field.Element("fieldValue") ?? new XElement("fieldValue");
        if (fieldValue.Parent == null)
            field.Add(fieldValue);

        if ((string)field.Attribute("dataType") == "list")
        {
            var listValue = fieldValue.Element("listValue");
            listValue.Elements("value").Remove();
            var items = Lists[(string)listValue.Element("listRef").Attribute("id")].Descendants("item").ToList();
            foreach (var id in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var item = items.First(i => (string)i.Attribute("id") == id);
                bool isOther = (bool?)item.Attribute("other") == true && other != null;
                listValue.Add(new XElement("value", new XAttribute("id", id),
                    new XAttribute("hint", isOther ? $"{(string)item.Attribute("name")}: {other}" : (string)item.Attribute("name")),
                    isOther ? new XElement("other", other) : null));
            }
            return;
        }

        string kind = (string)field.Attribute("dataType") switch { "date" => "dateValue", "integer" => "intValue", "bool" => "boolValue", _ => "textValue" };
        var typed = fieldValue.Element(kind) ?? new XElement(kind);
        if (typed.Parent == null)
            fieldValue.Add(typed);
        typed.SetElementValue("value", value);
    }

    /// <summary>A field's value as text ("" when empty); list fields give their items' names.</summary>
    static string FieldText(XElement field)
    {
        var fieldValue = field?.Element("fieldValue");
        if (fieldValue?.Element("listValue") is { } listValue)
            return string.Join(", ", listValue.Elements("value").Where(v => (string)v.Attribute("id") is { Length: > 0 } id && id != "-1")
                .Select(v => (string)v.Attribute("hint") ?? (string)v.Attribute("id")));

        var value = fieldValue?.Elements().FirstOrDefault()?.Element("value");
        return value == null || (bool?)value.Attribute(Xsi + "nil") == true ? "" : value.Value.Trim();
    }

    /// <summary>The activity's summary: the values of its fields that have a summaryPriority, in that order.</summary>
    static string Summary(XElement activity) => string.Join("\n", Fields(activity)
        .Where(f => f.Attribute("summaryPriority") != null).OrderBy(f => (int)f.Attribute("summaryPriority"))
        .Select(FieldText).Where(t => t.Length > 0));

    void SaveState()
    {
        if (statePath == null)
            return;
        new XElement("backend", new XAttribute("programName", ProgramName), Forms.Values, Lists.Values, Activities,
            Devices.Select(d => new XElement("device", new XAttribute("user", d.User), new XAttribute("token", d.Token), new XAttribute("deviceType", d.DeviceType ?? ""))))
            .Save(statePath);
    }
}
