using SQLite;

namespace Selvaro.Model.SQL
{
    /// <summary>An activity deleted while offline, deleted on the server at the next sync.</summary>
    [Table("ActivityTombstone")]
    public class ActivityTombstone
    {
        [PrimaryKey]
        public string Guid { get; set; } = string.Empty;
        public DateTime LastModifiedDate { get; set; }
        public string LastRemoteVersionToken { get; set; } = string.Empty;
    }
}
