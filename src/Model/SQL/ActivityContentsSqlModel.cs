using SQLite;

namespace Selvaro.Model.SQL
{
    /// <summary>An activity's full contents (the serialized ResponseActivity), by activity guid.</summary>
    [Table("ActivityContents")]
    public class ActivityContentsSqlModel
    {
        [PrimaryKey]
        public string ID { get; set; } = string.Empty;
        public string XMLContents { get; set; } = string.Empty;
    }
}
