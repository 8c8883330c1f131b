using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Selvaro.Model.API.NLP
{
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class UsersProgramMetaDataResponse : BooleanSuccessResponse
    {
        public string? SpeechToTextPrompt { get; set; }
        public int MaxFileSize { get; set; }
        public int MaxImageDimension { get; set; }
        public ProgramMetaData? Program { get; set; }
        public LanguageModelMetadata? LanguageModelMetadata { get; set; }
        /// <summary>Sent when the user can't use the NLP service: whether dictation alone shows.</summary>
        public bool? DictationEnabled { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class ProgramMetaData
    {
        public bool DictationVisible { get; set; }
        public bool TextFormFillingVisible { get; set; }
        public bool ImageFormFillingVisible { get; set; }
    }

    /// <summary>Kept on the user (UserDetail.NLPMetaData); CanUseNLPService is set by the app.</summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class LanguageModelMetadata
    {
        public bool CanUseNLPService { get; set; }
        /// <summary>Form id → whether form filling is configured for it.</summary>
        public Dictionary<string, bool>? FormsConfigured { get; set; }
    }
}
