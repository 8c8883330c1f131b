using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selvaro.Utilities;

namespace Selvaro.Model.API.FetchActivityDetailApiModel;
    
public partial class ResponseActivitySectionField
{
    [JsonConverter(typeof(FieldConverter))]
    public ActivitySectionField field { get; set; }
    
    [JsonIgnore]
    public string type => field?.type;

    [JsonIgnore]
    public bool IsCustomField => fieldId == new Guid("99999999-9999-9999-9999-999999999999");

    [JsonIgnore]
    public CustomFieldData customFieldData
    {
        get
        {
            if (string.IsNullOrEmpty(_customFieldData))
                return null;
            
            return JsonSerializer.Deserialize<CustomFieldData>(_customFieldData);
        }
        set
        {
            if (value == null)
                return;
            _customFieldData = JsonSerializer.Serialize(value);
            NotifyPropertyChanged(nameof(_customFieldData));
        }
    }
}

public class CustomFieldData
{
    public Guid customAttachedId { get; set; }
}

public class ActivitySectionField
{
    public string name { get; set; }
    public Guid id { get; set; }
    public string type { get; set; }
}
    
public class ActivitySectionFieldValue
{
    public fetchActivityResponseActivitySectionFieldFieldValueTextValue textValue { get; set; }
    public fetchActivityResponseActivitySectionFieldFieldValueLinkValue linkValue { get; set; }
    public fetchActivityResponseActivitySectionFieldFieldValueAttachmentValue attachmentValue { get; set; }
    public ActivitySectionFieldValueListValue listValue { get; set; }
    public fetchActivityResponseActivitySectionFieldFieldValueDateValue dateValue { get; set; }
    public fetchActivityResponseActivitySectionFieldFieldValueNumberValue numberValue {get;set;}
    public fetchActivityResponseActivitySectionFieldFieldValueTimeValue timeValue { get; set; }
    public fetchActivityResponseActivitySectionFieldFieldValueCheckboxValue checkboxValue { get; set; }
}

public class fetchActivityResponseActivitySectionFieldFieldValueTextValue
{
    public string value { get; set; }
    public string hint { get; set; }
    public bool ShowSeparator { get; set; }
}

public class fetchActivityResponseActivitySectionFieldFieldValueLinkValue
{
    public string value { get; set; }
    public string hint { get; set; }
    public bool ShowSeparator { get; set; }
}


   

public class fetchActivityResponseActivitySectionFieldFieldValueAttachmentValue
{
    public ObservableCollection<string> value { get; set; }

    public void TrimToMaxFiles()
    {
        if (value.Count > 10)
            value = new(value.TakeLast(10));
    }

    public int GetNumberOfPhotos()
    {
        return value.Count(x => x.StartsWith("data:image/"));
    }

    public void UpdateArrayToLimit(int limit)
    {
        var attachmentCount = GetNumberOfPhotos();
        attachmentCount = limit - attachmentCount;

        while (attachmentCount < 0 && value.Any())
        {
            value.RemoveAt(0);
            attachmentCount++;
        }
    }
}

public class ActivitySectionFieldValueListValue
{
    public bool isMultiSelect { get; set; }
    public ObservableCollection<fetchActivityResponseActivitySectionFieldFieldValueListValueValue> value { get; set; }
}

public partial class fetchActivityResponseActivitySectionFieldFieldValueListValueValue  : BaseNotifyProperty
{
    public string hint { get; set; }
    public bool ShowSeparator { get; set; }

    public Guid? valueId { get; set; }
    
    public bool showSelect {
        get => _showSelect; 
        set 
        {
            _showSelect = value;
            NotifyPropertyChanged(nameof(_showSelect));
        } 
    }

    public bool isFFA { get; set; }
    public Guid? ffaValueId { get; set; }
}

public class fetchActivityResponseActivitySectionFieldFieldValueDateValue
{
    public int min { get; set; }
    public int max { get; set; }
    public DateValueValue value { get; set; }

    public void MinMaxDate(int year)
    {
        min =  year - 10;
        max =  year + 10;
    }

    public int MinYear()
    {
        if (min == 0)
            MinMaxDate(DateTime.Now.Year);
        return min;
    }

    public int MaxYear()
    {
        if (max == 0)
            MinMaxDate(DateTime.Now.Year);
        return max;
    }
}

public class fetchActivityResponseActivitySectionFieldFieldValueNumberValue
{
    public string value { get; set; }
    public string hint { get; set; }
    public bool ShowZeroTick { get; set; }
}

public class fetchActivityResponseActivitySectionFieldFieldValueTimeValue
{
    public int hours { get; set; }
    public int minutes { get; set; }
    public int seconds { get; set; }
    public string hint { get; set; }
}

public class fetchActivityResponseActivitySectionFieldFieldValueCheckboxValue
{
    public fetchActivityResponseActivitySectionFieldFieldValueCheckboxValueValue value { get; set; }
}

public partial class fetchActivityResponseActivitySectionFieldFieldValueCheckboxValueValue : BaseNotifyProperty
{
    public bool selected {
        get => _selected; 
        set 
        {
            _selected = value;
            NotifyPropertyChanged(nameof(_selected));
        } 
    }
}
