/*
 * Maps one row per list, keyed by ListID, recording the form it belongs to and a version token.
 */
using SQLite;

namespace Selvaro.Model.SQL
{
    [Table("ListWrapper")]
    public class ListWrapperSqlModel
    {
        [PrimaryKey]
        public string ListID { get; set; } = string.Empty;
        public string FormID { get; set; } = string.Empty;
        public string VersionToken { get; set; } = string.Empty;

        public ListWrapperSqlModel(){ }

        public ListWrapperSqlModel(string listId, string formId, string versionToken)
        {
            ListID = listId;
            FormID = formId;
            VersionToken = versionToken;
        }
    }
}
