/*
 * String round trips through XmlSerializer and Json.NET, written as extension methods on any value
 * or on a string.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Selvaro.Utilities;

public static class ExtensionSerialize
{
    public static string SerializeXml<T>(this T value)
    {
        // A null value gives an empty string, not an XML document.
        if (value == null)
            return string.Empty;

        using var writer = new StringWriter();
        // The serializer is built from the runtime type, so a derived object writes its own
        // members; DeserializeXml reads by the declared T instead.
        new XmlSerializer(value.GetType()).Serialize(writer, value);
        return writer.ToString();
    }

    public static T DeserializeXml<T>(this string xml)
    {
        using var reader = new StringReader(xml);
        return (T)new XmlSerializer(typeof(T)).Deserialize(reader)!;
    }

    public static string SerializeJson<T>(this T value) => JsonConvert.SerializeObject(value);
}
