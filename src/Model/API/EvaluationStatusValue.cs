using System.Xml.Serialization;

namespace Selvaro.Model.API
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName="evaluationStatus-choice", Namespace="http://vendor.example/selvaro/ws/1.0")]
    public enum EvaluationStatusValue
    {

        /// <remarks/>
        notEvaluated,

        /// <remarks/>
        pending,

        /// <remarks/>
        changed,

        /// <remarks/>
        incomplete,

        /// <remarks/>
        complete,

        /// <remarks/>
        expired,

        /// <remarks/>
        activityDeleted,

        /// <remarks/>
        evaluationDeleted,

        /// <remarks/>
        all
    }

}
