/*
 * Builds search and summary text from activity data. PrepareText walks a list of section fields
 * and writes one line per date, list, text or integer field, in list order. Fields of any other
 * data type add no line. The nested HelperSummaryText splits an activity's Summary on newlines
 * into header, name and sub-name, either for one activity or for a whole list, changing the
 * activities in place.
 */
using System.Text;
using Selvaro.Model.API;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Model.SQL;

namespace Selvaro.Utilities;

/// <summary>
/// Extracts and prepares text based on defined criteria for search summary
/// Contains a nested helper that prepares summary texts of SQL activities
/// </summary>
public static class HelperSearchSummaryText
{
    public static string PrepareText(List<ResponseActivitySectionField> fields)
    {
        try
        {
            // A null field list gives an empty string rather than an exception.
            if (fields == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var field in fields)
            {
                // The data type is compared with the enum member's name as a string, so a field
                // typed "date" matches fieldDataType.date.
                if (field.dataType == fieldDataType.date.ToString())
                {
                    // A missing value still appends a bare newline, so every recognised field
                    // takes up exactly one line.
                    sb.AppendLine(field.fieldValue?.dateValue?.value.ToString());
                }
                else if (field.dataType == fieldDataType.list.ToString())
                {
                    if (field.fieldValue == null || field.fieldValue.listValue == null ||
                        field.fieldValue.listValue.value.Count < 1)
                    {
                        sb.AppendLine();
                    }
                    else
                    {
                        // Placeholder entries are dropped before joining hints, e.g. a placeholder
                        // plus hints "A" and "B" gives "A, B", and a list holding only the
                        // placeholder gives an empty line.
                        var valuesWithHint = field.fieldValue.listValue.value
                            .Where(listValue => listValue.id != ActivitySectionFieldValueListValue.SelectPlaceholderId)
                            .Select((listValue) => listValue.hint);
                        sb.AppendLine(string.Join(", ", valuesWithHint));
                    }
                }
                else if (field.dataType == fieldDataType.text.ToString())
                {
                    sb.AppendLine(field.fieldValue?.textValue?.Value);
                }
                else if (field.dataType == fieldDataType.integer.ToString())
                {
                    sb.AppendLine(field.fieldValue?.intValue?.Value);
                }
            }

            return sb.ToString();
        }
        catch (Exception e)
        {
            // Any failure throws away the partly built text and returns an empty string.
            App.Log(" -> HELPER: Error preparing search text: " + e);
            return string.Empty;
        }
    }

    /// <summary>
    /// Extracts and prepares text based on defined criteria for activity summary
    /// </summary>
    public static class HelperSummaryText
    {
        public static ActivityWrapperSqlModel PrepareSummaryText(ActivityWrapperSqlModel activity)
        {
            if (activity == null)
            {
                return null;
            }

            try
            {
                // A null or empty Summary leaves the header, name and sub-name as they were.
                if (!string.IsNullOrEmpty(activity.Summary))
                {
                    const char endLine = '\n';
                    // Pieces map by position, e.g. "Head\nName\nSub\nMore" sets header "Head",
                    // name "Name" and sub-name "Sub", and "More" is ignored.
                    var splitText = activity.Summary.Split(endLine);

                    if (splitText.Length > 0)
                    {
                        activity.SummaryHeader = splitText[0];
                        // A one-line summary sets only the header, and SummaryName and
                        // SummarySubName keep their earlier values.
                        if (splitText.Length >= 2)
                        {
                            activity.SummaryName = splitText[1];
                        }
                        if (splitText.Length >= 3)
                        {
                            activity.SummarySubName = splitText[2];
                        }
                    }
                }

                return activity;
            }
            catch (Exception e)
            {
                App.Log(" -> HELPER: Error preparing summary text: " + e);
                // On failure null is returned, but the activity may already have some of its
                // fields set.
                return null;
            }
        }

        /// <summary>
        /// Creates all additional texts (summary, name, subName) for all activities
        /// </summary>
        /// <returns>Extended list of activities</returns>
        public static List<ActivityWrapperSqlModel> PrepareSummaryTextForActivities(
            List<ActivityWrapperSqlModel> activities)
        {
            try
            {
                // The result of each call is ignored because the activities are changed in place,
                // and an exception stops the loop with earlier items already updated.
                foreach (var activity in activities)
                {
                    PrepareSummaryText(activity);
                }
            }
            catch (Exception e)
            {
                App.Log(" -> HELPER: Error preparing summary text for activities: " + e);
            }

            return activities;
        }
    }
}
