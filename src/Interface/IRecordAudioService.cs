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

    public enum AudioFileType {
        M4A,
        WAV
    }
}
