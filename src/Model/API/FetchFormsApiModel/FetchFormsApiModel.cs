using System.Xml.Serialization;

namespace Selvaro.Model.API.FetchFormsApiModel;

/// <summary>The whole SOAP reply to fetchFormsRequest: the forms the user may see.</summary>
[XmlRoot("Envelope", Namespace = Ns.Soap)]
public class FetchFormsResponseXML
{
    [XmlElement(Namespace = Ns.Soap)]
    public EnvelopeBody Body { get; set; }
}

public class EnvelopeBody
{
    [XmlArray(Namespace = Ns.Ws)]
    [XmlArrayItem("form", Namespace = Ns.Ws)]
    public Form[] fetchFormsResponse { get; set; }
}
