/*
 * XML serializer types for the SOAP reply that carries full activities. Envelope and Body are read
 * in the SOAP namespace, with fetchActivitiesResponse nested under Body, then activities and its
 * activity elements.
 */
using System.Xml.Serialization;
using Selvaro.Model.API.FetchActivityDetailApiModel;

namespace Selvaro.Model.API.FetchActivitiesDetailApiModel;

/// <summary>The whole SOAP reply to fetchActivitiesRequest: the activities of the guids asked for.</summary>
[XmlRoot("Envelope", Namespace = Ns.Soap)]
public class FetchActivitiesResponseXML
{
    [XmlElement(Namespace = Ns.Soap)]
    public FetchActivitiesResponseBody Body { get; set; }
}

public class FetchActivitiesResponseBody
{
    [XmlElement("fetchActivitiesResponse", Namespace = Ns.Ws)]
    public FetchActivitiesResponse fetchActivitiesResponse { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class FetchActivitiesResponse
{
    [XmlElement("activities")]
    public FetchActivitiesResponseActivities Activities { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class FetchActivitiesResponseActivities
{
    /// <summary>
    /// Each repeated activity element becomes one ResponseActivity, in document order.
    /// </summary>
    [XmlElement("activity")]
    public List<ResponseActivity> Activity { get; set; }
}
