/*
 * XML serializer types for the register-device SOAP reply. It is read as Envelope and Body in the
 * SOAP namespace, then registerDeviceResponse in the service namespace, whose programName element
 * becomes a string.
 */
using System.Xml.Serialization;

namespace Selvaro.Model.API.RegisterDevice;

/// <summary>The whole SOAP reply to registerDeviceRequest: the user's program name.</summary>
[XmlRoot("Envelope", Namespace = Ns.Soap)]
public class RegisterDeviceResponseXml
{
    [XmlElement(Namespace = Ns.Soap)]
    public RegisterDeviceResponseBody Body { get; set; }
}

public class RegisterDeviceResponseBody
{
    [XmlElement("registerDeviceResponse", Namespace = Ns.Ws)]
    public RegisterDeviceResponse RegisterDeviceResponse { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class RegisterDeviceResponse
{
    /// <summary>
    /// This stays null when the reply has no programName element.
    /// </summary>
    [XmlElement("programName")]
    public string ProgramName { get; set; }
}
