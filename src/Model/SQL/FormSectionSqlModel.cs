/*
 * Maps one row per named section of a form, with an auto-incremented Id and an expanded flag that
 * defaults to true in both constructors unless passed otherwise.
 */
using SQLite;

namespace Selvaro.Model.SQL
{
    [Table("FormSection")]
    public class FormSectionSqlModel
    {
        [PrimaryKey, AutoIncrement, Column("Id")]
        public int ID { get; set; }
        public string FormID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsExpanded { get; set; } = true;

        public FormSectionSqlModel()
        {
            
        }

        public FormSectionSqlModel(string formID, string name, bool isExpanded)
        {
            FormID = formID;
            Name = name;
            IsExpanded = isExpanded;
        }
    }
}
