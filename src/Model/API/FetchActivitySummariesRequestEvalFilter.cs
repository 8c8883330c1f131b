using System;
using System.Xml.Serialization;

namespace Selvaro.Model.API
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://vendor.example/selvaro/ws/1.0")]
    public enum FetchActivitySummariesRequestEvalFilter
    {

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("any")]
        Any,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("onlyNonEval")]
        OnlyNonEval,

        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("onlyEval")]
        OnlyEval,
    }
}
