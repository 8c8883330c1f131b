/*
 * Turns an evaluation status name from the API into its display text from AppResources, so that it
 * appears in the current UI language.
 */
using Selvaro.Model.API;
using Selvaro.Resx;

namespace Selvaro.Utilities;

public static class TranslationHelper
{
    /// <summary>The display text of an evaluation status given by its name (any case).</summary>
    public static string EvaluationStatusDisplay(string evaluationStatus)
    {
        // Case is ignored, so "Complete" maps to complete; a name that matches no member is
        // returned as it came, untranslated.
        if (!Enum.TryParse(evaluationStatus, true, out EvaluationStatusValue status))
            return evaluationStatus;

        // Any member without a case here shows its own member name through ToString.
        return status switch
        {
            EvaluationStatusValue.pending => AppResources.EvaluationStatusPending,
            EvaluationStatusValue.changed => AppResources.EvaluationStatusChanged,
            EvaluationStatusValue.incomplete => AppResources.EvaluationStatusIncomplete,
            EvaluationStatusValue.complete => AppResources.EvaluationStatusComplete,
            EvaluationStatusValue.expired => AppResources.EvaluationStatusExpired,
            EvaluationStatusValue.activityDeleted => AppResources.EvaluationStatusActivityDeleted,
            EvaluationStatusValue.evaluationDeleted => AppResources.EvaluationStatusDeleted,
            EvaluationStatusValue.all => AppResources.EvaluationStatusAll,
            _ => status.ToString()
        };
    }
}
