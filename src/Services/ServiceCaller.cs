using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Xml.Serialization;
using CommunityToolkit.Mvvm.Messaging;
using Javax.Net.Ssl;
using Newtonsoft.Json;
using SecureHttpClient;
using Selvaro.Constant;
using Selvaro.Interface;
using Selvaro.Model.API.NLP;
using Selvaro.Model.SQL;
using Selvaro.Resx;
using Selvaro.Utilities;

namespace Selvaro.Services;

public class ServiceCaller : IServiceCaller
{
    private const int SERVICE_TIME_OUT = 300;
    private const int TIMEOUT_THRESHOLD = 30; // In seconds

    private const int MAX_RETRIES = 3;
    private const int RETRY_DELAY = 1000; // milliseconds

    public static bool isPopupDisplayed = false;
    
    
    // We must have a semaphore here instead of a thread lock because this is a remote "lock" shared across potentially different
    // ServiceCaller instances. Since each ServiceCaller is bound semi-uniquely for a service-request (only != if a request errors)
    // we do not have a way to lock the entire process through a single ServiceCaller instance/class. Semaphore also allows us to
    // specify a timeout like a thread lock cannot
    private static SemaphoreSlim tokenRefreshLock = new SemaphoreSlim(1, 1);
    private static bool isTokenRefreshing = false;  // Marking this as static is significant so that different ServiceCaller instances can
                                                    // follow the same state for whether they should go or wait for a potential refresh.
                                                    // Without this being static, each service caller instance will be acting independently
                                                    // as if no other is in motion.
    
    public async Task CallHostServiceWithXml<TResponse>(string envelope, string methodName, Action<TResponse, Exception?> callback, int retryCount = 0, bool hasRefreshedToken = false)
    {
        TResponse jsonResponse = default;
        try
        {
            SecureHttpClientHandler innerHandler = new SecureHttpClientHandler(null);

            // Get the host from the brand's server URL
            var serverUri = new Uri(App.Brand.ServerURL);
            var host = serverUri.Host;

            // Add the certificate pins for the specific host
            innerHandler.AddCertificatePinner(host, App.Brand.CertificatePins);

            innerHandler.ClientCertificateOptions = ClientCertificateOption.Automatic;
            innerHandler.UseDefaultCredentials = true;

            var currentUser = App.UserManager.GetCurrentUser();
            if (currentUser == null)
            {
                App.Log("No current user found, returning");
                callback.Invoke(jsonResponse, new CurrentUserNotSetException());
                return;
            }
            
            await TryRefreshToken(currentUser);

            HttpClient client = new HttpClient(innerHandler);
            client.Timeout = TimeSpan.FromSeconds(SERVICE_TIME_OUT);
            client.BaseAddress = new Uri(App.Brand.ServerURL);
            
            var request = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                Content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml")
            };
            
            

            request.Headers.TryAddWithoutValidation("Content-Type", "application/soap+xml; charset=utf-8; action='" + methodName + "/'");
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + currentUser.AccessToken);

            App.Log("Send Request: " + methodName);

            // Log which server url we are targeting
            App.Log("Request address: " + App.Brand.ServerURL);

            App.Log("Token: " + currentUser.AccessTokenShort);

            HttpResponseMessage response = await client.SendAsync(request);

            try
            {
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:

                        var results = await response.Content.ReadAsStringAsync();

                        if (typeof(TResponse) == typeof(object))
                        {
                            callback.Invoke((TResponse)(object)results, null);
                        }
                        else
                        {

                            try
                            {
                                if (results != null)
                                {
                                    using StringReader stringReader = new StringReader(results);
                                    var serializer = new XmlSerializer(typeof(TResponse));
                                    jsonResponse = (TResponse)serializer.Deserialize(stringReader);
                                    callback.Invoke(jsonResponse, null);
                                }
                            }
                            catch (Exception e)
                            {
                                App.Log("Response OK, but parsing exception: " + e.Message);
                                App.Log("Response was: " + FormatHelper.PrettyPrintXml(results));
                                callback.Invoke(jsonResponse, e);
                            }
                        }
                        break;

                    case HttpStatusCode.Unauthorized:
                        App.Log("Request Unauthorized");
                        callback.Invoke(jsonResponse, new UnauthorizedRequestException());
                        break;

                    case HttpStatusCode.MethodNotAllowed:
                        App.Log("Method Not Allowed");
                        Shell.Current.DisplayAlert(AppResources.Error, AppResources.InvalidServerURL, AppResources.Ok);
                        callback.Invoke(jsonResponse, new ArgumentException());
                        await App.UserManager.RemoveAccount();
                        break;

                    case HttpStatusCode.InternalServerError:
                        var fault = await response.Content.ReadAsStringAsync();

                        if (!string.IsNullOrEmpty(fault))
                        {
                            if (fault.Contains("<s:Fault>"))
                            {
                                if (fault.Contains("s:WrongRoleFault"))
                                {
                                    if (!currentUser.IsAdminUser)
                                    {
                                        currentUser.IsAdminUser = true;
                                        Shell.Current.DisplayAlert(string.Empty, AppResources.AdminAccountError,
                                            AppResources.Ok);
                                        App.Log("Wrong user error: removing account, MethodName: " + methodName);
                                        
                                        callback.Invoke(jsonResponse, new WrongUserRoleException());

                                        await App.UserManager.RemoveAccount();
                                    }
                                    else
                                    {
                                        callback.Invoke(jsonResponse, new WrongUserRoleException());
                                    }
                                }
                                else if(fault.Contains("a:InvalidSecurity"))
                                {
                                    // Log a current timestamp of when we got InvalidSecurity and what our various Token times are so we can debug these causes better
                                    if (currentUser != null && currentUser.ExpiresIn > DateTimeOffset.MinValue)
                                    {
                                        var timeSpan = currentUser.ExpiresIn - DateTimeOffset.Now;
                                        if (Math.Abs(timeSpan.Days) < TIMEOUT_THRESHOLD)
                                        {
                                            var distanceFromToken = $"Expires: {timeSpan.Days} days, {timeSpan.Hours} hours, {timeSpan.Minutes} minutes";
                                            Plugin.Firebase.Crashlytics.CrossFirebaseCrashlytics.Current.Log(distanceFromToken);
                                        }
                                    }
                                    
                                    if (!hasRefreshedToken)
                                    {
                                        // If we hit an InvalidSecurity exception, we try to refresh the token one time before deciding we actually should
                                        // do the Account Removal process.
                                        await CommonClass.GetTokenAsync();
                                        await CallHostServiceWithXml(envelope, methodName, callback, retryCount, true);
                                    }
                                    else
                                    {
                                        Plugin.Firebase.Crashlytics.CrossFirebaseCrashlytics.Current.Log(
                                            $"method: {methodName}, access token: {currentUser.AccessTokenShort}, refresh token: {currentUser.RefreshTokenShort}");
                                        if (isPopupDisplayed)
                                        {
                                            // Just invoke the callback without displaying another popup
                                            callback.Invoke(jsonResponse, new InvalidSecurityException());
                                        }
                                        else
                                        {
                                            isPopupDisplayed = true;
                                            await Shell.Current.DisplayAlert(string.Empty, AppResources.SessionExpired, AppResources.Ok);

                                            if (Shell.Current.Navigation.ModalStack.Count > 0)
                                            {
                                                await Shell.Current.Navigation.PopModalAsync(false);
                                            }

                                            callback.Invoke(jsonResponse, new InvalidSecurityException());
                                            // The expired account is signed out without asking again; its data is kept for the next sign-in.
                                            await App.UserManager.RemoveAccount(confirmRemove: false, removeData: false);
                                        }
                                    }
                                }
                                else if(fault.Contains("s:ActivityNotFound"))
                                {
                                    App.Log("Activity not found on server: "+fault);
                                    callback.Invoke(jsonResponse, new ActivityNotFoundException());
                                }
                                // Servers typically give us a hint like "unknown error" or "error occurred with the database" or something that gives us a hint
                                // that this is a transient error (its unknown to how they process it, exactly) but that it's occasionally happening.
                                // We should retry this request once instantly (plus a little random time buffering so it's not all at once)
                                else if (fault.Contains("s:UnknownServerError"))
                                {
                                    // Retry once here:
                                    if (!hasRefreshedToken)
                                    {
                                        await AddRandomDelay();
                                        await CallHostServiceWithXml(envelope, methodName, callback, retryCount, true);
                                    }
                                    else
                                    {
                                        App.Log("Unknown Internal Server Error with Result: "+fault);
                                        callback.Invoke(jsonResponse, new InternalServerErrorException(fault));
                                    }
                                }
                                else
                                {
                                    App.Log("Internal Server Error with Result: "+fault);
                                    callback.Invoke(jsonResponse, new InternalServerErrorException(fault));
                                }
                            }
                            else
                            {
                                App.Log("Internal Server Error with Result: " + fault);
                                callback.Invoke(jsonResponse, new InternalServerErrorException(fault));
                            }
                        }
                        else
                        {
                            App.Log("Internal Server Error with Empty Result");
                            callback.Invoke(jsonResponse, new InternalServerErrorException(fault));
                        }

                        break;

                    case HttpStatusCode.RequestTimeout:
                    case HttpStatusCode.GatewayTimeout:
                        App.Log("Request Timeout");
                        if (retryCount >= MAX_RETRIES)
                        {
                            callback.Invoke(jsonResponse, new RequestTimeoutException());
                        }
                        else
                        {
                            App.Log("Waiting a second before retrying...");
                            await Task.Delay(RETRY_DELAY);
                            App.Log("Resend request (retry " + (retryCount + 1) + "): " + methodName);

                            await CallHostServiceWithXml(envelope, methodName, callback, retryCount + 1);
                        }

                        break;

                    default:
                        callback.Invoke(jsonResponse, new Exception("Unknown response from: " + methodName));
                        break;
                }
            }
            catch (Exception e)
            {
                App.Log(e);
                callback.Invoke(jsonResponse, e);
            }
        }
        catch (HttpRequestException exception) when (exception.InnerException is AuthenticationException)
        {
            if (exception.InnerException is AuthenticationException authException)
            {
                // This is the nested exception that Android Lollipop uses for pinned certificates, the send operation is canceled as a 'task'
                if (authException.InnerException is SSLPeerUnverifiedException pinnedException)
                {
                    // The pinned cert is the reason:
                    App.Log("Certificate pinning failed: " + exception.InnerException.Message);

                    Shell.Current.DisplayAlert(AppResources.Error, string.Format(AppResources.AuthenticationError, App.Brand.BrandName), AppResources.Ok);
                    callback.Invoke(jsonResponse, exception.InnerException);
                    
                    // Note - We only want to remove the account if the invalid cert is the reason for this Authentication "Error" - otherwise this AuthenticationException
                    //        is likely just some generic "invalid username or password" sort of error
                    await App.UserManager.RemoveAccount();
                }
                else // This would also occur when the username or password, or Activity ID is bad and its asking us to refresh creds for them
                {
                    callback.Invoke(jsonResponse, authException.InnerException);
                }
            }
        }
        catch (Exception e)
        {
            App.Log(e.Message);
            
            if (retryCount >= MAX_RETRIES)
            {
                callback.Invoke(jsonResponse, e);
            }
            else
            {
                App.Log("Waiting a second before retrying...");
                await Task.Delay(RETRY_DELAY);
                App.Log("Resend request (retry " + (retryCount + 1) + "): " + methodName);

                await CallHostServiceWithXml(envelope, methodName, callback, retryCount + 1);
            }
        }
    }

    public async Task CallHostServiceWithJson<TResponse>(RequestData requestData, Action<TResponse?, Exception?> callback, int retryCount = 0, bool hasRefreshedToken = false)
    {
        TResponse jsonResponse = default;

        if (string.IsNullOrEmpty(App.Brand.NLPUrl))
        {
            callback.Invoke(jsonResponse, new Exception("NLP URL is not set"));
            return;
        }

        try
        {
            var currentUser = App.UserManager.GetCurrentUser();
            if (currentUser == null)
            {
                callback.Invoke(jsonResponse, new CurrentUserNotSetException());
                return;
            }

            if (requestData.MethodType != HttpMethod.Get
                && requestData.MethodName != HostServices.AuthenticateWithNLPServer
                && requestData.MethodName != HostServices.NoteDictationService
                && requestData.MethodName != HostServices.UpdateSpeechToTextPrompt)

            {
                if (currentUser.NLPMetaData?.CanUseNLPService != true)
                {
                    callback.Invoke(jsonResponse, new UnauthorizedRequestException());
                    return;
                }
            }
            
            await TryRefreshToken(currentUser);

            HttpClient client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(SERVICE_TIME_OUT);

            var request = new HttpRequestMessage()
            {
                RequestUri = new Uri(requestData.MethodName),
                Method = requestData.MethodType
            };

            if (requestData.RequiresAuthHeaders)
            {
                request.Headers.Add("User-ID", currentUser.UserName);
                request.Headers.Add("Access-Token", currentUser.AccessToken);
            }

            var settings = new JsonSerializerSettings();

            // Check if requestData.Data != nil and if there are any fields present
            if (requestData.Data != null && requestData.Data.Count != 0)
            {
                if (requestData.MethodName == HostServices.AuthenticateWithNLPServer)
                {
                    requestData.Data["access_token"] = currentUser.AccessToken;
                    requestData.Data["nlp_version"] = Constants.NLPVersion;
                    request.Content = new StringContent(JsonConvert.SerializeObject(requestData.Data), Encoding.UTF8, "application/json");
                }
                else if (requestData.MethodName == HostServices.NoteDictationService)
                {
                    MultipartFormDataContent form = new();
                    byte[] bytes = File.ReadAllBytes(requestData.Data["file"]);

                    ByteArrayContent bytesContent = new(bytes);
                    MediaTypeHeaderValue mediaType = new(requestData.Data["mime_type"]);

                    bytesContent.Headers.ContentType = mediaType;

                    StringContent stringContent = new(JsonConvert.SerializeObject(new Dictionary<string, string>()
                    {
                        { "form_id", requestData.Data["form_id"] },
                        { "activity_id", requestData.Data["activity_id"] },
                        { "language", requestData.Data["language"] }
                    }), Encoding.UTF8, "application/json");

                    form.Add(stringContent, "metadata");
                    form.Add(bytesContent, "audio", Path.GetFileName(requestData.Data["file"]));

                    App.Log("Audio file size: " + bytes.Length);
                    App.Log("Audio file mime type: " + requestData.Data["mime_type"]);
                    App.Log("Audio file name: " + Path.GetFileName(requestData.Data["file"]));

                    request.Content = form;
                }
                else if (requestData.MethodName == HostServices.ExtractFieldsFromPlainText ||
                         requestData.MethodName == HostServices.ExtractListFromPlainText)
                {
                    settings.Converters.Add(new FieldValueModelConverter());

                    StringContent stringContent = new(JsonConvert.SerializeObject(requestData.Data), Encoding.UTF8, "application/json");

                    request.Content = stringContent;
                }
                else if (requestData.MethodName == HostServices.ExtractFieldsFromImage)
                {
                    settings.Converters.Add(new FieldValueModelConverter());

                    MultipartFormDataContent form = new();

                    byte[] bytes = File.ReadAllBytes(requestData.Data["image"]);
                    ByteArrayContent bytesContent = new(bytes);
                    MediaTypeHeaderValue mediaType = new("image/jpeg");

                    bytesContent.Headers.ContentType = mediaType;

                    StringContent stringContent = new(JsonConvert.SerializeObject(new Dictionary<string, string>()
                    {
                        { "form_id", requestData.Data["form_id"] },
                        { "activity_id", requestData.Data["activity_id"] }
                    }), Encoding.UTF8, "application/json");

                    form.Add(stringContent, "metadata");
                    form.Add(bytesContent, "image", Path.GetFileName(requestData.Data["image"]));
                    
                    App.Log("Image file size: " + Math.Round((double)bytes.Length/1024/1024, 3)+" MB");

                    request.Content = form;
                }
                else if (requestData.MethodName == HostServices.SendCorrectedExtraction)
                {
                    StringContent stringContent = new(JsonConvert.SerializeObject(requestData.Data), Encoding.UTF8, "application/json");

                    request.Content = stringContent;
                }
                else if (requestData.MethodName == HostServices.UpdateSpeechToTextPrompt)
                {
                    StringContent httpContent = new(JsonConvert.SerializeObject(requestData.Data), Encoding.UTF8, "application/json");

                    request.Content = httpContent;
                }
            }

            HttpResponseMessage response = await client.SendAsync(request);

            try
            {
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:

                        var results = await response.Content.ReadAsStringAsync();
                        jsonResponse = JsonConvert.DeserializeObject<TResponse>(results, settings);

                        callback.Invoke(jsonResponse, null);
                        break;

                    case HttpStatusCode.Unauthorized:
                        App.Log("Request Unauthorized");
                        if (retryCount >= MAX_RETRIES)
                        {
                            callback.Invoke(jsonResponse, new UnauthorizedRequestException());
                        }
                        else
                        {
                            Console.Write("Waiting a second before retrying...");

                            await CommonClass.GetTokenAsync(); // 401 Response while using NLP Service indicated token refresh is needed

                            await Task.Delay(RETRY_DELAY);
                            App.Log("Resend request (retry " + (retryCount + 1) + "): " + requestData.MethodName);

                            await CallHostServiceWithJson(requestData, callback, retryCount + 1);
                        }

                        break;

                    case HttpStatusCode.InternalServerError:
                        var faultResults = await response.Content.ReadAsStringAsync();

                        callback.Invoke(jsonResponse, new InternalServerErrorException(faultResults));
                        
                        break;

                    case HttpStatusCode.BadGateway:
                        App.IsNLPServiceAvailable = false;
                        WeakReferenceMessenger.Default.Send<UpdateNLPAvailabilityMessage>(new(false));

                        callback.Invoke(jsonResponse, new NLPException(ErrorCodes.NLP_DOWN_ERROR));
                        break;
                    case HttpStatusCode.RequestTimeout:
                    case HttpStatusCode.GatewayTimeout:
                        App.Log("Request Timeout");
                        if (retryCount >= MAX_RETRIES)
                        {
                            callback.Invoke(jsonResponse, new RequestTimeoutException());
                        }
                        else
                        {
                            Console.Write("Waiting a second before retrying...");
                            await Task.Delay(RETRY_DELAY);
                            App.Log("Resend request (retry " + (retryCount + 1) + "): " + requestData.MethodName);

                            await CallHostServiceWithJson(requestData, callback, retryCount + 1);
                        }

                        break;

                    default:
                        callback.Invoke(jsonResponse, new Exception("Unknown response from: " + requestData.MethodName));
                        break;
                }
            }
            catch (Exception e)
            {
                App.Log("Json response error: " + e.Message);
                callback.Invoke(jsonResponse, e);
            }
        }
        catch (Exception e)
        {
            App.Log("Json Service caller error: " + e.Message);
            
            if (retryCount >= MAX_RETRIES)
            {
                callback.Invoke(jsonResponse, e);
            }
            else
            {
                Console.Write("Waiting a second before retrying...");
                await Task.Delay(RETRY_DELAY);
                App.Log("Resend request (retry " + (retryCount + 1) + "): " + requestData.MethodName);

                await CallHostServiceWithJson(requestData, callback, retryCount + 1);
            }
        }
    }

    private async Task TryRefreshToken(UserDetail? currentUser)
    {
        if (currentUser == null || currentUser.IsAdminUser)
        {
            // Admin users dont use the session/refresh token's (its not saved)
            // Their sessions "expire" immediately after 5(ish) minutes of inactivity
            return;
        }

        // We want to 'pre-emptively' get a new token for ourselves by THIS time, because our Service Calls will be timing out
        // and so if we try to get the token when we get the resulting error, we cant as we are already too late.
        //
        // It's also limiting the effects of the race condition bug; the goal of it initially was to limit every api call
        // from doing the token process when its already operating. There is still a larger race-condition with tokenSemaphore
        // that might not occur if token refresh from server happens twice, but it occurs at a much smaller scale now by only
        // occurring at end of timeout period, not once for every api call.
        
        // By doing it this extra extra early, i'm hoping this fixes that last race condition if it still occurs somehow.
        // Note that 5 * SERVICE_TIMEOUT is how we calculate when the UserDetail's own access token expires, so thats the
        // key time here.

        DateTime expiryAsUTC = currentUser.ExpiresIn.UtcDateTime;
        App.Log("DEBUG: Current time: "+DateTime.UtcNow.ToString());
        App.Log("DEBUG: Token expiry time: "+expiryAsUTC.ToString());

        
        // This is the key line here. It checks if we're within 30 seconds of the expiration time. If that is true,
        // we want to proactively get a new token.
        if (DateTime.UtcNow.AddSeconds(TIMEOUT_THRESHOLD) > expiryAsUTC)
        {
            try
            {
                if (!isTokenRefreshing)
                {
                    // Acquire the lock first
                    isTokenRefreshing = true;
                    await tokenRefreshLock.WaitAsync();
                    
                    // We are first, it will block subsequent service calls until done.
                    await CommonClass.GetTokenAsync();
                    
                    // Then if ANOTHER service caller tires to do this, it'll get blocked by the acquire statement as SHOULD have
                    // happened here, and we then release. This allows all remaining service callers that were blocked to also
                    // be able to get a new lock, and because they are guarded by isTokenRefreshing as false, they all skip the
                    // token refresh securely. They just serve the lock.
                    isTokenRefreshing = false;
                }
                else
                {
                    App.Log("DEBUG: Token already refreshing. Waiting...");
                    await tokenRefreshLock.WaitAsync();
                    App.Log("DEBUG: Finished Waiting");
                    
                    // We can leave out secondary tokenRefreshLock.release() as we dont want every single service call to get blocked
                    // and then block the "release" process waiting for others to go.
                }
            }
            catch (Exception e)
            {
                App.Log("DEBUG: Token refresh failed: " + e.Message);
                isTokenRefreshing = false;
            }
            finally
            {
                tokenRefreshLock.Release();
                App.Log("DEBUG: Semaphore released");
            }
        }
    }

    private async Task AddRandomDelay()
    {
        // In milliseconds, a random number between 10 and 100 ms
        await Task.Delay(new Random().Next(10, 100));
    }
}

public struct RequestData
{
    public string MethodName;
    public HttpMethod MethodType;
    public Dictionary<string, string> Data;
    public bool RequiresAuthHeaders;
    
    public RequestData(string methodName, bool requiresAuthHeaders = true)
    {
        Data = null;
        MethodName = methodName;
        MethodType = HttpMethod.Get;
        Data = null;
        RequiresAuthHeaders = requiresAuthHeaders;
    }

    public RequestData(string methodName, Dictionary<string, string> data, bool requiresAuthHeaders = true)
    {
        Data = null;
        MethodName = methodName;
        MethodType = HttpMethod.Post;
        Data = data;
        RequiresAuthHeaders = requiresAuthHeaders;
    }
}
