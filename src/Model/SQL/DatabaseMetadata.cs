/*
 * Maps a table of string key/value pairs keyed by Key; the static fields name the key and current
 * value for the database version.
 */
using SQLite;

namespace Selvaro.Model.SQL
{
    [Table("DatabaseMetadata")]
    public class DatabaseMetadata
    {
        public static string DatabaseVersionKey = "DatabaseVersion";
        public static string DatabaseVersionCurrentValue = "1.0.7";

        [PrimaryKey]
        public string Key { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// sqlite-net needs this constructor to build the rows it reads.
        /// </summary>
        public DatabaseMetadata()
        {

        }

        public DatabaseMetadata(string key, string value) 
        { 
            Key = key;
            Value = value;
        }
    }
}
