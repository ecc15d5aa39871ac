/*
 * Calls a REST account service over HTTP and turns every outcome into an Either holding a typed
 * result or a WebServiceError. WebServiceError.Create sorts failures into HTTP status errors,
 * keyed field errors from a 400 response, and wrapped exceptions, and each kind logs itself at its
 * own level. Each public method of CloakAPIServiceClient builds an HttpClient over the shared
 * DomainPicker handler, encodes its request as URL-encoded or multipart form data, sends it to one
 * relative endpoint, and passes the response to MakeResultFromResponse, which logs the body and
 * deserializes it. RegisterDevice alone sends no Basic credentials; every request carries the API
 * version header.
 */
using Ralmevik.Shared;
using RalmevikAPIDataTypes;
using Log = Serilog.Log;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Serilog;
using System.Text;

namespace ValriVia
{
    /// <summary>
    /// Callers receive one of the three subclasses below and call Log with a description of the
    /// action that failed.
    /// </summary>
    public abstract class WebServiceError
    {
        /// <summary>
        /// Message names the attempted action, such as "GETing" plus a URI, and each subclass
        /// places it in its own template.
        /// </summary>
        public abstract void Log(string Message);
        /// <summary>
        /// Connection-level faults become HTTP-like status errors so that callers can treat them as
        /// transient; everything else is wrapped as a WebServiceException.
        /// </summary>
        public static WebServiceError Create(Exception e)
        {
            // Only an HttpRequestException whose inner exception is a WebException is mapped by
            // status; one with any other inner exception is wrapped like any other exception.
            if (e is HttpRequestException)
            {
                if (e.InnerException is WebException)
                {
                    switch(((WebException)e.InnerException).Status)
                    {
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.NameResolutionFailure:
                        case WebExceptionStatus.ReceiveFailure:
                        case WebExceptionStatus.SendFailure:
                        case WebExceptionStatus.ConnectionClosed:
                            // Connect, name resolution, send, receive and closed-connection
                            // failures all count as the server being unavailable, which
                            // IsTransient treats as retryable.
                            return WebServiceError.Create(HttpStatusCode.ServiceUnavailable);
                        // A timeout maps to 408, which IsTransient also includes, so it is logged
                        // as a warning.
                        case WebExceptionStatus.Timeout:
                            return WebServiceError.Create(HttpStatusCode.RequestTimeout);
                        // Other WebException statuses fall through and are wrapped as
                        // WebServiceException.
                        default:
                            // Take the default path out of this function
                            break;
                    }
                }
            }
            else if (e is System.Threading.Tasks.TaskCanceledException)
            {
                // HttpClient's own timeout ends the request with a cancelled task.
                return WebServiceError.Create(HttpStatusCode.RequestTimeout);
            }

            return new WebServiceException(e);
        }
        /// <summary>
        /// Each overload picks its subclass by argument type, so a status code passed here never
        /// goes through the exception mapping above.
        /// </summary>
        public static WebServiceError Create(HttpStatusCode StatusCode) { return new WebServiceHttpError(StatusCode); }
        public static WebServiceError Create(KeyedErrorCollection Errors) { return new WebServiceCloakErrors(Errors); }
    }

    /// <summary>
    /// Keeps the exception itself so Log can attach it to the Serilog event.
    /// </summary>
    public class WebServiceException : WebServiceError
    {
        private Exception Exception;

        public WebServiceException(Exception Exception) { this.Exception = Exception; }

        public override void Log(string Message)
        {
            // Always logs at Error level, unlike the status and keyed-error kinds.
            Serilog.Log.ForContext<WebServiceException>().Error(Exception, "Error {Message}", Message);
        }

        public override string ToString()
        {
            // Interpolation uses the exception's ToString, so the text includes its type, message
            // and stack trace.
            return $"WebServiceException: {Exception}";
        }
    }

    public class WebServiceHttpError : WebServiceError
    {
        private HttpStatusCode StatusCode;

        public WebServiceHttpError(HttpStatusCode StatusCode) { this.StatusCode = StatusCode; }

        /// <summary>
        /// These codes are logged as warnings rather than errors; a 500 counts as transient as
        /// well.
        /// </summary>
        public bool IsTransient { get { return  
                    StatusCode == HttpStatusCode.RequestTimeout 
                ||  StatusCode == HttpStatusCode.BadGateway
                ||  StatusCode == HttpStatusCode.GatewayTimeout 
                ||  StatusCode == HttpStatusCode.ServiceUnavailable 
                ||  StatusCode == HttpStatusCode.InternalServerError
                ; } }
        /// <summary>
        /// Only 401 counts here; 403 does not.
        /// </summary>
        public bool IsAuthorizationFailure { get { return StatusCode == HttpStatusCode.Unauthorized ; } }
        public override void Log(string Message) 
        {
            // For example 503 logs as a warning and 404 as an error.
            var Level = IsTransient?Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error;
            Serilog.Log.ForContext<WebServiceHttpError>().Write<HttpStatusCode, string>(Level, "HTTP Status: {HttpStatus} while {Message}", StatusCode, Message); 
        }

        public override string ToString()
        {
            return $"WebServiceHttpError: {StatusCode}";
        }
    }

    public class WebServiceCloakErrors : WebServiceError
    {
        public WebServiceCloakErrors(KeyedErrorCollection Errors) { this.Errors = Errors; }

        /// <summary>
        /// The setter is private, so the collection is fixed once the error is built.
        /// </summary>
        public KeyedErrorCollection Errors { get; private set; }
        /// <summary>
        /// Keyed errors are always logged at Warning, whatever the fields contain.
        /// </summary>
        public override void Log(string Message) { Serilog.Log.ForContext<WebServiceCloakErrors>().Warning<KeyedErrorCollection, string>("Dortemex Errors: {Errors} while {Message}", Errors, Message); }

        public override string ToString()
        {
            return $"WebServiceCloakErrors: {Errors}";
        }
    }

    /// <summary>
    /// Holds no instance state: every member is static, and each request method creates its own
    /// HttpClient.
    /// </summary>
    public class CloakAPIServiceClient
    {
        private static ILogger Log = Serilog.Log.ForContext<CloakAPIServiceClient>();

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, truncated to int, which overflows in 2038.
        /// </summary>
        public static int POSIXTime { get { return (int)(System.DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds; } }

        /// <summary>
        /// The timeout that every client below applies.
        /// </summary>
        public static TimeSpan HttpTimeoutPeriod = TimeSpan.FromSeconds(HttpTimeoutInSeconds);


        /// <summary>
        /// A const can be used by the static initializer above it because it is a compile-time
        /// value; the static fields, by contrast, initialize in textual order, which is why
        /// ApiMirrors is declared before DomainPicker reads it.
        /// </summary>
        private const int HttpTimeoutInSeconds = 30;
        // A non-empty APIAddress setting replaces the built-in mirrors.
        private static List<string> ApiMirrors = !String.IsNullOrEmpty(BeltaLio.Properties.Settings.Default.APIAddress) ? new List<string> { BeltaLio.Properties.Settings.Default.APIAddress } : new List<string>
        {
            "https://app.vpn-service.example",
            "https://mirror-one.example",
            "https://mirror-two.example",
            "https://mirror-three.example"
        };

        /// <summary>
        /// Relative paths resolved against BaseAddress; device status, update and unregister share
        /// DeviceAPIUri and differ only by HTTP method.
        /// </summary>
        private static readonly string PreferencesAPIUri = "api/client/account/prefs/";
        private static readonly string DeviceSAPIUri = "api/client/devices/";
        private static readonly string DeviceAPIUri = "api/client/device/";
        private static readonly string AccountAPIUri = "api/client/account/";
        private static readonly string CertificateAPIUri = "api/client/device/cert/";
        private static readonly string SupportTopicsAPIUri = "api/client/support/topics/";
        private static readonly string ProblemReportAPIUri = "api/client/support/reports/";
        /// <summary>
        /// Multipart part names used by UpdatePreferences.
        /// </summary>
        private static readonly string PreferencesDeviceTime = "device_time";
        private static readonly string PreferencesOperations = "operations";

        private static readonly string APIVersionHeader = "X-Ralmevik-API-Version";

        /// <summary>
        /// Matches only the quoted key with the colon directly after it; a space before the colon
        /// would not match, and the body would be logged unmasked.
        /// </summary>
        private static readonly string AuthTokenString = "\"auth_token\":";

        /// <summary>
        /// Every client below is built on this shared handler, which chooses among the mirrors; the
        /// BaseAddress is always the first mirror.
        /// </summary>
        private static BeltaLio.HttpDomainPicker DomainPicker = new BeltaLio.HttpDomainPicker(ApiMirrors, null);

        /// <summary>
        /// Builds a fresh client per call with BaseAddress, timeout, credentials and the version
        /// header set as defaults, so every request sent through it carries them.
        /// </summary>
        private static HttpClient GetAuthorizedHttpClient(string DeviceID, string AuthToken)
        {
            // Passing true lets each client dispose the shared picker, and none of the clients
            // created here are disposed.
            var client = new HttpClient(DomainPicker, true);
            client.BaseAddress = new Uri(ApiMirrors.First());
            client.Timeout = HttpTimeoutPeriod;
            // Basic auth of "DeviceID:AuthToken" in UTF-8, then base64; for example "d1:t1" is
            // sent as "ZDE6dDE=".
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{DeviceID}:{AuthToken}")));
            client.DefaultRequestHeaders.Add(APIVersionHeader, BeltaLio.ApplicationSettings.RalmevikAPIVersion);
            return client;
        }

        /// <summary>
        /// One member for each endpoint path field above, in the same order.
        /// </summary>
        private enum ServiceAPI
        {
            Preferences,
            DeviceS,
            Device,
            Account,
            Certificates,
            SupportTopics,
            ProblemReport
        }

        /// <summary>
        /// Only public fields are sent, not properties, and null fields are omitted; values use
        /// ToString, so booleans go out as "True" or "False".
        /// </summary>
        private static FormUrlEncodedContent EncodeToFormData(object Data)
        {
            var Parameters = new List<KeyValuePair<string, string>>();
            // GetFields with no binding flags returns public fields, static ones included, and
            // each field name becomes a form key exactly as declared.
            foreach (var Field in Data.GetType().GetFields())
            {
                if (Field.GetValue(Data) != null)
                {
                    Parameters.Add(new KeyValuePair<string, string>(Field.Name, Field.GetValue(Data).ToString()));
                }
            }
            // Keys and values are percent-encoded; a field is_public holding true is sent as
            // is_public=True.
            return new FormUrlEncodedContent(Parameters);
        }

        /// <summary>
        /// Returns T on success, a KeyedErrorCollection error on 400, and a status error otherwise;
        /// it never throws, because any failure becomes a status error.
        /// </summary>
        private static async Task<Either<WebServiceError, T>> MakeResultFromResponse<T>(HttpResponseMessage Response) where T : new()
        {
            // Every path that reaches the final return has set ret, because success returns early,
            // so an error result is never null.
            WebServiceError ret = null;
            try
            {
                // The body is read into one string that is used both for logging and for
                // deserializing.
                var data = await Response.Content.ReadAsStringAsync();
                if (data == null)
                {
                    Log.Debug("Results null from call " + Response.StatusCode.ToString());
                }
                // The auth_token value is masked before logging; this assumes the value is a
                // quoted string that comes after the key.
                if (data.Contains(AuthTokenString))
                {
                    var index = data.IndexOf(AuthTokenString);
                    // The search for the opening quote starts just past the colon, so whitespace
                    // between the colon and the value is skipped.
                    var valStart = data.IndexOf("\"", index + AuthTokenString.Length);
                    var valEnd = data.IndexOf("\"", valStart + 1);
                    // The opening quote is kept and everything up to the closing quote is
                    // replaced, so "abc" is logged as "********".
                    var redactedData = data.Substring(0, valStart) + "\"********" + data.Substring(valEnd);
                    // Bodies are logged at Debug level only, so they appear only when that level
                    // is enabled.
                    Log.Debug("{0} {1} results: {2}", Response.RequestMessage.Method, Response.RequestMessage.RequestUri, redactedData);
                }
                else
                {
                    Log.Debug("{0} {1} results: {2}", Response.RequestMessage.Method, Response.RequestMessage.RequestUri, data);
                }

                // Any 2xx status counts as success.
                if (Response.IsSuccessStatusCode)
                {
                    // An empty or whitespace success body gives a default-constructed T, which is
                    // why T must satisfy new().
                    if (!String.IsNullOrWhiteSpace(data))
                    {
                        // A body of JSON null deserializes to null, which is returned as the
                        // success value rather than as an error.
                        return JsonConvert.DeserializeObject<T>(data);
                    }
                    else
                    {
                        return new T();
                    }
                }
                else
                {
                    if (Response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        // On 400 the body is read as a field-keyed error list through
                        // ErrorCollectionConverter.
                        ret = WebServiceError.Create(JsonConvert.DeserializeObject<RalmevikAPIDataTypes.KeyedErrorCollection>(data));
                    }
                    else
                    {
                        // Every other non-2xx code, 401 and 5xx included, becomes a
                        // WebServiceHttpError, whose IsTransient and IsAuthorizationFailure flags
                        // tell the kinds apart.
                        ret = WebServiceError.Create(Response.StatusCode);
                    }
                    // The method name plus "ing" gives "GETing", "POSTing" or "DELETEing",
                    // followed by the full request URI.
                    ret.Log(Response.RequestMessage.Method.ToString() + "ing " + Response.RequestMessage.RequestUri.ToString());
                }
            }
            catch (Exception E)
            {
                // A deserialization or read failure is reported, and logged, as the exception.
                ret = WebServiceError.Create(E);
                ret.Log("reading " + Response.RequestMessage.RequestUri.ToString());
            }
            return ret;
        }

        /// <summary>
        /// The inner catch handles failures of the post and response handling, the outer one
        /// failures of form encoding and client setup, and each logs its own message.
        /// </summary>
        public static async Task<Either<WebServiceError, RalmevikAPIDataTypes.RegistrationResponse>> RegisterDevice(RalmevikAPIDataTypes.DeviceToRegister NewDevice)
        {
            Log.Information("POSTing Dortemex Service device registration");
            try
            {
                var content = EncodeToFormData(NewDevice);
                // Registration happens before any credentials exist, so this client carries the
                // version header but no Authorization.
                var client = new HttpClient(DomainPicker, true) { BaseAddress = new Uri(ApiMirrors.First()), Timeout = HttpTimeoutPeriod };
                client.DefaultRequestHeaders.Add(APIVersionHeader, BeltaLio.ApplicationSettings.RalmevikAPIVersion);
                try
                {
                    using (var Response = await client.PostAsync(DeviceSAPIUri, content))
                    {
                        return await MakeResultFromResponse<RalmevikAPIDataTypes.RegistrationResponse>(Response);
                    }
                } catch (Exception E)
                {
                    var Err = WebServiceError.Create(E);
                    Err.Log("Inner Error POSTing Dortemex Service device registration");
                    return Err;
                }
            }
            catch (Exception E)
            {
                var Err = WebServiceError.Create(E);
                Err.Log("Outer error POSTing Dortemex Service device registration");
                return Err;
            }
        }

        public static async Task<Either<WebServiceError, RalmevikAPIDataTypes.Device>> UpdateDevice(RalmevikAPIDataTypes.BaseDevice Device, string DeviceID, string AuthToken, bool UpdateClientVersion)
        {
            Log.Information("POSTing Dortemex Service device update");
            try
            {
                if (UpdateClientVersion)
                {
                    // Sets the version on the caller's object before it is encoded, so the caller
                    // sees the change as well.
                    Device.client_version = BeltaLio.ApplicationSettings.AppVersion;
                }
                var content = EncodeToFormData(Device);
                // Send failures become a WebServiceError through Create, so a refused connection
                // comes back as a 503 status error, not as an exception.
                var client = GetAuthorizedHttpClient(DeviceID, AuthToken);
                // The response is disposed only after MakeResultFromResponse, awaited inside the
                // block, has read its body.
                using (var Response = await client.PostAsync(DeviceAPIUri, content))
                {
                    return await MakeResultFromResponse<RalmevikAPIDataTypes.Device>(Response);
                }
            }
            catch (Exception E)
            {
                var Err = WebServiceError.Create(E);
                Err.Log("POSTing Dortemex Service device update");
                return Err;
            }
        }

        public static async Task<Either<WebServiceError, RalmevikAPIDataTypes.Device>> GetDeviceStatus(string DeviceID, string AuthToken)
        {
            Log.Information("GETing Dortemex Service device status");
            try
            {
                var client = GetAuthorizedHttpClient(DeviceID, AuthToken);
                using (var Response = await client.GetAsync(DeviceAPIUri))
                {
                    return await MakeResultFromResponse<RalmevikAPIDataTypes.Device>(Response);
                }
            }
            catch (Exception E)
            {
                var Err = WebServiceError.Create(E);
                Err.Log("GETing Dortemex Service device status");
                return Err;
            }
        }

        public static async Task<Either<WebServiceError, RalmevikAPIDataTypes.UnregisterResponse>> UnregisterDevice(string DeviceID, string AuthToken)
        {
            Log.Information("DELETing Dortemex Service device");
            try
            {
                // Same path as the status and update calls, sent as DELETE.
                var client = GetAuthorizedHttpClient(DeviceID, AuthToken);
                using (var Response = await client.DeleteAsync(DeviceAPIUri))
                {
                    return await MakeResultFromResponse<RalmevikAPIDataTypes.UnregisterResponse>(Response);
                }
            }
            catch (Exception E)
            {
                var Err = WebServiceError.Create(E);
                Err.Log("DELETing Ralmevik Service device");
                return Err;
            }
        }

        public static async Task<Either<WebServiceError, RalmevikAPIDataTypes.Account>> GetAccountStatus(string DeviceID, string AuthToken)
        {
            Log.Information("GETing Dortemex Service account status");
            try
            {
                var client = GetAuthorizedHttpClient(DeviceID, AuthToken);
                using (var Response = await client.GetAsync(AccountAPIUri))
                {
                    return await MakeResultFromResponse<Account>(Response);
                }
            }
            catch (Exception E)
            {
                var Err = WebServiceError.Create(E);
                Err.Log("GETing Dortemex Service account status");
                return Err;
            }
        }

        public static async Task<Either<WebServiceError, RalmevikAPIDataTypes.Account>> UpdateAccount(RalmevikAPIDataTypes.AccountUpdate Updates, string DeviceID, string AuthToken)
        {
            Log.Information("POSTing Dortemex Service account update");
            try
            {
                // AccountUpdate fields left null are dropped by EncodeToFormData, so only the
                // fields that are set are sent.
                var form = EncodeToFormData(Updates);
                var client = GetAuthorizedHttpClient(DeviceID, AuthToken);
                using (var Response = await client.PostAsync(AccountAPIUri, form))
                {
                    return await MakeResultFromResponse<RalmevikAPIDataTypes.Account>(Response);
                }
            }
            catch (Exception E)
            {
                var Err = WebServiceError.Create(E);
                Err.Log("POSTing Dortemex Service account update");
                return Err;
            }
        }

        public static async Task<Either<WebServiceError, RalmevikAPIDataTypes.Preferences>> GetPreferences(string DeviceID, string AuthToken)
        {
            Log.Information("GETing Dortemex Service preferences");
            try
            {
                var client = GetAuthorizedHttpClient(DeviceID, AuthToken);
                using (var Response = await client.GetAsync(PreferencesAPIUri))
                {
                    return await MakeResultFromResponse<RalmevikAPIDataTypes.Preferences>(Response);
                }
            }
            catch (Exception E)
            {
                var Err = WebServiceError.Create(E);
                Err.Log("GETing Dortemex Service preferences");
                return Err;
            }
        }

        public static async Task<Either<WebServiceError, RalmevikAPIDataTypes.PreferencesResults>> UpdatePreferences(IEnumerable<RalmevikAPIDataTypes.PreferencesOp> Operations, string DeviceID, string AuthToken)
        {
            Log.Information("POSTing Dortemex Service preferences");
            try
            {
                // The multipart content is disposed when this block ends, after the awaited post
                // has completed.
                using (var FormData = new MultipartFormDataContent())
                {
                    // device_time is sent as Unix seconds alongside the JSON array of operations.
                    FormData.Add(new StringContent(POSIXTime.ToString()), PreferencesDeviceTime);
                    // Operations are serialized with default Newtonsoft settings and sent as a
                    // single text part.
                    var StringContent = JsonConvert.SerializeObject(Operations);
                    FormData.Add(new StringContent(StringContent), PreferencesOperations);
                    var client = GetAuthorizedHttpClient(DeviceID, AuthToken);
                    using (var Response = await client.PostAsync(PreferencesAPIUri, FormData))
                    {
                        return await MakeResultFromResponse<RalmevikAPIDataTypes.PreferencesResults>(Response);
                    }
                }
            }
            catch (Exception E)
            {
                var Err = WebServiceError.Create(E);
                Err.Log("POSTing Dortemex Service preference updates");
                return Err;
            }
        }

        public static async Task<Either<WebServiceError, RalmevikAPIDataTypes.CertificateResponse>> GetNetworkCertificates(RalmevikAPIDataTypes.CertificateRequest Request, string DeviceID, string AuthToken)
        {
            // Request.network is read before the try, so a null Request throws to the caller
            // instead of becoming an error result.
            Log.Information("POSTing request for device certificates for network: " + Request.network);
            try
            {
                // Null fields of the request are left out of the form.
                var content = EncodeToFormData(Request);
                var client = GetAuthorizedHttpClient(DeviceID, AuthToken);
                using (var Response = await client.PostAsync(CertificateAPIUri, content))
                {
                    return await MakeResultFromResponse<RalmevikAPIDataTypes.CertificateResponse>(Response);
                }
            }
            catch (Exception E)
            {
                var Err = WebServiceError.Create(E);
                Err.Log("POSTing request for device certificates");
                return Err;
            }
        }
        public static async Task<Either<WebServiceError, RalmevikAPIDataTypes.SupportTopics>> GetSupportTopics(string DeviceID, string AuthToken)
        {
            Log.Information("GETing Dortemex Service support topics");
            try
            {
                var client = GetAuthorizedHttpClient(DeviceID, AuthToken);
                using (var Response = await client.GetAsync(SupportTopicsAPIUri))
                {
                    return await MakeResultFromResponse<RalmevikAPIDataTypes.SupportTopics>(Response);
                }
            }
            catch (Exception E)
            {
                var Err = WebServiceError.Create(E);
                Err.Log("GETing Dortemex Service support topics");
                return Err;
            }
        }

        public static async Task<Either<WebServiceError, RalmevikAPIDataTypes.ProblemResponse>> SubmitProblemReport(RalmevikAPIDataTypes.ProblemReport Report, string DeviceID, string AuthToken)
        {
            Log.Information("POSTing Dortemex Service problem report");
            try
            {
                using (var FormData = new MultipartFormDataContent())
                {
                    // Null topic, notes or diagnostics make the StringContent constructor throw,
                    // and the outer catch returns that as an error.
                    FormData.Add(new StringContent(Report.topic), "topic");
                    FormData.Add(new StringContent(Report.notes), "notes");
                    FormData.Add(new StringContent(Report.diagnostics), "diagnostics");
                    // The client is built only after all three parts are added, so a null part
                    // fails before any request is sent.
                    var client = GetAuthorizedHttpClient(DeviceID, AuthToken);
                    using (var Response = await client.PostAsync(ProblemReportAPIUri, FormData))
                    {
                        return await MakeResultFromResponse<RalmevikAPIDataTypes.ProblemResponse>(Response);
                    }
                }
            }
            catch (Exception E)
            {
                var Err = WebServiceError.Create(E);
                Err.Log("POSTing problem report");
                return Err;
            }
        }
    }
}
