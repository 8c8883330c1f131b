/*
 * An XML-serializable model of a SOAP fetch-activity reply: an envelope, body and response wrap
 * one activity whose sections hold fields, each with one value object per data kind. Several types
 * raise PropertyChanged so that bound controls follow changes to highlights, hints and separators.
 * Helper methods keep attachment lists within limits, add a placeholder row to empty lists and
 * fill year ranges around the current year when none were sent.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Xml.Serialization;
using Selvaro.Resx;

namespace Selvaro.Model.API.FetchActivityDetailApiModel;

/// <summary>The whole SOAP reply to fetchActivityRequest: a form's template as an activity.</summary>
[XmlRoot("Envelope", Namespace = Ns.Soap)]
public class FetchActivityResponseXML
{
    [XmlElement(Namespace = Ns.Soap)]
    public FetchActivityResponseBody Body { get; set; }
}

public class FetchActivityResponseBody
{
    [XmlElement(Namespace = Ns.Ws)]
    public FetchActivityResponse fetchActivityResponse { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class FetchActivityResponse
{
    public ResponseActivity activity { get; set; }
}

/// <summary>An activity (or a form's template): its form, state and sections of fields.</summary>
[XmlType(Namespace = Ns.Ws)]
[XmlRoot("activity", Namespace = Ns.Ws)]
public class ResponseActivity
{
    [XmlAttribute] public string guid { get; set; }
    [XmlAttribute] public string versionToken { get; set; }
    [XmlAttribute] public string evalRole { get; set; }
    [XmlAttribute] public string evaluationStatus { get; set; }
    /// <summary>
    /// DateTime attributes are parsed by XmlSerializer in XML date-time format.
    /// </summary>
    [XmlAttribute] public DateTime activityDate { get; set; }
    [XmlAttribute] public DateTime modifyTimestamp { get; set; }

    public Form form { get; set; }

    /// <summary>
    /// Section elements map straight into this collection with no wrapping element, and
    /// ObservableCollection lets bound views follow added or removed sections.
    /// </summary>
    [XmlElement("section")]
    public ObservableCollection<ResponseActivitySection> sections { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class ResponseActivitySection
{
    [XmlAttribute] public string name { get; set; }

    [XmlElement("field")]
    public ResponseActivitySectionField[] field { get; set; }
}

/// <summary>
/// A base for model types that bindings observe; NotifyPropertyChanged does nothing while no
/// handler is attached.
/// </summary>
public class BaseNotifyProperty : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void NotifyPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

[XmlType(Namespace = Ns.Ws)]
public partial class ResponseActivitySectionField : BaseNotifyProperty
{
    /// <summary>
    /// Attributes describe the field's kind and rules, fieldValue holds its value, and the
    /// XmlIgnore properties carry UI state that is never serialized.
    /// </summary>
    [XmlAttribute] public string id { get; set; }
    [XmlAttribute] public string name { get; set; }

    /// <summary>A <see cref="fieldDataType"/> name: date, integer, list, text or bool.</summary>
    [XmlAttribute] public string dataType { get; set; }

    /// <summary>The editor control: calendar, text, integer, timespan, checkbox, scale or list.</summary>
    [XmlAttribute] public string layout { get; set; }

    [XmlAttribute] public bool required { get; set; }
    [XmlAttribute("readOnly")] public bool ReadOnly { get; set; }
    [XmlAttribute("requiredMessage")] public string RequiredMessage { get; set; }
    [XmlAttribute] public int summaryPriority { get; set; }
    /// <summary>
    /// The XmlSerializer companion of summaryPriority: it tells whether the attribute was present,
    /// since a missing attribute reads as 0.
    /// </summary>
    [XmlIgnore] public bool summaryPrioritySpecified { get; set; }

    public ActivitySectionFieldValue fieldValue { get; set; }

    /// <summary>
    /// Separate from the serialized required flag; setting one does not change the other.
    /// </summary>
    [XmlIgnore]
    public bool IsRequired
    {
        get => _isRequired;
        set { _isRequired = value; NotifyPropertyChanged(nameof(IsRequired)); }
    }
    private bool _isRequired;

    /// <summary>
    /// Each of these setters raises PropertyChanged even when the value is unchanged.
    /// </summary>
    [XmlIgnore]
    public bool HighlightRequired
    {
        get => _highlightRequired;
        set { _highlightRequired = value; NotifyPropertyChanged(nameof(HighlightRequired)); }
    }
    private bool _highlightRequired;

    /// <summary>
    /// ActivityTextField clears this on the first edit after its CanResetColour is set.
    /// </summary>
    [XmlIgnore]
    public bool HighlightFFA
    {
        get => _highlightFFA;
        set { _highlightFFA = value; NotifyPropertyChanged(nameof(HighlightFFA)); }
    }
    private bool _highlightFFA;

    /// <summary>
    /// A field is custom only when its id equals this fixed string exactly; the comparison is
    /// ordinal and case-sensitive.
    /// </summary>
    [XmlIgnore]
    public bool IsCustomField => id == "99999999-9999-9999-9999-999999999999";

    /// <summary>
    /// Holds the custom data as JSON text. XmlSerializer only handles public members, so it neither
    /// reads nor writes this field.
    /// </summary>
    private string _customFieldData;

    [XmlIgnore]
    public CustomFieldData customFieldData
    {
        // Each get deserializes a new object from the JSON, so changes to the returned object are
        // lost unless it is assigned back. Empty or null JSON gives null.
        get
        {
            if (string.IsNullOrEmpty(_customFieldData))
                return null;
            
            return JsonSerializer.Deserialize<CustomFieldData>(_customFieldData);
        }
        set
        {
            // Assigning null is ignored: the stored JSON stays and no change is raised.
            if (value == null)
                return;
            _customFieldData = JsonSerializer.Serialize(value);
            NotifyPropertyChanged(nameof(customFieldData));
        }
    }
}

public class CustomFieldData
{
    public Guid customAttachedId { get; set; }
}

/// <summary>
/// Only the elements present in the XML are filled and the rest stay null, which is why callers
/// reach them through ?.
/// </summary>
[XmlType(Namespace = Ns.Ws)]
public class ActivitySectionFieldValue
{
    public fetchActivityResponseActivitySectionFieldFieldValueTextValue textValue { get; set; }
    public fetchActivityResponseActivitySectionFieldFieldValueLinkValue linkValue { get; set; }
    public fetchActivityResponseActivitySectionFieldFieldValueAttachmentValue attachmentValue { get; set; }
    public ActivitySectionFieldValueListValue listValue { get; set; }
    public fetchActivityResponseActivitySectionFieldFieldValueDateValue dateValue { get; set; }
    public fetchActivityResponseActivitySectionFieldFieldValueNumberValue intValue {get;set;}
    public fetchActivityResponseActivitySectionFieldFieldValueTimeValue timeValue { get; set; }
    public fetchActivityResponseActivitySectionFieldFieldValueCheckboxValue boolValue { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class fetchActivityResponseActivitySectionFieldFieldValueTextValue
{
    /// <summary>
    /// maxLength stays a string; ActivityTextField parses it and skips the countdown when parsing
    /// fails.
    /// </summary>
    [XmlElement("value")] public string Value { get; set; }
    [XmlAttribute] public string hint { get; set; }
    [XmlAttribute] public string maxLength { get; set; }
    [XmlIgnore] public bool ShowSeparator { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class fetchActivityResponseActivitySectionFieldFieldValueLinkValue
{
    public string value { get; set; }
    [XmlAttribute] public string hint { get; set; }
    [XmlIgnore] public bool ShowSeparator { get; set; }
}


   

[XmlType(Namespace = Ns.Ws)]
public class fetchActivityResponseActivitySectionFieldFieldValueAttachmentValue
{
    public ObservableCollection<string> value { get; set; }

    /// <summary>
    /// Keeps only the last 10 entries by replacing the collection with a new one, so handlers on
    /// the old collection see no further changes. 13 entries leave entries 4 to 13.
    /// </summary>
    public void TrimToMaxFiles()
    {
        if (value.Count > 10)
            value = new(value.TakeLast(10));
    }

    /// <summary>
    /// Counts only entries that start with the data:image/ prefix; other attachments are ignored.
    /// </summary>
    public int GetNumberOfPhotos()
    {
        return value.Count(x => x.StartsWith("data:image/"));
    }

    /// <summary>
    /// Removes image entries from the front of the list until at most limit remain, leaving other
    /// entries alone. With 5 images and limit 3, attachmentCount starts at -2 and the first two
    /// images are removed.
    /// </summary>
    public void UpdateArrayToLimit(int limit)
    {
        var attachmentCount = GetNumberOfPhotos();
        attachmentCount = limit - attachmentCount;

        while (attachmentCount < 0 && value.Any())
        {
            value.Remove(value.First(x => x.StartsWith("data:image/")));
            attachmentCount++;
        }
    }
}

[XmlType(Namespace = Ns.Ws)]
public class ActivitySectionFieldValueListValue
{
    /// <summary>
    /// The id of the placeholder row that stands for an empty selection.
    /// </summary>
    public const string SelectPlaceholderId = "-1";

    [XmlAttribute] public bool isMultiSelect { get; set; }
    /// <summary>
    /// Defaults to 1 when the attribute is missing.
    /// </summary>
    [XmlAttribute] public int maxSelectable { get; set; } = 1;
    public ListRef listRef { get; set; }

    /// <summary>
    /// Starts empty, so it is not null even when no value elements arrive; XmlSerializer adds the
    /// elements it reads to this collection.
    /// </summary>
    [XmlElement("value")]
    public ObservableCollection<fetchActivityResponseActivitySectionFieldFieldValueListValueValue> value { get; set; } = [];

    /// <summary>True while the list shows only the "nothing selected" row.</summary>
    public bool HasSelectPlaceholder() => value.Any(x => x.id == SelectPlaceholderId);

    /// <summary>
    /// Adds the placeholder only to an empty list, so repeated calls add it once. Its hint text
    /// comes from resources.
    /// </summary>
    public void AddSelectPlaceholderIfNeeded()
    {
        if (value.Count == 0)
            value.Add(new() { id = SelectPlaceholderId, hint = AppResources.OpenItemList });
    }

    /// <summary>
    /// Every item except the first shows a separator, so three items give false, true, true.
    /// ActivityListField calls this after each change so that removals are reflected too.
    /// </summary>
    public void UpdateSeparatorVisibility()
    {
        for (int i = 0; i < value.Count; i++)
            value[i].ShowSeparator = i > 0;
    }
}

/// <summary>The list (see fetchListsRequest) that a list or scale field takes its items from.</summary>
[XmlType(Namespace = Ns.Ws)]
public class ListRef
{
    [XmlAttribute] public string id { get; set; }
    [XmlAttribute] public string versionToken { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public partial class fetchActivityResponseActivitySectionFieldFieldValueListValueValue  : BaseNotifyProperty
{
    /// <summary>
    /// Raises PropertyChanged so a bound row updates when the hint is replaced.
    /// </summary>
    [XmlAttribute]
    public string hint
    {
        get => _hint;
        set { _hint = value; NotifyPropertyChanged(nameof(hint)); }
    }
    private string _hint;

    [XmlIgnore]
    public bool ShowSeparator
    {
        get => _showSeparator;
        set { _showSeparator = value; NotifyPropertyChanged(nameof(ShowSeparator)); }
    }
    private bool _showSeparator;

    /// <summary>The list item's id; "-1" is the "nothing selected" placeholder.</summary>
    [XmlAttribute] public string id { get; set; }

    /// <summary>The text typed for the list's "Other" item.</summary>
    [XmlElement("other")] public string Other { get; set; }

    /// <summary>
    /// Notifies on every set so bound views can follow the selection state.
    /// </summary>
    [XmlIgnore]
    public bool showSelect {
        get => _showSelect; 
        set 
        {
            _showSelect = value;
            NotifyPropertyChanged(nameof(showSelect));
        } 
    }
    private bool _showSelect;

    /// <summary>
    /// UI state kept beside the item; neither value is part of the XML.
    /// </summary>
    [XmlIgnore] public bool isFFA { get; set; }
    [XmlIgnore] public Guid? ffaValueId { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class fetchActivityResponseActivitySectionFieldFieldValueDateValue
{
    /// <summary>
    /// Both bounds are years, and 0 means the bound was not sent.
    /// </summary>
    [XmlAttribute] public int minValue { get; set; }
    [XmlAttribute] public int maxValue { get; set; }
    public DateTime? value { get; set; }

    /// <summary>
    /// Sets a 21-year window around the given year: for year Y, the bounds become Y minus 10 and Y
    /// plus 10.
    /// </summary>
    public void MinMaxDate(int year)
    {
        minValue =  year - 10;
        maxValue =  year + 10;
    }

    /// <summary>
    /// A zero minValue resets both bounds from the current year, which also overwrites a sent
    /// maxValue.
    /// </summary>
    public int MinYear()
    {
        if (minValue == 0)
            MinMaxDate(DateTime.Now.Year);
        return minValue;
    }

    /// <summary>
    /// A zero maxValue likewise resets both bounds, including a sent minValue.
    /// </summary>
    public int MaxYear()
    {
        if (maxValue == 0)
            MinMaxDate(DateTime.Now.Year);
        return maxValue;
    }
}

/// <summary>An integer field's value, or a timespan field's value in seconds.</summary>
[XmlType(Namespace = Ns.Ws)]
public class fetchActivityResponseActivitySectionFieldFieldValueNumberValue
{
    /// <summary>
    /// Value and maxValue are strings while minValue is an int, so a missing minValue reads as 0.
    /// </summary>
    [XmlElement("value")] public string Value { get; set; }
    [XmlAttribute] public int minValue { get; set; }
    [XmlAttribute] public string maxValue { get; set; }
    [XmlAttribute] public string hint { get; set; }
    [XmlIgnore] public bool ShowZeroTick { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class fetchActivityResponseActivitySectionFieldFieldValueTimeValue
{
    /// <summary>
    /// A missing attribute reads as 0.
    /// </summary>
    [XmlAttribute] public int hours { get; set; }
    [XmlAttribute] public int minutes { get; set; }
    [XmlAttribute] public int seconds { get; set; }
    [XmlAttribute] public string hint { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class fetchActivityResponseActivitySectionFieldFieldValueCheckboxValue
{
    /// <summary>
    /// A missing value element reads as false.
    /// </summary>
    public bool value { get; set; }
}
