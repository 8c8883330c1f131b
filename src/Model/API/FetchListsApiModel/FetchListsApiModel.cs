using System.Xml.Serialization;

namespace Selvaro.Model.API.FetchListsApiModel;

/// <summary>The whole SOAP reply to fetchListsRequest: the lists a form's list and scale fields use.</summary>
[XmlRoot("Envelope", Namespace = Ns.Soap)]
public class FetchListResponseXml
{
    [XmlElement(Namespace = Ns.Soap)]
    public EnvelopeBody Body { get; set; }
}

public class EnvelopeBody
{
    [XmlElement(Namespace = Ns.Ws)]
    public FetchListsResponse fetchListsResponse { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class FetchListsResponse
{
    [XmlElement("list")]
    public List<ItemList> Lists { get; set; }
}

[XmlType(Namespace = Ns.Ws)]
public class ItemList
{
    [XmlAttribute("id")] public string Id { get; set; }
    [XmlAttribute("versionToken")] public string VersionToken { get; set; }

    [XmlElement("item")]
    public List<Item> Item { get; set; }
}

/// <summary>A list item; an item with children opens a sub-list, the "Other" item takes free text.</summary>
[XmlType(Namespace = Ns.Ws)]
public class Item
{
    [XmlAttribute("id")] public string Id { get; set; }
    [XmlAttribute("name")] public string Name { get; set; }
    [XmlAttribute("description")] public string Description { get; set; }
    [XmlAttribute("selectable")] public bool Selectable { get; set; } = true;
    [XmlAttribute("other")] public bool Other { get; set; }

    [XmlElement("item")]
    public List<Item> Children { get; set; }
}
