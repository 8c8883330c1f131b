// Answers of the NLP server's JSON API (snake_case names). Dictation and extraction answers derive
// from BooleanSuccessResponse so an error "new-agreement" carries the agreement for the popup.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Selvaro.Model.API.NLP
{
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class BooleanSuccessResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? UserAgreement { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class AuthenticationResponse : BooleanSuccessResponse
    {
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class NoteDictationResponse : BooleanSuccessResponse
    {
        public string? Text { get; set; }
        public string? TaskId { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class ExtractFieldsResponse : BooleanSuccessResponse
    {
        public List<FieldValueModel>? Fields { get; set; }
        public string? TaskId { get; set; }
    }

    /// <summary>Answer of task-result: Value holds the task's answer once Ready.</summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class BackgroundTaskResult
    {
        public bool Ready { get; set; }
        public bool Successful { get; set; }
        public object? Value { get; set; }
    }
}
