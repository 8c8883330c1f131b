namespace Selvaro.Interface
{
    public interface IRecordAudioService
    {
        bool IsRecording { get; }
        void StartRecord();
        string StopRecord();
        void ResetRecord();
        AudioFileType AudioFileType { get; }
    }

    /// <summary>
    /// The file extension and MIME type of what the recorder writes.
    /// </summary>
    public class AudioFileType
    {
        public string Extension { get; set; } = string.Empty;
        public string MimeType { get; set; } = string.Empty;
    }
}
