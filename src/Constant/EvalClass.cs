/*
 * Pairs an evaluation status value with a name string.
 */
using Selvaro.Model.API;

namespace Selvaro.Constant;

public class EvalClass
{
    public EvaluationStatusValue NameId { get; set; }
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public string Name { get; set; } = string.Empty;
}
