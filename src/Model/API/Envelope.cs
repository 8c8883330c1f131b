using System.Xml.Serialization;

namespace Selvaro.Model.API
{
    public class Envelope
    {
        public EnvelopeHeader Header { get; set; }
    }

    /// <summary>The SOAP header the app sends (see HeaderApi): WS-Addressing action and target.</summary>
    public class EnvelopeHeader
    {
        [XmlElement(Namespace = Ns.Addressing)]
        public string Action { get; set; }

        [XmlElement(Namespace = Ns.Addressing)]
        public string To { get; set; }
    }

    /// <summary>XML namespaces of the back-end's SOAP 1.2 replies.</summary>
    public static class Ns
    {
        public const string Soap = "http://www.w3.org/2003/05/soap-envelope";
        public const string Ws = "http://vendor.example/selvaro/ws/1.0";
        public const string Addressing = "http://www.w3.org/2005/08/addressing";
    }
}
