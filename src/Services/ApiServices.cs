/*
 * Wraps the app's server calls in one service with two kinds of request. The activity, form, list,
 * delete, save and device-registration operations are SOAP-style XML envelopes. The NLP dictation,
 * extraction and agreement operations are JSON requests. Each XML method takes the opening
 * envelope from HeaderApi.ReturnHeaderRequest, appends its own body, passes it to
 * IServiceCaller.CallHostServiceWithXml with the same action string, and maps the deserialized
 * result or error to the caller's callback, usually after sending an analytics event. JSON methods
 * build a RequestData from a string dictionary and funnel results through HandleJSONApiResponse;
 * dictation and extraction send server error codes to HandleResponseError, which can show an
 * agreement popup and then re-run the original call. GetBackgroundTaskResult polls
 * CheckBackgroundTaskResult until the server reports a task ready, then converts its value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Devices;
using Selvaro.Constant;
using Selvaro.Interface;
using Selvaro.Model.API.FetchActivityDetailApiModel;
using Selvaro.Model.API.FetchActivitySummaries;
using Selvaro.Model.API.FetchFormsApiModel;
using Selvaro.Model.API.NLP;
using Selvaro.Model.API.RegisterDevice;
using Selvaro.Model.API.SaveActivityResponse;
using Selvaro.Model.SQL;
using Selvaro.Utilities;
using Selvaro.Controls.Popups;
using CommunityToolkit.Maui.Views;
using Newtonsoft.Json.Linq;
using Microsoft.Maui.Controls;
using FetchActivitiesResponse = Selvaro.Model.API.FetchActivitiesDetailApiModel.FetchActivitiesResponse;
using FetchActivitiesResponseXML = Selvaro.Model.API.FetchActivitiesDetailApiModel.FetchActivitiesResponseXML;
using Newtonsoft.Json;

namespace Selvaro.Services
{
    /// <summary>
    /// Its only fields are the two injected collaborators; per-request data lives in locals and
    /// closures, while shared state is reached through the static App, HeaderApi, FirebaseAnalytics
    /// and the current user from App.UserManager.
    /// </summary>
    public class ApiServices : IApiServices
    {
        /// <summary>
        /// Performs transport and deserialization for every request in this class, handing back
        /// either a typed response or an exception through the lambda each method supplies.
        /// </summary>
        public readonly IServiceCaller ServiceCaller;
        /// <summary>
        /// Used by most XML methods to record the outcome of each call; GetListsForForm,
        /// RegisterDevice and the JSON methods send no event here.
        /// </summary>
        public readonly IFirebaseEventTracker FirebaseEventTrackerCaller;

        /// <summary>
        /// Only stores the dependencies without checking them, so a null argument shows up later as
        /// a NullReferenceException on the first request that uses it.
        /// </summary>
        public ApiServices(IServiceCaller service, IFirebaseEventTracker firebaseEventTracker)
        {
            ServiceCaller = service;
            FirebaseEventTrackerCaller = firebaseEventTracker;
        }

        /// <summary>
        /// Requests one page of activity summaries; page goes verbatim into the page attribute and
        /// the page size comes from Constants.MaxSummariesForSync. Like GetActivitiesDetail, it
        /// checks connectivity before doing any work.
        /// </summary>
        public async Task GetActivitySummaryList(string page, DateTime lastSyncTime, Action<FetchActivitySummariesResponse, Exception?> callback)
        {
            if (App.IsConnected)
            {
                App.Log(" -> API Request: GetActivitySummaryList");
                // An empty header means no current user is available for the request, so the
                // method reports CurrentUserNotSetException and sends nothing; the same guard
                // appears in most XML methods below.
                var envelope = HeaderApi.ReturnHeaderRequest("http://vendor.example/selvaro/ws/1.0/FetchActivitySummaries");
                if (string.IsNullOrEmpty(envelope))
                {
                    callback(null, new CurrentUserNotSetException());
                    return;
                }

                // DateTime.MinValue asks for everything: both the filter attribute and the minDate
                // element are left out. Any other value adds both, and minDate keeps only the
                // yyyy-MM-dd day, so the time of day is dropped and that whole day is fetched
                // again.
                string filterLastSync = lastSyncTime != DateTime.MinValue ? "lastModifiedDateFilter='true'" : "";
                string minDateSyncString = lastSyncTime != DateTime.MinValue ? $"<minDate>{lastSyncTime:yyyy-MM-dd}</minDate>" : "";

                // The header text leaves Envelope open, so every method appends its own Body and
                // closes both the Body and Envelope tags itself.
                envelope +=
                    $@"    <v:Body><fetchActivitySummariesRequest rpp='{Constants.MaxSummariesForSync}' evalFilter='any' page='{page}' xmlns='http://vendor.example/selvaro/ws/1.0' {filterLastSync}>
    {minDateSyncString}
    </fetchActivitySummariesRequest></v:Body></v:Envelope>";

                await ServiceCaller.CallHostServiceWithXml<FetchActivitySummariesResponseXML>(envelope, "http://vendor.example/selvaro/ws/1.0/FetchActivitySummaries", (response, ex) =>
                {
                    // The event is sent before branching, so failures are recorded along with
                    // successes, with the exception attached as detail.
                    FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_FETCH_ACTIVITY_SUMMARIES, FirebaseAnalytics.GetFireBasePreData(ex == null, ex), ex);
                    if (ex != null)
                    {
                        App.Log(" -> API Error: GetActivitySummaryList: " + ex);
                        callback(null, ex);
                    }
                    else
                    {
                        try
                        {
                            if (response != null && response.Body != null)
                            {
                                FetchActivitySummariesResponse fetchResponse = response.Body.fetchActivitySummariesResponse;

                                // A present but zero-length summary array is reported as
                                // NoServerResponseException. A null array gives null != 0, which
                                // is true, so the response still reaches the caller with
                                // activitySummary null and the log below prints 0.
                                if (fetchResponse != null && fetchResponse.activitySummary?.Length != 0)
                                {
                                    App.Log("Fetched {0} summaries", fetchResponse?.activitySummary?.Length ?? 0);
                                    callback(fetchResponse, ex);
                                }
                                else
                                {
                                    callback(null, new NoServerResponseException());
                                }
                            }
                            else
                            {
                                callback(null, new NoServerResponseException());
                            }
                        }
                        catch (Exception e)
                        {
                            App.Log(e);
                            callback(null, e);
                        }
                    }
                });
            }
            else
            {
                // Offline means no request at all; the caller gets NoInternetConnectionException
                // straight away.
                callback(null, new NoInternetConnectionException());
            }
        }

        /// <summary>
        /// Fetches full activities for several GUIDs in one request, with the GUID elements built
        /// by HeaderApi.FetchActivitiesRequest. The method returns void, so the result only ever
        /// arrives through the callback.
        /// </summary>
        public void GetActivitiesDetail(List<string> guidList, Action<FetchActivitiesResponse, Exception?> callback)
        {
            if (App.IsConnected)
            {
                // A null or empty list is rejected locally with a plain Exception rather than
                // sending a request that names no activity.
                if (guidList != null && guidList.Count > 0)
                {
                    App.Log(" -> API Request: GetActivitiesDetail : GUIDs - " + string.Join(", ", guidList));
                    string envelope = HeaderApi.ReturnHeaderRequest("http://vendor.example/selvaro/ws/1.0/FetchActivities");
                    if (string.IsNullOrEmpty(envelope))
                    {
                        callback(null, new CurrentUserNotSetException());
                        return;
                    }

                    envelope += "<v:Body><fetchActivitiesRequest xmlns='http://vendor.example/selvaro/ws/1.0'>" + HeaderApi.FetchActivitiesRequest(guidList) + "</fetchActivitiesRequest></v:Body></v:Envelope>";

                    ServiceCaller.CallHostServiceWithXml<FetchActivitiesResponseXML>(envelope, "http://vendor.example/selvaro/ws/1.0/FetchActivities", (response, ex) =>
                    {
                        FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_FETCH_ACTIVITY_DETAILS, FirebaseAnalytics.GetFireBasePreData(ex == null, ex), ex);
                        if (ex != null)
                        {
                            App.Log(" -> API Error: GetActivitiesDetail: " + ex);
                            callback(null, ex);
                        }
                        else if (response != null && response.Body != null && response.Body.fetchActivitiesResponse != null)
                        {
                            callback(response.Body.fetchActivitiesResponse, null);
                        }
                        else
                        {
                            callback(null, new NoServerResponseException());
                        }
                    });
                }
                else
                {
                    callback(null, new Exception("No GUIDs provided"));
                }
            }
            else
            {
                callback(null, new NoInternetConnectionException());
            }
        }

        /// <summary>
        /// Asks for every form including evaluation forms and hands back the whole EnvelopeBody.
        /// There is no connectivity check here, so an offline failure comes from ServiceCaller as
        /// ex.
        /// </summary>
        public void GetFormsList(Action<EnvelopeBody, Exception?> callback)
        {
            App.Log(" -> API Request: GetFormsList");
            string envelope = HeaderApi.ReturnHeaderRequest("http://vendor.example/selvaro/ws/1.0/FetchForms");
            if (string.IsNullOrEmpty(envelope))
            {
                callback(null, new CurrentUserNotSetException());
                return;
            }

            envelope += "<v:Body><fetchFormsRequest  xmlns='http://vendor.example/selvaro/ws/1.0'  includeEvaluationForms='true'></fetchFormsRequest></v:Body></v:Envelope>";

            ServiceCaller.CallHostServiceWithXml<FetchFormsResponseXML>(envelope, "http://vendor.example/selvaro/ws/1.0/FetchForms", (response, ex) =>
            {
                FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_FETCH_FORMS, FirebaseAnalytics.GetFireBasePreData(ex == null, ex), ex);
                if (ex != null)
                {
                    App.Log(" -> API Error: GetFormsList: " + ex);
                    callback(null, ex);
                }
                else if ((response?.Body?.fetchFormsResponse?.Length ?? 0) != 0)
                {
                    callback(response?.Body, null);
                }
                else
                {
                    callback(null, new NoServerResponseException());
                }
            });
        }

        /// <summary>
        /// Sends a FetchActivity request that carries only a formId and returns the resulting
        /// FetchActivityResponse for that form.
        /// </summary>
        public void GetFormDetail(string formId, Action<FetchActivityResponse, Exception?> callback)
        {
            App.Log(" -> API Request: GetFormDetail : Form ID - " + formId);
            string envelope = HeaderApi.ReturnHeaderRequest("http://vendor.example/selvaro/ws/1.0/FetchActivity");
            if (string.IsNullOrEmpty(envelope))
            {
                callback(null, new CurrentUserNotSetException());
                return;
            }

            envelope += $"<v:Body><fetchActivityRequest xmlns='http://vendor.example/selvaro/ws/1.0'><formId>{formId}</formId></fetchActivityRequest></v:Body></v:Envelope>";

            ServiceCaller.CallHostServiceWithXml<FetchActivityResponseXML>(envelope, "http://vendor.example/selvaro/ws/1.0/FetchActivity", (response, ex) =>
            {
                FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_FETCH_ACTIVITY, FirebaseAnalytics.GetFireBasePreData(ex == null, ex), ex);
                if (ex != null)
                {
                    App.Log(" -> API Error: GetFormDetail: " + ex);
                    callback(null, ex);
                }
                else if (response != null && response.Body != null && response.Body.fetchActivityResponse != null)
                {
                    callback(response.Body.fetchActivityResponse, null);
                }
                else
                {
                    callback(null, new NoServerResponseException());
                }
            });
        }

        /// <summary>
        /// Fetches the lists used by a form. Any non-null body counts as success, even one with no
        /// lists, and no analytics event is sent for this call.
        /// </summary>
        public void GetListsForForm(string formId, Action<Selvaro.Model.API.FetchListsApiModel.EnvelopeBody, Exception?> callback)
        {
            App.Log(" -> API Request: GetListsForForm : Form ID - " + formId);
            string envelope = HeaderApi.ReturnHeaderRequest("http://vendor.example/selvaro/ws/1.0/FetchLists");
            if (string.IsNullOrEmpty(envelope))
            {
                callback(null, new CurrentUserNotSetException());
                return;
            }

            envelope += $"<v:Body><fetchListsRequest xmlns='http://vendor.example/selvaro/ws/1.0'><formId>{formId}</formId></fetchListsRequest></v:Body></v:Envelope>";

            ServiceCaller.CallHostServiceWithXml<Selvaro.Model.API.FetchListsApiModel.FetchListResponseXml>(envelope, "http://vendor.example/selvaro/ws/1.0/FetchLists", (response, ex) =>
            {
                if (ex != null)
                {
                    App.Log(" -> API Error: GetListsForForm: " + ex);
                    callback(null, ex);
                }
                else if (response != null && response.Body != null)
                {
                    callback(response.Body, null);
                }
                else
                {
                    callback(null, new NoServerResponseException());
                }
            });
        }

        /// <summary>
        /// Deletes an activity on the server by GUID and reports the outcome as a bool plus an
        /// optional exception.
        /// </summary>
        public void DeleteActivity(string activityGuid, Action<bool, Exception?> callback)
        {
            App.Log(" -> API Request: DeleteActivity : activityGuid - " + activityGuid);
            string envelope = HeaderApi.ReturnHeaderRequest("http://vendor.example/selvaro/ws/1.0/DeleteActivity");
            if (string.IsNullOrEmpty(envelope))
            {
                callback(false, new CurrentUserNotSetException());
                return;
            }

            envelope += "<v:Body><deleteActivityRequest xmlns='http://vendor.example/selvaro/ws/1.0' activityGuid='" + activityGuid + "'></deleteActivityRequest></v:Body></v:Envelope>";

            // The response is deserialized as object because only whether the call failed matters
            // here.
            ServiceCaller.CallHostServiceWithXml<object>(envelope, "http://vendor.example/selvaro/ws/1.0/DeleteActivity", (response, ex) =>
            {
                if (ex != null)
                {
                    // Check if it's the expected exception that can be safely ignored
                    if (ex is ActivityNotFoundException)
                    {
                        callback(true, null); // Treat as "success" since activity is already deleted
                        return;
                    }

                    // Only genuine failures reach this point; the not-found case above returns
                    // before it is logged or counted.
                    App.Log(" -> API Error: DeleteActivity: " + ex);
                    FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_DELETE_ACTIVITY, FirebaseAnalytics.GetFireBasePreData(false, ex), ex);
                    callback(false, ex);
                }
                else
                {
                    // A success event is sent and the callback gets true for any response without
                    // an exception, whatever its content.
                    FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_DELETE_ACTIVITY, FirebaseAnalytics.GetFireBasePreData(true, null), null);
                    callback(true, null);
                }
            });
        }

        /// <summary>
        /// Takes a serialized activity document, extracts its activity element and wraps it in a
        /// saveActivityRequest envelope.
        /// </summary>
        public void SaveActivity(string activityString, Action<SaveActivityResponse, Exception?> callback)
        {
            // XDocument.Parse throws on malformed input before the header is built, so that
            // exception goes to the caller of SaveActivity, not to callback.
            var xDoc = System.Xml.Linq.XDocument.Parse(activityString);
            xDoc.Declaration = null; // This removes the XML declaration
            // Only a direct child of the root named activity with no namespace matches; if there
            // is none, the request is sent with an empty saveActivityRequest body.
            var activityContent = xDoc.Root?.Elements("activity").FirstOrDefault()?.ToString() ?? string.Empty;

            App.Log(" -> API Request: SaveActivity");
            string envelope = HeaderApi.ReturnHeaderRequest("http://vendor.example/selvaro/ws/1.0/SaveActivity");
            if (string.IsNullOrEmpty(envelope))
            {
                callback(null, new CurrentUserNotSetException());
                return;
            }
            envelope += "<v:Body><saveActivityRequest xmlns='http://vendor.example/selvaro/ws/1.0'> " + activityContent + "</saveActivityRequest></v:Body></v:Envelope>";

            ServiceCaller.CallHostServiceWithXml<SaveActivityResponseXML>(envelope, "http://vendor.example/selvaro/ws/1.0/SaveActivity", (response, ex) =>
            {
                if (ex != null)
                {
                    App.Log(" -> API Error: SaveActivity: " + ex);
                    FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_SAVE_ERROR, FirebaseAnalytics.GetFireBasePreData(false, ex), ex);
                    callback(null, ex);
                }
                else
                {
                    try
                    {
                        // The success event is sent even when the body lacks saveActivityResponse;
                        // the caller then receives null with a null exception and has to check the
                        // result itself.
                        FirebaseEventTrackerCaller.SendEvent(FirebaseAnalytics.EVENT_SAVE_ACTIVITY, FirebaseAnalytics.GetFireBasePreData(true, null), null);
                        callback(response?.Body?.saveActivityResponse, null);
                    }
                    catch (Exception e)
                    {
                        callback(null, e);
                        App.Log("Services Error: " + e);
                    }
                }
            });
        }

        /// <summary>
        /// Registers a push token with the server and, when the reply names a program, stores that
        /// name for analytics and on the current user.
        /// </summary>
        public void RegisterDevice(string token, Action<object, Exception?> callback)
        {
            App.Log(" -> API Request: RegisterDevice : token - " + token);
            // Android gets its own constant; every other platform, not just iOS, is sent the iOS
            // constant.
            var deviceType = DeviceInfo.Platform == DevicePlatform.Android ? Constants.PUSH_NOTIFICATION_FRAMEWORK_ANDROID : Constants.PUSH_NOTIFICATION_FRAMEWORK_IOS;
            string envelope = HeaderApi.ReturnHeaderRequest("http://vendor.example/selvaro/ws/1.0/RegisterDevice");
            envelope += "<v:Body><registerDeviceRequest xmlns='http://vendor.example/selvaro/ws/1.0' token='" + token + "'  deviceType='" + deviceType + "'  ></registerDeviceRequest></v:Body></v:Envelope>";

            // The handler is async so it can await saving the user; callback(true, null) therefore
            // fires only after that store has finished.
            ServiceCaller.CallHostServiceWithXml<RegisterDeviceResponseXml>(envelope, "http://vendor.example/selvaro/ws/1.0/RegisterDevice", async (response, ex) =>
            {
                if (ex != null)
                {
                    App.Log(" -> API Error: RegisterDevice: " + ex);
                    callback(false, ex);
                }
                else
                {
                    try
                    {
                        // The program name is optional: a missing or blank value leaves earlier
                        // values untouched and still counts as success.
                        if (response != null && response.Body != null
                            && response.Body.RegisterDeviceResponse != null
                            && !string.IsNullOrWhiteSpace(response.Body.RegisterDeviceResponse.ProgramName))
                        {
                            string programName = response.Body.RegisterDeviceResponse.ProgramName;
                            // Static, so the new name is shared by the whole app from here on.
                            FirebaseAnalytics.ProgramName = programName;

                            // Save the program name to the user settings.
                            UserDetail? currentUser = App.UserManager.GetCurrentUser();
                            // Without a current user only the static copy is updated.
                            if (currentUser != null)
                            {
                                currentUser.ProgramName = programName;
                                await App.UserManager.StoreCurrentUserChanges();
                            }
                        }
                        callback(true, null);
                    }
                    catch (Exception e)
                    {
                        callback(false, e);
                        App.Log(e);
                    }
                }
            });
        }

        /// <summary>
        /// Authenticates the user with the NLP server by sending the user name and access token.
        /// </summary>
        public void AuthenticateWithNLPServer(UserDetail user, Action<AuthenticationResponse, Exception?> callback)
        {
            // Important: Every request must be unique. Otherwise the HTTP library returns cached
            // results and the request to the server is only called once and not each time.
            string futureKey = user.UserName + "_AuthenticateWithNLPServer_" + DateTime.Now.Ticks;

            var data = new Dictionary<string, string>
            {
                { "user_id", user.UserName },
                { "access_token", user.AccessToken },
                { "future_key", futureKey } // The future key only for client side caching
            };

            // The third RequestData argument is false here, while the other data-carrying NLP
            // requests pass true.
            RequestData request = new RequestData(HostServices.AuthenticateWithNLPServer, data, false);

            ServiceCaller.CallHostServiceWithJson<AuthenticationResponse>(request, (response, ex) =>
            {
                // Sent through HandleJSONApiResponse so that an error is logged under this
                // method's name before the callback runs.
                HandleJSONApiResponse("AuthenticateWithNLPServer", response, ex, (authResponse, ex) =>
                {
                    // Pass the response to the callback.
                    callback(response, ex);
                });
            });
        }

        /// <summary>
        /// Has no payload, so it uses the two-argument RequestData constructor; the typed metadata
        /// response is passed straight through.
        /// </summary>
        public void GetUsersProgramMetaData(Action<UsersProgramMetaDataResponse, Exception?> callback)
        {
            RequestData request = new RequestData(HostServices.GetUsersProgramMetaData, true);

            ServiceCaller.CallHostServiceWithJson<UsersProgramMetaDataResponse>(request, (response, ex) =>
            {
                HandleJSONApiResponse("GetUsersProgramMetaData", response, ex, callback);
            });
        }

        /// <summary>
        /// Sends an audio file path for dictation. The language comes from the current user and
        /// falls back to en when there is no user or no language set.
        /// </summary>
        public void NoteDictationService(string formId, string activityGuid, string audioFilePath, string mimeType, Action<NoteDictationResponse, Exception?> callback)
        {
            var data = new Dictionary<string, string>
            {
                { "form_id", formId },
                { "activity_id", activityGuid },
                { "file", audioFilePath },
                { "mime_type", mimeType },
                { "language", App.UserManager.GetCurrentUser()?.Language ?? "en" }
            };

            RequestData request = new RequestData(HostServices.NoteDictationService, data, true);
            ServiceCaller.CallHostServiceWithJson<NoteDictationResponse>(request, (response, ex) =>
            {
                HandleJSONApiResponse("NoteDictationService", response, ex, async (taskResponse, ex) =>
                {
                    // In case the background task isn't finished, get the result from the task request.
                    if (taskResponse == null)
                    {
                        callback(null, new NoServerResponseException());
                    }
                    else if (!string.IsNullOrEmpty(taskResponse.Text) || !string.IsNullOrEmpty(taskResponse.TaskId))
                    {
                        callback(taskResponse, null);
                    }
                    else
                    {
                        // With neither field set, the response's Error code decides the outcome.
                        // The retry lambda re-runs this method with the same arguments and
                        // callback, so an accepted agreement causes the audio to be sent again.
                        await HandleResponseError(taskResponse, taskResponse.Error, () => NoteDictationService(formId, activityGuid, audioFilePath, mimeType, callback), callback);
                    }
                });
            });
        }

        /// <summary>
        /// Extracts form field values from dictated text. Fields being non-null (even empty) or a
        /// TaskId being set counts as success; otherwise the error is handled the same way as
        /// dictation errors.
        /// </summary>
        public void ExtractFieldsFromPlainText(string activityGuid, string formId, string dictatedText, Action<ExtractFieldsResponse, Exception?> callback)
        {
            var data = new Dictionary<string, string>
            {
                { "activity_id", activityGuid },
                { "form_id", formId },
                { "note", dictatedText }
            };

            RequestData request = new RequestData(HostServices.ExtractFieldsFromPlainText, data, true);

            ServiceCaller.CallHostServiceWithJson<ExtractFieldsResponse>(request, (response, ex) =>
            {
                HandleJSONApiResponse("ExtractFieldsFromPlainText", response, ex, async (extractResponse, ex) =>
                {
                    // In case the background task isn't finished, get the result from the task request.
                    if (extractResponse == null)
                    {
                        callback(null, new NoServerResponseException());
                    }
                    else if (extractResponse.Fields != null || !string.IsNullOrEmpty(extractResponse.TaskId))
                    {
                        callback(extractResponse, null);
                    }
                    else
                    {
                        await HandleResponseError(extractResponse, extractResponse?.Error, () => ExtractFieldsFromPlainText(activityGuid, formId, dictatedText, callback), callback);
                    }
                });
            });
        }

        /// <summary>
        /// Same flow as ExtractFieldsFromPlainText, but sends an image file path for extraction
        /// instead of text.
        /// </summary>
        public void ExtractFieldsFromImage(string activityGuid, string formId, string imageFilePath, Action<ExtractFieldsResponse, Exception?> callback)
        {
            var data = new Dictionary<string, string>
            {
                { "activity_id", activityGuid },
                { "form_id", formId },
                { "image", imageFilePath }
            };

            RequestData request = new RequestData(HostServices.ExtractFieldsFromImage, data, true);

            ServiceCaller.CallHostServiceWithJson<ExtractFieldsResponse>(request, (response, ex) =>
            {
                HandleJSONApiResponse("ExtractFieldsFromImage", response, ex, async (extractResponse, ex) =>
                {
                    // In case the background task isn't finished, get the result from the task request.
                    if (extractResponse == null)
                    {
                        callback(null, new NoServerResponseException());
                    }
                    else if (extractResponse.Fields != null || !string.IsNullOrEmpty(extractResponse.TaskId))
                    {
                        callback(extractResponse, null);
                    }
                    else
                    {
                        await HandleResponseError(extractResponse, extractResponse?.Error, () => ExtractFieldsFromImage(activityGuid, formId, imageFilePath, callback), callback);
                    }
                });
            });
        }

        /// <summary>
        /// Turns a server error code into a callback result. No response or an empty code gives
        /// NoServerResponseException. NEW_AGREEMENT_ERROR with agreement text shows the popup and
        /// either accepts and retries, or reports USER_AGREEMENT_DECLINED_ERROR. Any other code is
        /// wrapped in NLPException.
        /// </summary>
        private async Task HandleResponseError<TResponse>(TResponse response, string? error, Action retryAction, Action<TResponse, Exception?> callback) where TResponse : class
        {
            if (response == null || string.IsNullOrEmpty(error))
            {
                callback(null, new NoServerResponseException());
                return;
            }

            if (error == ErrorCodes.NEW_AGREEMENT_ERROR)
            {
                // The popup needs the agreement text carried by a BooleanSuccessResponse; a
                // response of another type, or one with blank text, falls through to a plain
                // NLPException.
                if (response is BooleanSuccessResponse booleanResponse && !string.IsNullOrEmpty(booleanResponse.UserAgreement))
                {
                    var popup = new NLPUserAgreementPopup(booleanResponse.UserAgreement);

                    // Needs Shell.Current to be set, and waits until the user closes the popup.
                    var popupResult = await Shell.Current.ShowPopupAsync(popup);

                    bool isAccepted = false;
                    // Only a bool result counts as a choice; closing the popup any other way
                    // leaves isAccepted false, which is treated as declining.
                    if (popupResult is bool result)
                    {
                        isAccepted = result;
                    }

                    if (isAccepted == true)
                    {
                        // Send the accept request which then re-triggers the original request.
                        AcceptUserAgreement((_, ex) =>
                        {
                            // If recording the acceptance fails, that exception is reported and
                            // the original request is not retried.
                            if (ex != null)
                            {
                                callback(null, ex);
                            }
                            else
                            {
                                // The retry receives the same callback, so the caller's final
                                // result comes from the re-sent request, which can go through this
                                // flow again if the server returns the same code.
                                retryAction();
                            }
                        });
                    }
                    else
                    {
                        callback(null, new NLPException(ErrorCodes.USER_AGREEMENT_DECLINED_ERROR));
                    }
                }
                else
                {
                    // The agreement code arrived without agreement text to show, so it is reported
                    // as an ordinary NLP error.
                    callback(null, new NLPException(error));
                }
            }
            else
            {
                callback(null, new NLPException(error));
            }
        }

        /// <summary>
        /// Extracts list values for one field from dictated text. Unlike field extraction, there is
        /// no TaskId or agreement handling: the result needs Fields, otherwise a non-empty Error
        /// becomes NLPException and an empty one becomes NoServerResponseException.
        /// </summary>
        public void ExtractListFromPlainText(string fieldId, string dictatedText, Action<ExtractFieldsResponse, Exception?> callback)
        {
            var data = new Dictionary<string, string>
            {
                { "field_id", fieldId },
                { "note", dictatedText }
            };

            RequestData request = new RequestData(HostServices.ExtractListFromPlainText, data, true);

            ServiceCaller.CallHostServiceWithJson<ExtractFieldsResponse>(request, (response, ex) =>
            {
                HandleJSONApiResponse("ExtractListFromPlainText", response, ex, (extractResponse, ex) =>
                {
                    if (extractResponse != null && extractResponse.Fields != null)
                    {
                        callback(extractResponse, null);
                    }
                    else if (extractResponse == null || string.IsNullOrEmpty(extractResponse.Error))
                    {
                        callback(null, new NoServerResponseException());
                    }
                    else
                    {
                        callback(null, new NLPException(extractResponse.Error));
                    }
                });
            });
        }

        /// <summary>
        /// Sends a user-corrected extraction. The corrected object is serialized to JSON and
        /// carried as one string value, and user_id is empty when there is no current user.
        /// </summary>
        public void SendCorrectedExtraction(string activityGuid, string formId, string dictatedText, ExtractFieldsResponse correctedExtraction, Action<BooleanSuccessResponse, Exception?> callback)
        {
            var data = new Dictionary<string, string>
            {
                { "activity_id", activityGuid },
                { "user_id", App.UserManager.GetCurrentUser()?.UserName ?? string.Empty },
                { "form_id", formId },
                { "dictated_text", dictatedText },
                { "extraction", correctedExtraction.SerializeJson<ExtractFieldsResponse>() }
            };

            RequestData request = new RequestData(HostServices.SendCorrectedExtraction, data, true);

            ServiceCaller.CallHostServiceWithJson<BooleanSuccessResponse>(request, (response, ex) =>
            {
                HandleJSONApiResponse("SendCorrectedExtraction", response, ex, callback);
            });
        }

        /// <summary>
        /// Has no payload; the server's BooleanSuccessResponse or the error is passed straight to
        /// the callback.
        /// </summary>
        public void ResetTrainingData(Action<BooleanSuccessResponse, Exception?> callback)
        {
            RequestData request = new RequestData(HostServices.ResetTrainingData, true);

            ServiceCaller.CallHostServiceWithJson<BooleanSuccessResponse>(request, (response, ex) =>
            {
                HandleJSONApiResponse("ResetTrainingData", response, ex, callback);
            });
        }

        /// <summary>
        /// Sends only the new prompt text; the result is passed through unchanged.
        /// </summary>
        public void UpdateSpeechToTextPrompt(string prompt, Action<BooleanSuccessResponse, Exception?> callback)
        {
            var data = new Dictionary<string, string>
            {
                { "speech_to_text_prompt", prompt }
            };

            RequestData request = new RequestData(HostServices.UpdateSpeechToTextPrompt, data, true);

            ServiceCaller.CallHostServiceWithJson<BooleanSuccessResponse>(request, (response, ex) =>
            {
                HandleJSONApiResponse("UpdateSpeechToTextPrompt", response, ex, callback);
            });
        }

        /// <summary>
        /// Also called by HandleResponseError after the user accepts the agreement popup, where
        /// success triggers the retry.
        /// </summary>
        public void AcceptUserAgreement(Action<BooleanSuccessResponse, Exception?> callback)
        {
            RequestData request = new RequestData(HostServices.AcceptUserAgreement, true);

            ServiceCaller.CallHostServiceWithJson<BooleanSuccessResponse>(request, (response, ex) =>
            {
                HandleJSONApiResponse("AcceptUserAgreement", response, ex, callback);
            });
        }

        /// <summary>
        /// Has no payload; like the other boolean endpoints, it leaves interpreting the result to
        /// the caller.
        /// </summary>
        public void OptOutFFA(Action<BooleanSuccessResponse, Exception?> callback)
        {
            RequestData request = new RequestData(HostServices.OptOutFFA, true);

            ServiceCaller.CallHostServiceWithJson<BooleanSuccessResponse>(request, (response, ex) =>
            {
                HandleJSONApiResponse("OptOutFFA", response, ex, callback);
            });
        }

        /// <summary>
        /// Has no payload; the returned BooleanSuccessResponse is handed to the callback as
        /// received.
        /// </summary>
        public void ViewUserAgreement(Action<BooleanSuccessResponse, Exception?> callback)
        {
            RequestData request = new RequestData(HostServices.ViewUserAgreement, true);

            ServiceCaller.CallHostServiceWithJson<BooleanSuccessResponse>(request, (response, ex) =>
            {
                HandleJSONApiResponse("ViewUserAgreement", response, ex, callback);
            });
        }

        /// <summary>
        /// On error it logs with the function name and passes a null result, discarding any
        /// response. Otherwise it passes the response even if null, so each caller does its own
        /// null checks.
        /// </summary>
        private void HandleJSONApiResponse<T>(string functionName, T response, Exception? ex, Action<T, Exception?> callback) where T : class
        {
            if (ex != null)
            {
                App.Log($" -> API Error in {functionName}: {ex}");
                callback(null, ex);
            }
            else
            {
                callback(response, null);
            }
        }

        /// <summary>
        /// Turns the callback-based JSON call into a Task through a TaskCompletionSource, so
        /// GetBackgroundTaskResult can await each check in sequence.
        /// </summary>
        private async Task<BackgroundTaskResult> CheckBackgroundTaskResult(string taskId)
        {
            RequestData request = new RequestData(HostServices.CheckTaskResult + "?task_id=" + taskId, true);

            var tcs = new TaskCompletionSource<BackgroundTaskResult>();

            // TrySetResult is used so that a second invocation of this lambda cannot throw on an
            // already completed source.
            await ServiceCaller.CallHostServiceWithJson<BackgroundTaskResult>(request, (response, ex) =>
            {
                if (ex != null)
                {
                    App.Log($" -> Error checking task result: {ex}");
                    // A transport error is marked Ready so that polling stops; its Value is the
                    // message string, not a JObject, so GetBackgroundTaskResult then returns
                    // default.
                    tcs.TrySetResult(new BackgroundTaskResult { Ready = true, Successful = false, Value = ex.Message });
                }
                else
                {
                    // A null response is treated as not ready, so the caller keeps polling.
                    tcs.TrySetResult(response ?? new BackgroundTaskResult { Ready = false, Successful = false });
                }
            });

            return await tcs.Task;
        }

        /// <summary>
        /// Polls until the task is ready, then converts a JObject value into T. It returns default
        /// when the value is not a JObject or converts to null.
        /// </summary>
        public async Task<T?> GetBackgroundTaskResult<T>(string taskId)
        {
            var taskResult = await CheckBackgroundTaskResult(taskId);

            // The loop ends only when a check reports Ready. For a task that becomes ready 1.2
            // seconds after the first check, checks run at about 0, 0.5, 1.0 and 1.5 seconds plus
            // request time, so the fourth one exits.
            while (!taskResult.Ready)
            {
                // Task not finished yet, wait 0.5 second and check again.
                await Task.Delay(500);
                taskResult = await CheckBackgroundTaskResult(taskId);
            }

            // Make sure we convert the data in the correct way (only the task response contains FieldValueModels with different properties).
            if (taskResult.Value is JObject value)
            {
                var settings = new JsonSerializerSettings();
                if (typeof(T) == typeof(ExtractFieldsResponse))
                {
                    settings.Converters.Add(new FieldValueModelConverter());
                }

                var serializer = JsonSerializer.Create(settings);
                // A new serializer is built for each call, so the converter only applies to this
                // one conversion.
                var result = value.ToObject<T>(serializer);

                if (result != null)
                {
                    return result;
                }
            }

            // Reached both for a non-JObject value, such as the error message from
            // CheckBackgroundTaskResult, and for a conversion that yielded null.
            return default(T);
        }
    }
}
