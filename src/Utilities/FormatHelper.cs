using System.Xml.Linq;

namespace Selvaro.Utilities;

public static class FormatHelper
{
    /// <summary>The XML indented for the log; text that isn't XML comes back as it is.</summary>
    public static string PrettyPrintXml(string xml)
    {
        try
        {
            return XDocument.Parse(xml).ToString();
        }
        catch (Exception)
        {
            return xml;
        }
    }
}
