/*
 * Dates a new activity with today, meaning midnight local time: the activity date and every field
 * whose data type is date, creating missing value objects along the way. The activity is changed
 * in place and returned.
 */
using Selvaro.Model.API;
using Selvaro.Model.API.FetchActivityDetailApiModel;

namespace Selvaro.Utilities;

public static class HelperFormDateSetToday
{
    /// <summary>Dates a new activity today: its activity date and the value of its date fields.</summary>
    public static ResponseActivity SetTodayDate(ResponseActivity activity)
    {
        // A null activity is returned as null, with nothing changed.
        if (activity == null)
            return null;

        activity.activityDate = DateTime.Today;
        // A null sections list yields nothing, and sections whose field list is null are skipped.
        foreach (var field in activity.sections?.Where(x => x.field != null).SelectMany(x => x.field) ?? [])
        {
            // The test is an exact, case-sensitive match against the enum name "date".
            if (field.dataType == fieldDataType.date.ToString())
            {
                field.fieldValue ??= new();
                field.fieldValue.dateValue ??= new();
                field.fieldValue.dateValue.value = DateTime.Today;
            }
        }
        return activity;
    }
}
