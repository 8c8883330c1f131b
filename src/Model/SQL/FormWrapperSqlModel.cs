/*
 * Maps one row per form, keyed by FormId, holding its name, evaluation role, template XML as a
 * string, creation flag and last remote version token with a modified time; CanCreate defaults to
 * false.
 */
using SQLite;

namespace Selvaro.Model.SQL
{
    [Table("FormWrapper")]
    public class FormWrapperSqlModel
    {
        [PrimaryKey]
        public string FormId { get; set; } = string.Empty;
        public DateTime LastModifiedDate { get; set; }
        public string FormName { get; set; } = string.Empty;
        public string EvalRole { get; set; } = string.Empty;
        public string WrappedTemplateXml { get; set; } = string.Empty;
        public bool CanCreate { get; set; } = false;
        public string LastRemoteVersionToken { get; set; } = string.Empty;

        public FormWrapperSqlModel()
        {

        }
    }
}
