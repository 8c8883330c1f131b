/*
 * Maps one row per list item, tagged with its form, list, optional parent item and ordinal
 * position, and built from an API item by the second constructor. Selectable is a generated
 * observable property, and the two ignored properties derive display flags from it. Equals
 * compares every stored field except the primary key ID.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SQLite;
using Selvaro.Model.API;
using FetchListsApiModel = Selvaro.Model.API.FetchListsApiModel;

namespace Selvaro.Model.SQL
{
    [Table("ListItem")]
    public partial class ListItemSqlModel : ObservableObject
    {
        /// <summary>
        /// No AutoIncrement is set here, unlike the other tables, and the constructor from an API
        /// item leaves ID null.
        /// </summary>
        [PrimaryKey, Column("Id")]
        public int? ID { get; set; }
        public int Ordinal { get; set; }
        public string ItemID { get; set; } = string.Empty;
        public string FormID { get; set; } = string.Empty;
        public string ListID { get; set; } = string.Empty;

        [Indexed]
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        [ObservableProperty]
        bool selectable;
        public string? ParentID { get; set; }

        public bool Other { get; set; }

        [Ignore]
        public bool IsChildItemVisible => !Selectable;

        /// <summary>
        /// Example: Name "Walk" with Description "walk" gives false because the comparison ignores
        /// case; a blank description also gives false.
        /// </summary>
        [Ignore]
        public bool DisplayDescription => Selectable && !string.IsNullOrWhiteSpace(Description) && !Description.Equals(Name, StringComparison.OrdinalIgnoreCase);

        public ListItemSqlModel() { }

        /// <summary>
        /// Null Id, Name and Description on the API item become empty strings, while parentId is
        /// stored as given, null included.
        /// </summary>
        public ListItemSqlModel(FetchListsApiModel.Item item, int ordinal, string formId, string listId, string? parentId)
        {
            Ordinal = ordinal;
            ItemID = item.Id ?? string.Empty;
            Name = item.Name ?? string.Empty;
            Description = item.Description ?? string.Empty;
            Selectable = item.Selectable;
            Other = item.Other;
            ParentID = parentId;
            FormID = formId;
            ListID = listId;
        }
        
        public override bool Equals(object? obj) {

            if (obj is ListItemSqlModel objAsListItem &&
                Name == objAsListItem.Name &&
                Description == objAsListItem.Description &&
                Other == objAsListItem.Other &&
                Ordinal == objAsListItem.Ordinal &&
                Selectable == objAsListItem.Selectable &&
                ParentID == objAsListItem.ParentID &&
                ItemID == objAsListItem.ItemID &&
                FormID == objAsListItem.FormID &&
                ListID == objAsListItem.ListID)
            {
                return true;
            }

            return false;
        }

    }
}
