using System.Xml.Serialization;

namespace Selvaro.Model.API.FetchActivitySummaries;

/// <summary>The whole SOAP reply to fetchActivitySummariesRequest: one page of summaries.</summary>
[XmlRoot("Envelope", Namespace = Ns.Soap)]
public class FetchActivitySummariesResponseXML
{
    [XmlElement(Namespace = Ns.Soap)]
    public FetchActivitySummariesResponseBody Body { get; set; }
}

public class FetchActivitySummariesResponseBody
{
    [XmlElement(Namespace = Ns.Ws)]
    public FetchActivitySummariesResponse fetchActivitySummariesResponse { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class FetchActivitySummariesResponse
{
    /// <summary>Summaries of this page; none on a page after the last.</summary>
    [XmlElement("activitySummary")]
    public ActivitySummary[] activitySummary { get; set; }

    /// <summary>The number of summaries on all pages.</summary>
    [XmlAttribute] public string totalItems { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class ActivitySummary
{
    [XmlAttribute] public string guid { get; set; }
    [XmlAttribute] public string associatedGuid { get; set; }
    [XmlAttribute] public string versionToken { get; set; }
    [XmlAttribute] public DateTime date { get; set; }
    [XmlAttribute] public DateTime modifyTimestamp { get; set; }
    [XmlAttribute] public formEvalRole evalRole { get; set; }
    [XmlAttribute] public EvaluationStatusValue evaluationStatus { get; set; }

    public Form form { get; set; }
    public string summary { get; set; }
}
