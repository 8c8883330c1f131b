/*
 * JSON models for fields extracted by the NLP service, all with snake_case names. A plain field
 * holds its value as text, a number or a bool in FieldValueModel. A list field holds an object
 * describing the matched item and scored hits in ListFieldValueModel. FieldValueModelConverter
 * chooses between the two by inspecting field_value, then lets the serializer fill the chosen
 * type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Selvaro.Model.API.NLP
{
    /// <summary>One extracted field: FieldValue is the value as text (date yyyy-MM-dd, number, bool, text).</summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class FieldValueModel
    {
        public string? FieldId { get; set; }
        public string? FieldDataType { get; set; }
        public object? FieldValue { get; set; }
    }

    /// <summary>An extracted list field: its value is the best list item with the scored hits.</summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class ListFieldValueModel : FieldValueModel
    {
        public string? FieldListId { get; set; }
        /// <summary>
        /// `new` hides the base FieldValue, so code holding this object as a FieldValueModel reads
        /// the base property, not this one.
        /// </summary>
        public new FieldListValueModel? FieldValue { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class FieldListValueModel
    {
        public string? BestMatch { get; set; }
        public string? ListItemId { get; set; }
        public string? ListItemPk { get; set; }
        public double Score { get; set; }
        public List<FieldListValueHitModel>? Hits { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class FieldListValueHitModel
    {
        public string? Match { get; set; }
        public string? ListItemId { get; set; }
        public string? ListItemPk { get; set; }
        public double Score { get; set; }
    }

    /// <summary>Reads a field as ListFieldValueModel when its value is an object, else as FieldValueModel.</summary>
    public class FieldValueModelConverter : JsonConverter
    {
        /// <summary>
        /// With CanWrite false, Json.NET writes these types with its default serialization and
        /// never calls WriteJson.
        /// </summary>
        public override bool CanWrite => false;

        /// <summary>
        /// Only the exact base type matches, so a member typed as ListFieldValueModel is read
        /// without this converter.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(FieldValueModel);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            // A JSON null entry stays null instead of becoming an empty model.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            JObject item = JObject.Load(reader);
            // For example, "field_value": {"best_match": …} gives a ListFieldValueModel, while
            // "field_value": "2024-01-31", a number or null gives a FieldValueModel.
            FieldValueModel field = item["field_value"] is JObject ? new ListFieldValueModel() : new FieldValueModel();
            // The original reader has already consumed the object, so the loaded JObject is read
            // again through a fresh reader.
            serializer.Populate(item.CreateReader(), field);
            return field;
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}
