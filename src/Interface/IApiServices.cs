/*
 * Declares the app's calls to its back-end and to a separate NLP server. Most members return void
 * and report through a callback that receives a response object and an exception.
 * GetActivitySummaryList returns a Task as well as calling back. GetBackgroundTaskResult is the
 * only member with no callback; it hands its result back directly through its Task. The using
 * aliases pick each response type out of its own API model namespace.
 */
using System.Threading.Tasks;

using FetchFormsEnvelopeBody = Selvaro.Model.API.FetchFormsApiModel.EnvelopeBody;
using FetchActivityResponse = Selvaro.Model.API.FetchActivityDetailApiModel.FetchActivityResponse;
using FetchListsEnvelopeBody = Selvaro.Model.API.FetchListsApiModel.EnvelopeBody;
using SaveActivityResponse = Selvaro.Model.API.SaveActivityResponse.SaveActivityResponse;
using UserDetail = Selvaro.Model.SQL.UserDetail;
using Selvaro.Model.API.FetchActivitySummaries;
using System.Collections.Generic;
using Selvaro.Model.API.FetchActivitiesDetailApiModel;
using Selvaro.Model.API.NLP;
using System;

namespace Selvaro.Interface
{
    public interface IApiServices
    {
        /// <summary>
        /// page is passed as a string, alongside the last sync time.
        /// </summary>
        Task GetActivitySummaryList(string page, System.DateTime lastSyncTime, System.Action<FetchActivitySummariesResponse, System.Exception> callback);
        /// <summary>
        /// Takes a list of activity GUIDs and returns their details in one response.
        /// </summary>
        void GetActivitiesDetail(List<string> guidList, System.Action<FetchActivitiesResponse, System.Exception> callback);
        void GetFormsList(System.Action<FetchFormsEnvelopeBody, System.Exception> callback);
        void GetFormDetail(string formId, System.Action<FetchActivityResponse, System.Exception> callback);
        void GetListsForForm(string formId, System.Action<FetchListsEnvelopeBody, System.Exception> callback);
        /// <summary>
        /// The callback carries a bool rather than a response object.
        /// </summary>
        void DeleteActivity(string activityGuid, System.Action<bool, System.Exception> callback);
        /// <summary>
        /// The activity is passed already serialised as a string.
        /// </summary>
        void SaveActivity(string activityString, System.Action<SaveActivityResponse, System.Exception> callback);
        // for push notifications
        void RegisterDevice(string token, System.Action<object, System.Exception> callback);
        //NLP
        void AuthenticateWithNLPServer(UserDetail user, System.Action<AuthenticationResponse, Exception> callback);
        void GetUsersProgramMetaData(System.Action<UsersProgramMetaDataResponse, Exception> callback);
        /// <summary>
        /// The audio is sent by file path with its MIME type, such as the one
        /// IRecordAudioService.AudioFileType gives.
        /// </summary>
        void NoteDictationService(string formId, string activityGuid, string audioFilePath, string mimeType, System.Action<NoteDictationResponse, Exception> callback);
        void ExtractFieldsFromPlainText(string activityGuid, string formId, string dictatedText, System.Action<ExtractFieldsResponse, Exception> callback);
        /// <summary>
        /// Text and image extraction both return ExtractFieldsResponse.
        /// </summary>
        void ExtractFieldsFromImage(string activityGuid, string formId, string imageFilePath, System.Action<ExtractFieldsResponse, Exception> callback);
        /// <summary>
        /// Scoped by fieldId alone, with no form or activity.
        /// </summary>
        void ExtractListFromPlainText(string fieldId, string dictatedText, System.Action<ExtractFieldsResponse, Exception> callback);
        /// <summary>
        /// Sends back a user-corrected ExtractFieldsResponse together with the dictated text it
        /// came from.
        /// </summary>
        void SendCorrectedExtraction(string activityGuid, string formId, string dictatedText, ExtractFieldsResponse correctedExtraction, System.Action<BooleanSuccessResponse, Exception> callback);
        void ResetTrainingData(System.Action<BooleanSuccessResponse, Exception> callback);
        void UpdateSpeechToTextPrompt(string prompt, System.Action<BooleanSuccessResponse, Exception> callback);
        void AcceptUserAgreement(System.Action<BooleanSuccessResponse, Exception> callback);
        void OptOutFFA(System.Action<BooleanSuccessResponse, Exception> callback);
        void ViewUserAgreement(System.Action<BooleanSuccessResponse, Exception> callback);
        /// <summary>
        /// Generic over the result type, and the awaited result may be null.
        /// </summary>
        Task<T?> GetBackgroundTaskResult<T>(string taskId);
    }
}
