/*
 * A Grid-hosted microphone button that records audio, sends the file to a dictation service and
 * returns the transcription appended to the caller's text. Record starts recording through
 * RecordAudio, which waits on a TaskCompletionSource until StopRecording completes it with the
 * file path. A second Record call on the same instance takes the stop branch, so the first call
 * receives the path and the second returns empty. Network changes and messenger messages enable,
 * disable, show or hide the button, and disabling it during a recording stops it with an empty
 * result. A static flag lets only one instance record at a time.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Input;
using Selvaro.Constant;
using Selvaro.Interface;
using Selvaro.Model.API.NLP;
using Selvaro.Resx;
using Selvaro.Services;
using Selvaro.Utilities;

namespace Selvaro.Controls;
public partial class LoadingMicButton : Grid, IDisposable
{
    #region Properties
    private IRecordAudioService Recorder;
    /// <summary>
    /// Shared by every instance: set by Record before recording starts and cleared by
    /// StopRecording, a permission denial or a recording error, so another instance can tell that a
    /// recording is in progress.
    /// </summary>
    private static bool IsAnyInstanceRecording = false;
    private BackGroundServices BackGroundServicesCaller;
    private IFirebaseEventTracker FirebaseEventTrackerCaller;

    /// <summary>
    /// Bounds the recording length; its cancellation callback stops the recording when the time
    /// runs out.
    /// </summary>
    private CancellationTokenSource audioCancellationTokenSource;
    /// <summary>
    /// Bridges the call that starts recording and the later StopRecording, which completes it with
    /// the audio path or an empty string.
    /// </summary>
    private TaskCompletionSource<string> audioTaskCompletionSource;
    /// <summary>
    /// Stays false until the handler has attached and the recorder service has been resolved.
    /// </summary>
    private bool IsThisInstanceRecording => Recorder?.IsRecording ?? false;
    /// <summary>
    /// Reentrancy guard: StopRecording cancels the token itself, and this flag makes that
    /// cancellation callback return instead of stopping a second time.
    /// </summary>
    private bool IsTryingToStopRecording = false;
    private bool disposedValue;

    public static readonly BindableProperty CanChangeVisibilityProperty = BindableProperty.Create(nameof(CanChangeVisibility), typeof(bool), typeof(LoadingMicButton), true, defaultBindingMode: BindingMode.TwoWay);
    public static readonly BindableProperty RecordCommandProperty = BindableProperty.Create("Command", typeof(ICommand), typeof(LoadingMicButton), null, defaultBindingMode: BindingMode.TwoWay);
    public static readonly BindableProperty RecordCommandParameterProperty = BindableProperty.Create(nameof(RecordCommandParameter), typeof(object), typeof(LoadingMicButton), null, defaultBindingMode: BindingMode.TwoWay);

    public bool CanChangeVisibility
    {
        get => (bool)GetValue(CanChangeVisibilityProperty);
        set => SetValue(CanChangeVisibilityProperty, value);
    }

    /// <summary>
    /// Run by the button's Clicked handler only when CanExecute accepts RecordCommandParameter.
    /// </summary>
    public ICommand RecordCommand
    {
        get => (ICommand)GetValue(RecordCommandProperty);
        set => SetValue(RecordCommandProperty, value);
    }

    public object RecordCommandParameter
    {
        get => GetValue(RecordCommandParameterProperty);
        set => SetValue(RecordCommandParameterProperty, value);
    }
    #endregion

    #region Constructor & INIT
    public LoadingMicButton()
    {
        InitializeComponent();
        // The service provider is only reachable through the handler's MauiContext, so services
        // are resolved once a handler is attached.
        HandlerChanged += LoadingMicButton_HandlerChanged;

        // Set Visibility
        if (App.IsFFADisabled || !App.IsNLPServiceVisible || !App.IsDictationVisible)
        {
            // Hidden when any of the three app flags turns dictation off; a later visibility
            // message can show it again unless IsFFADisabled is set.
            IsVisible = false;
        }

        // Set Status
        if (Connectivity.NetworkAccess != NetworkAccess.Internet)
        {
            BtnMic.IsEnabled = false;
        }
        // The initial enabled state comes from the current network access; this subscription keeps
        // it updated afterwards.
        Connectivity.ConnectivityChanged += ConnectionChanged;
        BtnMic.Clicked += BtnMic_Clicked;
        if (!App.IsNLPServiceAvailable)
        {
            // SetMicState(false) also forces BtnMic visible and stops any active recording.
            SetMicState(false);
        }

        // Registered with this control as recipient; Dispose unregisters both message types.
        WeakReferenceMessenger.Default.Register<UpdateNLPAvailabilityMessage>(this, (sender, message) =>
        {
            SetMicState(message.Value);
        });

        WeakReferenceMessenger.Default.Register<UpdateNLPVisibilityMessage>(this, (sender, message) =>
        {
            // When CanChangeVisibility is false the host keeps control of visibility; this sets
            // the Grid's IsVisible, not BtnMic's.
            if (CanChangeVisibility)
            {
                if (App.IsFFADisabled)
                {
                    IsVisible = false;
                }
                else
                {
                    IsVisible = message.Value;
                }
            }
        });
    }

    private void LoadingMicButton_HandlerChanged(object s, EventArgs e)
    {
        // Fires on detach too, when Handler is null; the services resolved earlier are kept in
        // that case.
        if (Handler?.MauiContext?.Services is null)
        {
            return;
        }
        // Throws if the service is not registered, so a missing registration is reported at attach
        // time rather than on first use.
        Recorder = Handler.MauiContext.Services.GetService<IRecordAudioService>() ?? throw new InvalidOperationException("Service IRecordAudioService not found.");
        BackGroundServicesCaller = Handler.MauiContext.Services.GetService<BackGroundServices>() ?? throw new InvalidOperationException("Service BackGroundServices not found.");
        FirebaseEventTrackerCaller = Handler.MauiContext.Services.GetService<IFirebaseEventTracker>() ?? throw new InvalidOperationException("Service IFirebaseEventTracker not found.");
    }

    private void BtnMic_Clicked(object s, EventArgs e)
    {
        if (RecordCommand != null && RecordCommand.CanExecute(RecordCommandParameter))
        {
            RecordCommand.Execute(RecordCommandParameter);
        }
    }

    private void ConnectionChanged(object sender, ConnectivityChangedEventArgs e)
    {
        // Set the Mic Button Status
        var newMicState = e.NetworkAccess == NetworkAccess.Internet;
        // Only NetworkAccess.Internet enables the button; any other access level disables it.
        SetMicState(newMicState);
    }

    public void SetMicState(bool isEnabled)
    {
        BtnMic.IsEnabled = isEnabled;
        if (!isEnabled)
        {
            // Re-shows the button, which Record hides while a request is in flight.
            BtnMic.IsVisible = true;
            if (Recorder != null && Recorder.IsRecording)
            {
                // returnEmpty makes the pending Record return an empty string instead of sending
                // the partial audio.
                StopRecording(returnEmpty: true);
            }
        }
    }

    public void SetMicVisibility(bool isVisible)
    {
        BtnMic.IsVisible = isVisible;
    }
    #endregion

    #region Animation
    private void StartAnimation()
    {
        BtnMic.TextColor = Colors.Red;
        var animation = new Animation();
        // First half of each 1200 ms cycle scales the button from 1 to 1.35 over 600 ms; the
        // second half scales it back to 1.
        animation.Add(0, 0.5, new Animation(v => BtnMic.Scale = v, 1, 1.35, Easing.SinOut));
        animation.Add(0.5, 1, new Animation(v => BtnMic.Scale = v, 1.35, 1, Easing.SinIn));
        // The pulse repeats while the recorder is still recording, and the finished callback
        // resets the scale to 1.
        BtnMic.Animate("pulse", animation, length: 1200, easing: null, finished: (d, b) => BtnMic.Scale = 1, repeat: () => Recorder?.IsRecording ?? false);
    }

    private void StopAnimation()
    {
        // Replaces the red recording colour with the theme's primary colour for light and dark
        // modes.
        BtnMic.SetAppThemeColor(Button.TextColorProperty, (Color)App.Colours["Primary"], (Color)App.Colours["PrimaryDark"]);
        BtnMic.AbortAnimation("pulse");
    }
    #endregion

    #region Record
    public async Task<string> Record(string text, string formId = "", string activityGuid = "")
    {
        try
        {
            // Another instance recording blocks this call; if this instance is recording, the call
            // goes on so RecordAudio can stop it.
            if (IsAnyInstanceRecording && !IsThisInstanceRecording)
            {
                App.DisplayToastAsync(AppResources.AlreadyRecording, CommunityToolkit.Maui.Core.ToastDuration.Short);
                return string.Empty;
            }
            else if (!App.IsNLPVersionUpToDate())
            {
                return string.Empty;
            }

            // Set before the permission check; RecordAudio clears it on denial or error, and
            // StopRecording clears it otherwise.
            IsAnyInstanceRecording = true;
            var audioFilePath = await RecordAudio();
            // Empty when permission was denied, the recording was stopped with returnEmpty, this
            // call was the one that stopped recording, or an error occurred.
            if (string.IsNullOrEmpty(audioFilePath))
            {
                return string.Empty;
            }
            var audioMimeType = Recorder?.AudioFileType.MimeType ?? string.Empty;

            // Hide the Mic Button
            this.BtnMic.IsVisible = false;

            // Send the Service Request
            var tcs = new TaskCompletionSource<string>();
            // The service reports through a callback; tcs turns it into an awaitable result, and
            // the finally block re-shows the button whatever the outcome.
            BackGroundServicesCaller.NoteDictationService(formId, activityGuid, audioFilePath, audioMimeType, callback: (response, ex) =>
            {
                try
                {
                    // Clear Temp Audio File
                    if (File.Exists(audioFilePath))
                    {
                        // The temporary audio file is deleted on both success and error paths.
                        File.Delete(audioFilePath);
                    }
                    if (ex != null)
                    {
                        // Track Firebase Event
                        FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_SPEECH_TO_TEXT, FirebaseAnalytics.GetFireBasePreData(false, ex), ex);
                        App.Log(" -> DICTATE: error: " + ex);
                        // The result is set before the toast, so the awaiting caller resumes with
                        // an empty string.
                        tcs.TrySetResult(string.Empty);

                        if (ex is NLPException nLPException)
                        {
                            App.DisplayToastAsync(nLPException.Message, ToastDuration.Long);
                        }
                    }
                    else
                    {
                        App.Log(" -> DICTATE: transcription:" + response);
                        // Example: text "Hello" and response "world" give "Hello\nworld"; an empty
                        // text gives just "world".
                        if (!string.IsNullOrEmpty(text))
                        {
                            text += "\n";
                        }

                        if (!string.IsNullOrEmpty(response?.Text))
                        {
                            // Track Firebase Event
                            FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_SPEECH_TO_TEXT, FirebaseAnalytics.GetFireBasePreData(true));
                            tcs.TrySetResult(text + response.Text);
                        }
                        else
                        {
                            // An empty transcription returns an empty string, not the original
                            // text.
                            tcs.TrySetResult(string.Empty);
                        }
                    }
                }
                catch (Exception callbackEx)
                {
                    App.Log(callbackEx);
                    tcs.TrySetResult(string.Empty);
                }
                finally
                {
                    this.BtnMic.IsVisible = true;
                }
            });
            return await tcs.Task;

        }
        catch (Exception ex1)
        {
            App.Log(" -> DICATION ERROR: " + ex1.Message);
            return string.Empty;
        }
    }

    private async Task<String> RecordAudio()
    {
        try
        {
            // Check Permission
            if (await Permissions.CheckStatusAsync<Permissions.Microphone>() != PermissionStatus.Granted &&
                await Permissions.RequestAsync<Permissions.Microphone>() != PermissionStatus.Granted)
            {
                // The alert is not awaited; the flag is cleared here because no StopRecording will
                // run for this call.
                _ = Shell.Current.DisplayAlert(string.Empty, AppResources.MissingMicrophonePermissions, AppResources.Ok);
                IsAnyInstanceRecording = false;
                return string.Empty;
            }

            // Start Audio Recorder
            if (Recorder != null && !Recorder.IsRecording)
            {
                // Start the Recording
                StartAnimation();
                // A fresh completion source for each recording; StopRecording completes it with
                // the path or an empty string.
                audioTaskCompletionSource = new TaskCompletionSource<string>();
                // Hard limit of two minutes, after which the token fires and stops the recording.
                audioCancellationTokenSource = new CancellationTokenSource(Constants.MAX_AUDIO_LENGTH);
                // Runs when the timer expires and also when StopRecording cancels the token; the
                // guard below skips the second case.
                audioCancellationTokenSource.Token.Register(() =>
                {
                    if (IsTryingToStopRecording)
                    {
                        return;
                    }

                    // Timeout
                    App.Log(" -> DICTATE: max recording length reached");
                    // The stop is marshalled to the main thread because it touches the button's
                    // colour and animation.
                    MainThread.BeginInvokeOnMainThread(() => StopRecording());
                });
                App.Log(" -> DICTATE: start recording");
                // The timeout callback is registered before recording starts.
                Recorder.StartRecord();

                // Wait for the Task to complete
                return await audioTaskCompletionSource.Task;
            }
            else
            {
                // Stop the Recording
                StopRecording();
            }
        }
        catch (Exception ex)
        {
            App.Log(" -> DICTATE: Error recording audio: " + ex.Message);
            IsAnyInstanceRecording = false;
        }
        // Returned by the call that stopped the recording and after a caught exception.
        return string.Empty;
    }

    private void StopRecording(bool returnEmpty = false)
    {
        // Skips the stop when one is already running or the recorder is idle.
        if (IsTryingToStopRecording || (Recorder != null && !Recorder.IsRecording))
        {
            return;
        }

        // Stop the Recording
        IsTryingToStopRecording = true;
        if (audioCancellationTokenSource != null)
        {
            // Cancel runs the registered callback synchronously, which returns early because
            // IsTryingToStopRecording was set just above.
            audioCancellationTokenSource.Cancel();
            audioCancellationTokenSource.Dispose();
            audioCancellationTokenSource = null;
        }
        StopAnimation();
        App.Log(" -> DICTATE: stop recording");
        var path = Recorder?.StopRecord() ?? string.Empty;
        IsTryingToStopRecording = false;
        IsAnyInstanceRecording = false;
        // TrySetResult has no effect if the source is already completed, so repeated stops cannot
        // throw here.
        audioTaskCompletionSource?.TrySetResult(returnEmpty ? string.Empty : path);
    }
    #endregion

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // Cleanup
                Connectivity.ConnectivityChanged -= ConnectionChanged;
                WeakReferenceMessenger.Default.Unregister<UpdateNLPAvailabilityMessage>(this);
                WeakReferenceMessenger.Default.Unregister<UpdateNLPVisibilityMessage>(this);
                // Stopping with an empty result lets a pending Record finish without sending
                // audio.
                StopRecording(returnEmpty: true);
                // Covers the case where StopRecording returned early and left the token source in
                // place.
                if (audioCancellationTokenSource != null)
                {
                    audioCancellationTokenSource.Cancel();
                    audioCancellationTokenSource.Dispose();
                    audioCancellationTokenSource = null;
                }
            }
            // Set even when disposing is false, so later calls skip the cleanup.
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        // The cleanup is already done, so the runtime does not need to call a finalizer for this
        // object.
        GC.SuppressFinalize(this);
    }
}
