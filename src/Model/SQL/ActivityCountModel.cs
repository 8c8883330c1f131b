/*
 * Carries two integer counts, one for activities and one for evaluations.
 */
namespace Selvaro.Model.SQL
{
    public class ActivityCountModel
    {
        public int ActivityCount { get;set;}
        public int EvaluationCount { get;set;}
    }
}
