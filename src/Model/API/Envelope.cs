/*
 * Defines a SOAP envelope whose header type has no members, plus constants for the SOAP 1.2 and
 * back-end service XML namespaces.
 */
namespace Selvaro.Model.API
{
    public class Envelope
    {
        public EnvelopeHeader Header { get; set; }
    }

    public class EnvelopeHeader
    {
    }

    /// <summary>XML namespaces of the back-end's SOAP 1.2 replies.</summary>
    public static class Ns
    {
        public const string Soap = "http://www.w3.org/2003/05/soap-envelope";
        public const string Ws = "http://vendor.example/selvaro/ws/1.0";
    }
}
