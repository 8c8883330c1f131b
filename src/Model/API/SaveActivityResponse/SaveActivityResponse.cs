using System.Xml.Serialization;
using Selvaro.Model.API.FetchActivityDetailApiModel;

namespace Selvaro.Model.API.SaveActivityResponse;

/// <summary>The whole SOAP reply to saveActivityRequest.</summary>
[XmlRoot("Envelope", Namespace = Ns.Soap)]
public class SaveActivityResponseXML
{
    [XmlElement(Namespace = Ns.Soap)]
    public SaveActivityResponseBody Body { get; set; }
}

public class SaveActivityResponseBody
{
    [XmlElement(Namespace = Ns.Ws)]
    public SaveActivityResponse saveActivityResponse { get; set; }
}

/// <summary>
/// Success: the saved activity with its new version token. Failure: the reason, with the field
/// errors (field-validation) or the server's current activity (version-mismatch).
/// </summary>
[XmlType(Namespace = Ns.Ws)]
public class SaveActivityResponse
{
    [XmlElement("success")]
    public Success Success { get; set; }

    [XmlElement("activity")]
    public ResponseActivity Activity { get; set; }

    [XmlArray("fieldValidationErrors")]
    [XmlArrayItem("error")]
    public List<Error> FieldValidationErrors { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class Success
{
    [XmlText] public bool Value { get; set; }

    [XmlAttribute("saveFailReason")] public SuccessSaveFailReason SaveFailReason { get; set; }
    [XmlIgnore] public bool SaveFailReasonSpecified { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class Error
{
    [XmlAttribute("fieldId")] public string FieldId { get; set; }
    [XmlText] public string Message { get; set; }
}
