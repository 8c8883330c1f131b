/*
 * Maps one row per dictated note with an auto-incremented Id, tagged with the activity GUID, user
 * name and form ID it belongs to; the second constructor sets every field except Id.
 */
using SQLite;

namespace Selvaro.Model.SQL.NLP
{
    [Table("NoteDictation")]
    public class NoteDictationSqlModel
    {
        [PrimaryKey, AutoIncrement, Column("Id")]
        public int Id { get; set; }
        public string ActivityGuid { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string FormId { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public NoteDictationSqlModel()
        {

        }
        public NoteDictationSqlModel(string activityGuid, string username, string formId, string note)
        {
            ActivityGuid = activityGuid;
            Username = username;
            FormId = formId;
            Note = note;
        }
    }
}
