namespace Selvaro.Model.API;

using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.17626")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://vendor.example/selvaro/ws/1.0", TypeName = "form")]
[System.Xml.Serialization.XmlRootAttribute(ElementName = "form")]
public partial class Form
{

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(DataType = "normalizedString", ElementName = "name")]
    public string Name { get; set; }

    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute(DataType = "token", AttributeName = "id")]
    public string Id { get; set; }

    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "evalRole")]
    public formEvalRole EvalRole { get; set; }

    /// <remarks/>
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    public bool EvalRoleSpecified { get; set; }

    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute(DataType = "token", AttributeName = "versionToken")]
    public string VersionToken { get; set; }

    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "canCreate")]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool CanCreate { get; set; } = true;
}
