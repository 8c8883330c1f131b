using System.Xml.Serialization;
using Selvaro.Model.API.FetchActivityDetailApiModel;

namespace Selvaro.Model.API.SaveActivityRequest;

/// <summary>
/// Serialized to pick its <c>activity</c> element (no namespace: ApiServices.SaveActivity reads
/// <c>Elements("activity")</c>), which goes into the saveActivityRequest body.
/// </summary>
[XmlRoot("saveActivityRequest")]
public class SaveActivityRequest
{
    [XmlElement("activity")]
    public ResponseActivity Activity { get; set; }
}
