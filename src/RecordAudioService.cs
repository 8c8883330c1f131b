/*
 * Records microphone audio on Android into a single cache file using MediaRecorder. StartRecord
 * builds and configures a recorder on its first call and resumes the existing one on later calls.
 * StopRecord finalizes the file and returns its path, and ResetRecord drops the recorder.
 * IsRecording follows these calls. The format depends on the Android version: Ogg/Opus on API 30
 * (R) and above, 3GP/AMR-NB below.
 */
using Android.Media;
using Android.OS;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Selvaro.Interface;

namespace Selvaro;
public class RecordAudioService : IRecordAudioService
{
    MediaRecorder? mediaRecorder;

    public bool IsRecording { get; private set; }

    /// <summary>
    /// This is computed on each read from the same SDK test as StartRecord, so the extension always
    /// matches the encoder used. For example, API 30 gives "ogg" and "audio/ogg".
    /// </summary>
    public AudioFileType AudioFileType
    {
        get
        {
            return new AudioFileType
            {
                Extension = Build.VERSION.SdkInt >= BuildVersionCodes.R ? "ogg" : "3gp",
                MimeType = Build.VERSION.SdkInt >= BuildVersionCodes.R ? "audio/ogg" : "audio/3gp"
            };
        }
    }

    string audioFilePath
    {
        get
        {
            // The file name is fixed, so each new recording overwrites the previous one.
            return $"{FileSystem.CacheDirectory}/recording.{AudioFileType.Extension}";
        }
    }

    public void StartRecord()
    {
        if (mediaRecorder is null)
        {
            // The constructor that takes a Context only exists from API 31 (S).
            if (Build.VERSION.SdkInt >= BuildVersionCodes.S)
            {
                mediaRecorder = new MediaRecorder(Platform.AppContext);
            }
            else
            {
                mediaRecorder = new MediaRecorder();
            }
            mediaRecorder.Reset();
            mediaRecorder.SetAudioSource(AudioSource.Mic);
            if (Build.VERSION.SdkInt >= BuildVersionCodes.R)
            {
                mediaRecorder.SetOutputFormat(OutputFormat.OggAudio);
                mediaRecorder.SetAudioEncoder(AudioEncoder.OpusInOgg);
            }
            else
            {
                mediaRecorder.SetOutputFormat(OutputFormat.ThreeGpp);
                mediaRecorder.SetAudioEncoder(AudioEncoder.AmrNb);
            }
            // Encodes at 24,000 bits per second from 16 kHz samples.
            mediaRecorder.SetAudioEncodingBitRate(24000);
            mediaRecorder.SetAudioSamplingRate(16000);
            mediaRecorder.SetOutputFile(audioFilePath);
            try
            {
                mediaRecorder.Prepare();
                mediaRecorder.Start();
            }
            catch
            {
                // A recorder that could not start is dropped, so the next StartRecord makes a new one.
                mediaRecorder.Release();
                mediaRecorder = null;
                throw;
            }
        }
        else
        {
            // An existing recorder is resumed rather than reconfigured, so the same output file
            // continues.
            mediaRecorder.Resume();
        }

        IsRecording = true;
    }

    public string? StopRecord()
    {
        if (mediaRecorder is null)
        {
            // With no recorder, this returns an empty string rather than null.
            return string.Empty;
        }

        // Resume runs first so that Stop acts on a running recorder.
        mediaRecorder.Resume();
        mediaRecorder.Stop();
        mediaRecorder.Release();
        // Clearing the field makes the next StartRecord build and configure a new recorder.
        mediaRecorder = null;
        IsRecording = false;

        return audioFilePath;
    }

    /// <summary>
    /// Drops the current recording without keeping its file.
    /// </summary>
    public void ResetRecord()
    {
        // Reset returns the recorder to idle. Clearing the field means the next StartRecord starts
        // a new recording from scratch.
        mediaRecorder?.Reset();
        mediaRecorder = null;
        IsRecording = false;
    }
}
