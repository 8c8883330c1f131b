namespace Selvaro.Model.API
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://vendor.example/selvaro/ws/1.0")]
    public enum formEvalRole
    {

        /// <remarks/>
        noEvalRole,

        /// <remarks/>
        evaluable,

        /// <remarks/>
        evaluation,
    }
}
