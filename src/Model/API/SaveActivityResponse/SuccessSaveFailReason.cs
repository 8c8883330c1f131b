/*
 * Lists the reasons a save can fail, written in XML as field-validation and version-mismatch. The
 * C# names drop the hyphen because identifiers cannot contain one.
 */
namespace Selvaro.Model.API.SaveActivityResponse
{
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://vendor.example/selvaro/ws/1.0")]
    public enum SuccessSaveFailReason
    {

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("field-validation")]
        fieldvalidation,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("version-mismatch")]
        versionmismatch,
    }
}
