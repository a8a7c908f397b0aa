/*
 * Runs the UPS OAuth authorization-code flow for a COM client, then requests, refreshes and
 * exposes the resulting access and refresh tokens. UPSOLTAuthorizeClient asks UPS for a login URL
 * without following its redirect, starts a local Watson web server, opens the default browser at
 * that URL and polls until the browser's callback to the local route stores a code.
 * UPSOLTGenerateToken trades that code for tokens, and UPSOLTRefreshToken renews them with the
 * refresh token. The blocking public calls start private async requests and then poll or wait on
 * them. Shared fields (transaction ID, auth code, tokens, status message) link the steps, so the
 * calls must run in order: authorize, then generate, then refresh as needed.
 */
using Brirero.Parcel.UPSLib.OAuth;
using Brirero.Parcel.UPSLib.COM;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using WatsonWebserver.Core;

namespace Brirero.Parcel.UPSLib
{
    /// <summary>
    /// COM-visible class with no generated class interface, so COM callers reach it through
    /// IUPSOAuthProvider and the other listed interfaces under the ProgId shown.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), Guid("F4D99FA3-5B6C-4250-B695-B09A808AA506"), ComVisible(true), ProgId("UPSLib.UPSOAuthProvider")]
    public class UPSOAuthProvider :
        ExtensionLibBase,
        IUPSOAuthProvider,
        IExtensionLib,
        IDisposable
    {
        /// <summary>
        /// Exposes the base class's result code to COM as an unsigned integer by casting the stored
        /// enum value.
        /// </summary>
        uint IUPSOAuthProvider.ResultCode { get { return (uint)_ResultCode; } }

        public string LastTransactionID { get { return _LastTransactionID; } }
        public bool Initialized { get { return _Initialized; } }
        public string ResponseCode { get { return _ResponseCode; } }
        /// <summary>
        /// Free text that GenerateResponseHTML HTML-encodes into the comment at the top of the page
        /// it sends to the browser.
        /// </summary>
        public string AdditionalProductDetails { get { return _AdditionalProductDetails; } set { _AdditionalProductDetails = value; } }

        /// <summary>
        /// Sent as client_id in the authorize URL and combined with CLIENT_SEC into the Basic
        /// authorization header of the token and refresh requests.
        /// </summary>
        const string CLIENT_ID = "YOUR_UPS_CLIENT_ID";
        const string CLIENT_SEC = "YOUR_UPS_CLIENT_SECRET";

        /// <summary>
        /// GetServerURL uses this host only when the base class's test flag is set, and passes it
        /// through Utils.ApplyTestHost first.
        /// </summary>
        const string TEST_URL = "https://wwwcie.ups.com";           // For Customer Integration Environment (CIE)

        const string PRODUCTION_URL = "https://onlinetools.ups.com";

        /// <summary>
        /// Host, port and path together form the redirect URI that UPS sends the browser back to;
        /// the same string is rebuilt in all three requests, and the token requests send it again
        /// as redirect_uri.
        /// </summary>
        const string LOCAL_HOSTNAME = "localhost";
        const int LOCAL_PORT = 26080;
        const string LOCAL_HOSTPATH = "/upsolt";    // Note: Local http server can only listen to path based "resources"? Requesting "/" does nothing.
        /// <summary>
        /// Sentinel that RequestUPSAuthURL returns on any failure, so the caller can tell a failed
        /// request from one that is still running.
        /// </summary>
        const string ERROR_URL = "about:blank";


        // Singletons
        BrowserInteraction.BrowserInfo _Browser = default;
        /// <summary>
        /// Built once in Initialize and reused for every authorization run; the server is started
        /// and stopped around each browser login.
        /// </summary>
        WatsonWebserver.Core.WebserverSettings _Settings = null;
        WatsonWebserver.Core.WebserverBase _Server = null;

        /// <summary>
        /// Set by GetServerURL and used as the base of every UPS request URL, so GetServerURL must
        /// run before any request is sent.
        /// </summary>
        string _ActiveUPSHost = string.Empty;

        /// <summary>
        /// Holds the state value of the accepted browser callback; UPSOLTAuthorizeClient compares
        /// it with _LastTransactionID to report a verified transaction.
        /// </summary>
        string _AuthCodeTID = string.Empty;
        /// <summary>
        /// A new ID is made at the start of each public operation and sent as the OAuth state, so
        /// only a callback carrying the current ID is accepted.
        /// </summary>
        string _LastTransactionID = string.Empty;

        string _ResponseCode = string.Empty;
        string _AdditionalProductDetails = string.Empty;

        /// <summary>
        /// Set at the end of Initialize and cleared by Dispose; the three request methods throw
        /// NotInitializedException while it is false.
        /// </summary>
        bool _Initialized = false;
        /// <summary>
        /// Written by UPSOLT_Route on the web server's thread and polled by UPSOLTAuthorizeClient,
        /// then sent as the code form field by RequestUPSAccessToken.
        /// </summary>
        string _AuthCode = string.Empty;
        string _LastStatusMsg = string.Empty;

        /// <summary>
        /// Both token objects are made lazily by the token requests or by
        /// SetTokenDetail/SetRefreshDetail, then updated in place on later responses.
        /// </summary>
        UPSOAuthToken _AccessToken = null;
        UPSOAuthRefreshToken _RefreshToken = null;

        /////////////////////////////////////////////////////////////////////////////
        /// OBJECT INTERFACE
        /////////////////////////////////////////////////////////////////////////////

        public UPSOAuthProvider() :
            base()
        {
            // Logging must be configured before Initialize, which writes to the transaction log.
            Logger.CheckConfiguration();
            Initialize();
        }

        /// <summary>
        /// The finalizer passes false, so Dispose skips disposing the web server and only runs the
        /// base cleanup and flag changes.
        /// </summary>
        ~UPSOAuthProvider()
        {
            Dispose(false);
        }

        /// <summary>
        /// Clears the contents of the token objects but keeps the objects, so later responses
        /// update them in place rather than creating new ones.
        /// </summary>
        public override void Reset()
        {
            _ResponseCode = string.Empty;
            _LastTransactionID = string.Empty;
            _AuthCodeTID = string.Empty;
            _ResultString = string.Empty;

            if (_AccessToken != null)
                _AccessToken.Clear();

            if (_RefreshToken != null)
                _RefreshToken.Clear();

            _LastStatusMsg = string.Empty;
            _AuthCode = string.Empty;

            // Base reset runs last, after this class's state is cleared.
            base.Reset();
        }

        /////////////////////////////////////////////////////////////////////////////
        /// APPLICATION INTERACTION
        /////////////////////////////////////////////////////////////////////////////

        public bool HasAuthCode { get { return !(string.IsNullOrEmpty(_AuthCode)); } }
        /// <summary>
        /// Text of the most recent UpdateStatus call, for callers that poll instead of handling
        /// OnStatusUpdated.
        /// </summary>
        public string LastStatusMsg { get { return _LastStatusMsg; } }
        public string AuthCode { get { return _AuthCode; } }
        public UPSOAuthToken AccessToken { get { return _AccessToken; } }
        public UPSOAuthRefreshToken RefreshToken { get { return _RefreshToken; } }

        /// <summary>
        /// Blocks the caller for up to about six minutes: 60 seconds for the login URL, then 5
        /// minutes for the browser login. Returns true whenever a code was stored, even if the
        /// state check did not mark the transaction verified.
        /// </summary>
        public bool UPSOLTAuthorizeClient()
        {
            bool SUCCESS = false;
            bool BROWSER_hasexited = false;

            _TransLog.Info("UPSLib.UPSOAuthProvider.UPSOLTAuthorizeClient");

            // Reset incase we already have a code. We want a new URL.
            _AuthCode = string.Empty;

            /////////////////////////////////////////////////////////////////////////
            // Get Request URL
            /////////////////////////////////////////////////////////////////////////

            _LastTransactionID = GetNewTransactionID();
            // Cleared so a value from an earlier run cannot pass the verification check below.
            _AuthCodeTID = string.Empty;

            // Called again here so a change to the test flag since construction takes effect for
            // this run.
            GetServerURL();
            // Not awaited; the task runs while the loop below polls it every 50 ms.
            var url_task = RequestUPSAuthURL(_LastTransactionID);

            // Now we wait.
            var start_time = DateTime.Now;
            var end_time = DateTime.Now;

            // Ends on any non-empty result, which includes ERROR_URL, so a failed request stops
            // the wait at once and the check at 155 tells it apart from success.
            while (end_time.Subtract(start_time).TotalSeconds < 60)
            {
                // Reading Result here never blocks, because IsCompleted is checked first.
                if (url_task.IsCompleted && string.IsNullOrEmpty(url_task.Result) == false)
                {
                    SUCCESS = true;
                    break;
                }

                Thread.Sleep(50);
                end_time = DateTime.Now;
            }

            // On timeout the request task is left running and the web server is never started.
            if (SUCCESS == false)
            {
                UpdateStatus("URL Request timed out. Aborting...");
                return false;
            }

            // The request failed and has already set the result code and status, so no server or
            // browser is started.
            if (url_task.Result == ERROR_URL)
            {
                UpdateStatus("URL Request failed. Aborting...");
                return false;
            }
            /////////////////////////////////////////////////////////////////////////
            // Start our HTTP server to listen for the response
            /////////////////////////////////////////////////////////////////////////

            UpdateStatus("Starting HTTP server on: " + _Settings.Prefix);

            // Re-reads the logger's debug level before each start, so a level changed after
            // construction applies to this run.
            WatsonUpdateDebugLogging();

            // Started only after a URL was obtained, so UPS's redirect back to localhost finds a
            // listener on LOCAL_PORT.
            _Server.Start();

            UpdateStatus("Waiting for UPS authorization...");

            /////////////////////////////////////////////////////////////////////////
            // Launch Default Browser
            /////////////////////////////////////////////////////////////////////////

            string args = _Browser.Arguments.Replace("%1", url_task.Result);
            Process browser = null;

            // Cleared again before the browser opens, so only a callback from this run can set it.
            _AuthCodeTID = string.Empty;
            SUCCESS = false;
            start_time = DateTime.Now;
            BROWSER_hasexited = false;

            // The browser's argument template has its %1 replaced by the UPS login URL, for
            // example a template of "%1" becomes the URL itself.
            browser = Process.Start(new ProcessStartInfo(_Browser.Path, args));

            // A 5-minute window for the user to log in; the loop ends early only when a code
            // arrives.
            while (end_time.Subtract(start_time).TotalMinutes < 5)     // How long we will wait for user to login.
            {
                // UPSOLT_Route stores the code only when the callback's state equals
                // _LastTransactionID, so a code seen here normally carries the current ID.
                if (HasAuthCode)
                {
                    // Only this match sets SUCCESS; a code with any other ID still ends the wait
                    // but is reported as completed with errors.
                    if (_AuthCodeTID == _LastTransactionID)
                    {
                        UpdateStatus("Transaction verified.");
                        SUCCESS = true;
                    }

                    UpdateStatus("Authentication code received.");
                    break;
                }

                // Closing the browser is only noted; the loop keeps waiting until a code arrives
                // or the time runs out.
                if (browser.HasExited && BROWSER_hasexited == false)
                {
                    // The user may have closed the browser before the end of the timeout
                    BROWSER_hasexited = true;
                }

                Thread.Sleep(100);
                Thread.Yield();
                end_time = DateTime.Now;
            }

            // Disposes only the Process handle; the browser window is left open.
            browser?.Dispose();
            UpdateStatus("Stopping HTTP server.");
            _Server.Stop();

            // Both conditions are needed for the success message; the return value below depends
            // only on a code being held.
            if (SUCCESS && HasAuthCode == true)
            {
                UpdateStatus("Process completed successfully.");
            }
            else
            {
                UpdateStatus("Process completed with errors.");
            }

            // A true result means RequestUPSAccessToken can now send _AuthCode; false leaves
            // _AuthCode empty.
            return HasAuthCode;
        }

        /// <summary>
        /// Needs the code stored by UPSOLTAuthorizeClient, which the token request sends as the
        /// code form field. Blocks for up to 60 seconds and returns true only when a new access
        /// token came back.
        /// </summary>
        public bool UPSOLTGenerateToken()
        {
            bool SUCCESS = false;

            _TransLog.Info("UPSLib.UPSOAuthProvider.UPSOLTGenerateToken");

            /////////////////////////////////////////////////////////////////////////
            // Request Access Token 
            /////////////////////////////////////////////////////////////////////////

            GetServerURL();
            // A new ID is made for this request, and UPS errors are recorded against it through
            // SetError.
            _LastTransactionID = GetNewTransactionID();

            UpdateStatus("Requesting access...");
            var token_task = RequestUPSAccessToken(_LastTransactionID);

            // Now we wait.
            var start_time = DateTime.Now;
            var end_time = DateTime.Now;

            while (end_time.Subtract(start_time).TotalSeconds < 60)
            {
                // Success needs a task that ran to completion and returned an access token. A
                // failed request returns an empty string, even while a token from an earlier
                // request is still held, so the loop keeps polling until the 60-second limit and
                // then reports a timeout.
                if (token_task.Status == TaskStatus.RanToCompletion && string.IsNullOrEmpty(token_task.Result) == false)
                {
                    SUCCESS = true;
                    break;
                }

                Thread.Sleep(50);
                end_time = DateTime.Now;
            }

            // Any failure, including an error response, ends as a timeout here, because a failed
            // request returns an empty string that the loop never accepts.
            if (SUCCESS == true)
            {
                UpdateStatus("Access token acquired.");
                return true;
            }
            else
            {
                UpdateStatus("Request timed out.");
                return false;
            }
        }

        /// <summary>
        /// Blocks with no time limit of its own; the HTTP client's 30-second timeout bounds the
        /// request.
        /// </summary>
        public bool UPSOLTRefreshToken()
        {
            _TransLog.Info("UPSLib.UPSOAuthProvider.UPSOLTRefreshToken");

            /////////////////////////////////////////////////////////////////////////
            // Request Access Token 
            /////////////////////////////////////////////////////////////////////////

            GetServerURL();
            // Errors recorded through SetError during this refresh are tagged with this new ID.
            _LastTransactionID = GetNewTransactionID();

            // This blocks until the refresh completes. Errors are caught inside the task, so the
            // result is judged only by the access token the task returns, which is empty when the
            // refresh failed even though a token from an earlier request is still held.
            string token = RefreshUPSAccessToken(_LastTransactionID).Result;

            // A non-empty token means the refresh succeeded and both token objects now hold the
            // new values.
            if (string.IsNullOrEmpty(token) == false)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reads one access-token field by a case-insensitive name: CODE, STATUS, ISSUEDATE,
        /// ISSUETIME, EXPIREDATE or EXPIRETIME. Any other name returns an empty string but is still
        /// logged.
        /// </summary>
        public string GetTokenDetail(string field)
        {
            // Upper-casing with the invariant culture makes the match independent of case and
            // locale, so "issuedate" selects the ISSUEDATE case.
            string _field = field.ToUpperInvariant();
            string _data = string.Empty;

            // Returns empty both when no token exists yet and, below, when the token holds no
            // data, so callers cannot tell these two cases apart.
            if (_AccessToken == null)
                return string.Empty;

            if (_AccessToken.HasData == true)
            {
                switch (_field)
                {
                    case "CODE":
                        _data = _AccessToken.Token;
                        break;

                    case "STATUS":
                        _data = _AccessToken.LastStatus;
                        break;

                    // Dates use an eight-digit year-month-day pattern and times a 24-hour
                    // hour:minute:second pattern, both without separators between date and time.
                    case "ISSUEDATE":
                        _data = _AccessToken.TimeIssued.ToString("yyyyMMdd");
                        break;

                    case "ISSUETIME":
                        _data = _AccessToken.TimeIssued.ToString("HH:mm:ss");
                        break;

                    case "EXPIREDATE":
                        _data = _AccessToken.ExpiryDate.ToString("yyyyMMdd");
                        break;

                    case "EXPIRETIME":
                        _data = _AccessToken.ExpiryDate.ToString("HH:mm:ss");
                        break;
                }

                // The token value itself is masked in the debug log; every other field is logged
                // in full.
                Logger.Debug("GetTokenDetail: " + _field + "=\"" + (_field == "CODE" ? "********" : _data) + "\"");
                return _data;
            }

            return string.Empty;
        }

        /// <summary>
        /// Same lookup as GetTokenDetail but for the refresh token, with one more field, COUNT,
        /// which returns the refresh count as a decimal string.
        /// </summary>
        public string GetRefreshDetail(string field)
        {
            string _field = field.ToUpperInvariant();
            string _data = string.Empty;

            if (_RefreshToken == null)
                return string.Empty;

            if (_RefreshToken.HasData == true)
            {
                switch (_field)
                {
                    case "CODE":
                        _data = _RefreshToken.Token;
                        break;

                    case "STATUS":
                        _data = _RefreshToken.LastStatus;
                        break;

                    case "ISSUEDATE":
                        _data = _RefreshToken.TimeIssued.ToString("yyyyMMdd");
                        break;

                    case "ISSUETIME":
                        _data = _RefreshToken.TimeIssued.ToString("HH:mm:ss");
                        break;

                    case "EXPIREDATE":
                        _data = _RefreshToken.ExpiryDate.ToString("yyyyMMdd");
                        break;

                    case "EXPIRETIME":
                        _data = _RefreshToken.ExpiryDate.ToString("HH:mm:ss");
                        break;

                    // The count is formatted with the current culture's integer rules.
                    case "COUNT":
                        int count = _RefreshToken.RefreshCount;
                        _data = count.ToString();
                        break;
                }

                // Logs the selected field with the refresh token's value masked, as GetTokenDetail
                // does.
                Logger.Debug("GetRefreshDetail: " + _field + "=\"" + (_field == "CODE" ? "********" : _data) + "\"");
                return _data;
            }

            return string.Empty;
        }

        /// <summary>
        /// Lets a caller restore a saved access token, for example one kept between sessions. Only
        /// CODE and STATUS can be set; any other name returns false.
        /// </summary>
        public bool SetTokenDetail(string field, string data)
        {
            string _field = field.ToUpperInvariant();
            bool SUCCESS = false;

            // The token object is created even when the field name is rejected, so a rejected call
            // still leaves a non-null, empty token behind.
            if (_AccessToken == null)
                _AccessToken = new UPSOAuthToken();

            // The same case-insensitive matching as GetTokenDetail, so "code" and "CODE" both set
            // the token value.
            switch (_field)
            {
                case "CODE":
                    _AccessToken.Token = data;
                    SUCCESS = true;
                    break;

                case "STATUS":
                    _AccessToken.LastStatus = data;
                    SUCCESS = true;
                    break;
            }

            // Only accepted writes are logged, with the token value masked.
            if (SUCCESS)
            {
                Logger.Debug("SetTokenDetail: " + _field + "=\"" + (_field == "CODE" ? "********" : data) + "\"");
            }

            return SUCCESS;
        }

        /// <summary>
        /// Same as SetTokenDetail for the refresh token; setting its CODE before UPSOLTRefreshToken
        /// lets a refresh run without a new browser login.
        /// </summary>
        public bool SetRefreshDetail(string field, string data)
        {
            string _field = field.ToUpperInvariant();
            bool SUCCESS = false;

            if (_RefreshToken == null)
                _RefreshToken = new UPSOAuthRefreshToken();

            switch (_field)
            {
                case "CODE":
                    _RefreshToken.Token = data;
                    SUCCESS = true;
                    break;

                case "STATUS":
                    _RefreshToken.LastStatus = data;
                    SUCCESS = true;
                    break;
            }

            if (SUCCESS)
            {
                Logger.Debug("SetRefreshDetail: " + _field + "=\"" + (_field == "CODE" ? "********" : data) + "\"");
            }

            return SUCCESS;
        }

        /// <summary>
        /// Raised synchronously by UpdateStatus on whichever thread reports the status, which can
        /// be a thread-pool thread running an async request.
        /// </summary>
        public event OnStatusUpdateDelegate OnStatusUpdated;
        public delegate void OnStatusUpdateDelegate(string Message);

        /////////////////////////////////////////////////////////////////////////////
        /// UTILITY
        /////////////////////////////////////////////////////////////////////////////

        private void Initialize()
        {
            // Runs once per instance; later calls do nothing until Dispose clears the flag.
            if (!_Initialized)
            {
                string prodstamp = ReqExtDefines.GetProductStamp();
                string product = ReqExtDefines.GetProductSuite(Properties.Resources.DefaultProductSuite);

                // This handler and the protocol setting below are process-wide, so they affect
                // every HTTP client in the process, not just this instance. The handler accepts a
                // certificate only when there are no SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback +=
                    (sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };

                // Allows TLS 1.2 and 1.3 for connections to the UPS hosts.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 |
                    SecurityProtocolType.Tls13;

                _Settings = new WatsonWebserver.Core.WebserverSettings
                {
                    Hostname = LOCAL_HOSTNAME,
                    Port = LOCAL_PORT,
                    IO = new WatsonWebserver.Core.WebserverSettings.IOSettings()
                    {
                        EnableKeepAlive = true
                    },
                    AccessControl = new AccessControlManager(AccessControlMode.DefaultPermit)
                    {
                        Mode = AccessControlMode.DefaultPermit,
                    }
                };

                // Sets Watson's request and response debug flags to match the logger before the
                // server is built with these settings.
                WatsonUpdateDebugLogging(_Settings);

                // DefaultRoute answers any request that no other route matches.
                _Server = new WatsonWebserver.Webserver(_Settings, DefaultRoute);
                _Server.Settings.AccessControl.DenyList.Add("1.1.1.1", "255.255.255.255");

                _Server.Routes.PreRouting = PreRoutingHandler;
                _Server.Routes.PostRouting = PostRoutingHandler;
                // Registers the OAuth callback: a GET on /upsolt runs UPSOLT_Route, which reads
                // code and state from the query string.
                _Server.Routes.PreAuthentication.Static.Add(WatsonWebserver.Core.HttpMethod.GET, LOCAL_HOSTPATH, UPSOLT_Route);

                // The event handlers all write through Events.Logger, which is set to
                // WatsonLogHandler, so server messages reach the debug log.
                _Server.Events.ExceptionEncountered += ExceptionEncountered;
                _Server.Events.ServerStarted += ServerStarted;
                _Server.Events.ServerStopped += ServerStopped;
                _Server.Events.Logger = WatsonLogHandler;

                // The default browser is looked up once; its path and argument template are reused
                // by every authorization run.
                _Browser = BrowserInteraction.GetDefaultBrowser();

                _TransLog.InfoFormat("{0} ({1})", product, prodstamp);

                // Sets _ActiveUPSHost without logging the mode; each public operation calls
                // GetServerURL again with logging on.
                GetServerURL(false);
                _Initialized = true;
            }
        }

        /// <summary>
        /// Picks the UPS host from the base class's test flag, stores it in _ActiveUPSHost for the
        /// request methods and returns it.
        /// </summary>
        private string GetServerURL(bool verbose = true)
        {
            // Test mode goes through Utils.ApplyTestHost, which may change the test host before it
            // is used.
            if (_TestFlag)
            {
                _ActiveUPSHost = Utils.ApplyTestHost(TEST_URL);
                if (verbose) { _TransLog.Info("TEST MODE ENABLED. Using Customer Integration Environment server."); }
            }
            else
            {
                _ActiveUPSHost = PRODUCTION_URL;
                if (verbose) { _TransLog.Info("PRODUCTION MODE ENABLED."); }
            }

            return _ActiveUPSHost;
        }

        /// <summary>
        /// Single path for progress reporting: stores the message for LastStatusMsg, logs it and
        /// raises OnStatusUpdated.
        /// </summary>
        private void UpdateStatus(string Message)
        {
            _LastStatusMsg = Message;
            _TransLog.Info(Message);

            // Checking for null first avoids an exception when no handler is attached.
            if (this.OnStatusUpdated != null)
                this.OnStatusUpdated(Message);
        }

        /// <summary>
        /// Guv out a URL ready for the default browser.
        /// </summary>
        /// <param name="TID">Transaction identifier to watch for.</param>
        private async Task<string> RequestUPSAuthURL(string TID)
        {
            // Throwing here faults the returned task instead of throwing to the caller, because
            // the method is async.
            if (_Initialized == false)
            {
                throw new NotInitializedException();
            }

            var unencoded = UrlEncoder.Default;

            // https://developer.ups.com/api/reference/oauth/authorization-code?loc=en_US

            string uri = string.Format("http://{0}:{1}{2}",
                LOCAL_HOSTNAME, LOCAL_PORT, LOCAL_HOSTPATH);
            // The transaction ID is sent as the OAuth state; UPS returns it in the callback, where
            // UPSOLT_Route compares it with _LastTransactionID.
            string state = TID;
            // Parameters are joined into the query string as plain text without encoding.
            string url = _ActiveUPSHost + "/security/v1/oauth/authorize"
                        + "?client_id=" + CLIENT_ID
                        + "&redirect_uri=" + uri
                        + "&response_type=code"
                        + "&state=" + state
                        + "&scope=read";

            _TransLog.Info("HttpClient: Sending http request to UPS..." + url);
            UpdateStatus("Sending authorization resource request to UPS...");

            using HttpClientHandler clienthandler = new();
            // Turning off auto-redirect is what makes this work: UPS answers with a 301 or 302,
            // and the Location header is the login page the browser must open.
            clienthandler.AllowAutoRedirect = false;
            using HttpClient client = new(clienthandler);

            try
            {
                // Requests slower than 30 seconds fail with TaskCanceledException, caught below.
                client.Timeout = new TimeSpan(0, 0, 30);
            }
            catch (InvalidOperationException e)
            {
                Logger.WarnEx("Error setting http client timeout.", e);
            }

            try
            {
                using HttpResponseMessage response = await client.GetAsync(url);

                // Success is a redirect only; a 200 response is not treated as success and falls
                // through to the error branches.
                if (response.StatusCode == System.Net.HttpStatusCode.Moved ||
                    response.StatusCode == System.Net.HttpStatusCode.Found)
                {
                    string redirect = response.Headers.Location.ToString();
                    _TransLog.Info("HttpClient: Received http response URL: " + redirect);

                    UpdateStatus("Authorization resource response OK");
                    SetResult(ExtensionLibResultCode.Success, "Authorization resource response OK.");

                    return redirect;
                }
                else if (response.Content.Headers.ContentType.MediaType == "application/json")
                {
                    _TransLog.Info("HttpClient: Received http response code: " + response.StatusCode.ToString());

                    try
                    {
                        // UPS JSON errors are parsed into a list, and each entry is recorded
                        // through SetError with its code, message and this transaction ID.
                        var errors = await response.Content.ReadFromJsonAsync<UPSOAuthErrorResponse>();

                        if (errors != null)
                        {
                            var errorlist = errors.AsList();

                            if (errorlist.Count() > 0)
                            {
                                foreach (var ed in errorlist)
                                {
                                    SetError(ed.code, ed.message, "", "UPSOLT", "", TID);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.ErrorEx("Error while parsing JSON error response", e);
                    }

                    UpdateStatus("Authorization resource response ERR");
                    SetResult(ExtensionLibResultCode.Error, "Authorization resource response ERR.");

                    // Throws HttpRequestException for a non-success status, which the catch below
                    // turns into ERROR_URL with an InternalException result, replacing the Error
                    // result set just before.
                    response.EnsureSuccessStatusCode();
                }
                else
                {
                    _TransLog.Info("HttpClient: Received http response code: " + response.StatusCode.ToString());
                    _TransLog.Info("HttpClient: Received unexpected http response.");
                    UpdateStatus("Authorization resource response ERR");
                    SetResult(ExtensionLibResultCode.Error, "Authorization resource response ERR.");

                    // Same as the JSON branch: a non-success status throws into the
                    // HttpRequestException handler; a success status falls through to the
                    // ERROR_URL return at the end.
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (HttpRequestException e)
            {
                // Error establishing connection to server.
                _TransLog.ErrorEx("HttpRequestException during RequestUPSAuthURL()", e);
                UpdateStatus("Authorization resource response ERR");
                Logger.ErrorFormat("An HttpRequestException was raised during RequestUPSAuthURL(): {0}", e.ToString());
                SetResult(ExtensionLibResultCode.InternalException, "Authorization resource response ERR.");

                // Each handler returns ERROR_URL rather than rethrowing, so the polling caller
                // always gets a non-empty result and stops waiting.
                return ERROR_URL;
            }
            catch (TaskCanceledException e)
            {
                // Error waiting for response from server.
                _TransLog.ErrorEx("TaskCanceledException during RequestUPSAuthURL()", e);
                UpdateStatus("Authorization resource response ERR");
                Logger.ErrorFormat("A TaskCanceledException was raised during RequestUPSAuthURL(): {0}", e.ToString());
                SetResult(ExtensionLibResultCode.InternalException, "Authorization resource response ERR.");

                return ERROR_URL;
            }
            catch (InvalidOperationException e)
            {
                // Error was thrown prior to processing response.
                _TransLog.ErrorEx("InvalidOperationException during RequestUPSAuthURL()", e);
                UpdateStatus("Authorization resource response ERR");
                Logger.ErrorFormat("An InvalidOperationException was raised during RequestUPSAuthURL(): {0}", e.ToString());
                SetResult(ExtensionLibResultCode.InternalException, "Authorization resource response ERR.");

                return ERROR_URL;
            }

            // Reached only when a non-redirect response had a success status code.
            return ERROR_URL;
        }

        /// <summary>
        /// Exchanges the browser's authorization code for tokens. On success it stores both tokens
        /// and returns the access token; every failure ends with an empty string and a result code
        /// set through SetResult.
        /// </summary>
        private async Task<string> RequestUPSAccessToken(string TID)
        {
            if (!_Initialized)
            {
                throw new NotInitializedException();
            }

            var unencoded = UrlEncoder.Default;

            // https://developer.ups.com/api/reference/oauth/request-token?loc=en_US

            string url = _ActiveUPSHost + "/security/v1/oauth/token";

            // Now we set some variables that will form the form parameters.

            string uri = string.Format("http://{0}:{1}{2}",
                LOCAL_HOSTNAME, LOCAL_PORT, LOCAL_HOSTPATH);

            // Form fields follow the authorization-code grant: the grant type, the code stored by
            // UPSOLT_Route and the redirect URI used in the authorize request.
            List<KeyValuePair<string, string>> content_params = [];
            content_params.Add(new KeyValuePair<string, string>("grant_type", "authorization_code"));
            // If no code was stored, an empty code field is sent and UPS answers with an error
            // response.
            content_params.Add(new KeyValuePair<string, string>("code", _AuthCode));
            // Must equal the redirect_uri sent in RequestUPSAuthURL, which is why the same string
            // is built from the same constants.
            content_params.Add(new KeyValuePair<string, string>("redirect_uri", uri));

            _TransLog.Info("HttpClient: Sending http request to UPS..." + url);
            UpdateStatus("Sending authorization request to UPS...");

            using HttpClientHandler clienthandler = new();
            clienthandler.AllowAutoRedirect = false;

            using HttpClient client = new(clienthandler);

            // Removes any existing Authorization header before adding the one below.
            client.DefaultRequestHeaders.Remove("Authorization");

            // HTTP Basic authentication: "id:secret" is encoded as ASCII bytes and then Base64,
            // and the header reads "Basic " followed by that string.
            string authb64 = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{CLIENT_ID}:{CLIENT_SEC}"));
            client.DefaultRequestHeaders.Add("Authorization", "Basic " + authb64);

            try
            {
                client.Timeout = new TimeSpan(0, 0, 30);
            }
            catch (InvalidOperationException e)
            {
                Logger.WarnEx("Error setting http client timeout.", e);
            }

            try
            {
                using HttpResponseMessage response = await client.PostAsync(url, new FormUrlEncodedContent(content_params));
                // Taken as soon as the headers arrive and stored on the result, so it marks when
                // UPS answered and the token objects can work out expiry from it.
                var response_timestamp = DateTime.Now;

                if (response.Content.Headers.ContentType.MediaType == "application/json")
                {
                    // An error response's body is read twice, first as text for the debug log and
                    // then as JSON for SetError.
                    if(!response.IsSuccessStatusCode)
                    {
                        string error = await response.Content.ReadAsStringAsync();
                        Logger.Debug("HttpClient: RESPONSE:\n" + error);

                        _TransLog.Info("HttpClient: Received http response code: " + response.StatusCode.ToString());

                        try
                        {
                            var errors = await response.Content.ReadFromJsonAsync<UPSOAuthErrorResponse>();

                            if (errors != null)
                            {
                                var errorlist = errors.AsList();

                                if (errorlist.Count() > 0)
                                {
                                    foreach (var ed in errorlist)
                                    {
                                        SetError(ed.code, ed.message, "", "UPSOLT", "", TID);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.ErrorEx("Error while parsing JSON error response", e);
                        }

                        UpdateStatus("Authorization response ERR"); 
                        SetResult(ExtensionLibResultCode.Error, "Authorization response ERR.");
                        // Always throws here because the status was checked as non-success above;
                        // the HttpRequestException handler then replaces the result with
                        // InternalException.
                        response.EnsureSuccessStatusCode();
                    }
                    else
                    {
                        var result = await response.Content.ReadFromJsonAsync<UPSTokenResponse>();

                        // Stamps the parsed response with the local receive time before the token
                        // objects copy from it.
                        result.response_timestamp = response_timestamp;

                        Logger.Debug("Authorization Results: " + result.ToString());

                        // Existing objects are updated in place, so references handed out earlier
                        // through AccessToken and RefreshToken see the new values.
                        if (_AccessToken != null)
                            _AccessToken.RefreshFrom(result);
                        else
                            _AccessToken = new UPSOAuthToken(result);

                        if (_RefreshToken != null)
                            _RefreshToken.RefreshFrom(result);
                        else
                            _RefreshToken = new UPSOAuthRefreshToken(result);

                        _TransLog.Info("HttpClient: Received http response with token information.");

                        UpdateStatus("Authorization response OK");
                        SetResult(ExtensionLibResultCode.Success, "Authorization response OK.");

                        // A non-empty return is what the polling loop in UPSOLTGenerateToken waits
                        // for.
                        return result.access_token;
                    }
                }
                else
                {
                    // A non-JSON response keeps this Error result only when its status is success;
                    // otherwise EnsureSuccessStatusCode throws and the handler sets
                    // InternalException.
                    SetResult(ExtensionLibResultCode.Error, "Authorization response ERR.");
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (HttpRequestException e)
            {
                _TransLog.ErrorEx("Error during RequestUPSAccessToken()", e);
                UpdateStatus("Authorization response ERR");
                SetResult(ExtensionLibResultCode.InternalException, "Authorization response ERR.");
            }
            catch (TaskCanceledException e)
            {
                _TransLog.ErrorEx("Error during RequestUPSAccessToken()", e);
                UpdateStatus("Authorization response ERR");
                SetResult(ExtensionLibResultCode.InternalException, "Authorization response ERR.");
            }
            catch (InvalidOperationException e)
            {
                _TransLog.ErrorEx("Error during RequestUPSAccessToken()", e);
                UpdateStatus("Authorization response ERR");
                SetResult(ExtensionLibResultCode.InternalException, "Authorization response ERR.");
            }

            return string.Empty;
        }

        /// <summary>
        /// Renews the tokens with the refresh-token grant against the refresh endpoint and stores
        /// them exactly as RequestUPSAccessToken does. It needs _RefreshToken to be set first, by
        /// an earlier token response or by SetRefreshDetail, because its text is read to build the
        /// form.
        /// </summary>
        private async Task<string> RefreshUPSAccessToken(string TID)
        {
            if (!_Initialized)
            {
                throw new NotInitializedException();
            }

            var unencoded = UrlEncoder.Default;

            // https://developer.ups.com/api/reference/oauth/request-token?loc=en_US

            string url = _ActiveUPSHost + "/security/v1/oauth/refresh";

            // Now we set some variables that will form the form parameters.

            string uri = string.Format("http://{0}:{1}{2}",
                LOCAL_HOSTNAME, LOCAL_PORT, LOCAL_HOSTPATH);

            List<KeyValuePair<string, string>> content_params = [];
            content_params.Add(new KeyValuePair<string, string>("grant_type", "refresh_token"));
            // The refresh token's ToString output is sent as the refresh_token field, so that
            // method's output is what UPS receives.
            content_params.Add(new KeyValuePair<string, string>("refresh_token", _RefreshToken.ToString()));
            content_params.Add(new KeyValuePair<string, string>("redirect_uri", uri));

            _TransLog.Info("HttpClient: Sending http request to UPS..." + url);
            UpdateStatus("Sending authorization request to UPS...");

            using HttpClientHandler clienthandler = new();
            clienthandler.AllowAutoRedirect = false;

            using HttpClient client = new(clienthandler);

            client.DefaultRequestHeaders.Remove("Authorization");

            string authb64 = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{CLIENT_ID}:{CLIENT_SEC}"));
            client.DefaultRequestHeaders.Add("Authorization", "Basic " + authb64);

            try
            {
                client.Timeout = new TimeSpan(0, 0, 30);
            }
            catch (InvalidOperationException e)
            {
                Logger.WarnEx("Error setting http client timeout.", e);
            }

            try
            {
                using HttpResponseMessage response = await client.PostAsync(url, new FormUrlEncodedContent(content_params));
                var response_timestamp = DateTime.Now;

                if (response.Content.Headers.ContentType.MediaType == "application/json")
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        string error = await response.Content.ReadAsStringAsync();
                        Logger.Debug("HttpClient: RESPONSE:\n" + error);

                        _TransLog.Info("HttpClient: Received http response code: " + response.StatusCode.ToString());
                        UpdateStatus("Authorization response ERR");

                        try
                        {
                            var errors = await response.Content.ReadFromJsonAsync<UPSOAuthErrorResponse>();

                            if (errors != null)
                            {
                                var errorlist = errors.AsList();

                                if (errorlist.Count() > 0)
                                {
                                    foreach (var ed in errorlist)
                                    {
                                        SetError(ed.code, ed.message, "", "UPSOLT", "", TID);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.ErrorEx("Error while parsing JSON error response", e);
                        }

                        SetResult(ExtensionLibResultCode.Error, "Authorization response ERR.");
                        // Always throws here because the status is non-success, so the handler
                        // below sets InternalException and the method returns an empty string.
                        response.EnsureSuccessStatusCode();
                    }
                    else
                    {
                        var result = await response.Content.ReadFromJsonAsync<UPSTokenResponse>();

                        result.response_timestamp = response_timestamp;

                        Logger.Debug($"HttpClient: RESPONSE:\n{result}");

                        // Both token objects are updated in place or created, as in
                        // RequestUPSAccessToken, so a successful refresh also updates the stored
                        // refresh token.
                        if (_AccessToken != null)
                            _AccessToken.RefreshFrom(result);
                        else
                            _AccessToken = new UPSOAuthToken(result);

                        if (_RefreshToken != null)
                            _RefreshToken.RefreshFrom(result);
                        else
                            _RefreshToken = new UPSOAuthRefreshToken(result);

                        _TransLog.Info("HttpClient: Received http response with token information.");

                        UpdateStatus("Authorization response OK");
                        SetResult(ExtensionLibResultCode.Success, "Authorization response OK.");

                        return result.access_token;
                    }
                }
                else
                {
                    // This branch runs the status check before setting the result, so a
                    // non-success status goes straight to the handler; only a success status
                    // without JSON ends with Error.
                    response.EnsureSuccessStatusCode();
                    SetResult(ExtensionLibResultCode.Error, "Authorization response ERR.");
                }
            }
            catch (HttpRequestException e)
            {
                _TransLog.ErrorEx("Error during RefreshUPSAccessToken()", e);
                UpdateStatus("Authorization response ERR");
                SetResult(ExtensionLibResultCode.InternalException, "Authorization response ERR.");
            }
            catch (TaskCanceledException e)
            {
                _TransLog.ErrorEx("Error during RefreshUPSAccessToken()", e);
                UpdateStatus("Authorization response ERR");
                SetResult(ExtensionLibResultCode.InternalException, "Authorization response ERR.");
            }
            catch (InvalidOperationException e)
            {
                _TransLog.ErrorEx("Error during RefreshUPSAccessToken()", e);
                UpdateStatus("Authorization response ERR");
                SetResult(ExtensionLibResultCode.InternalException, "Authorization response ERR.");
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the page shown in the browser after the callback. The CSS and script are inlined
        /// from embedded resources so the page needs no further requests to the local server, which
        /// has no route for them.
        /// </summary>
        private string GenerateResponseHTML(string Title = "", string Message = "", string TransactionID = "")
        {
            string prodstamp = ReqExtDefines.GetProductStamp();
            string product = ReqExtDefines.GetProductSuite("Clippership");

            // Must do this so the embedded css can be used. Stupid javascript url syntax causes
            // mis-validation on Microsoft Edge.
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");

            // Only the caller-set product details are HTML-encoded; Title and Message are inserted
            // as raw HTML, which is why the caller can pass markup such as line breaks.
            if (string.IsNullOrWhiteSpace(_AdditionalProductDetails))
                sb.AppendFormat("<!-- THIS FILE WAS GENERATED BY {0} {1}. USE SUBJECT TO END USER AGREEMENT. -->\n", product, prodstamp);
            else
                sb.AppendFormat("<!-- THIS FILE WAS GENERATED BY {0} {1} ({2}). USE SUBJECT TO END USER AGREEMENT. -->\n",
                    product, prodstamp, System.Net.WebUtility.HtmlEncode(_AdditionalProductDetails));

            sb.AppendLine("<html lang=\"en-US\"><head>");
            sb.AppendLine("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\" >");
            sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
            sb.AppendLine("<meta charset=\"UTF-8\">");
            sb.AppendLine("<style>");
            // Embedded resources are placed inside the style and script tags without any changes.
            sb.Append(Utils.GetEmbeddedStringResource("oauth_style.css"));
            sb.AppendLine("</style>");
            sb.AppendLine("<script type=\"application/javascript\">");
            sb.Append(Utils.GetEmbeddedStringResource("oauth_scripts.js"));
            sb.AppendLine("</script></head>");
            sb.AppendLine("<body>"); 
            sb.AppendLine("<div class=\"modal\" id=\"modal\">");
            // Title and Message fill the heading and content blocks of the modal.
            sb.AppendFormat("<h2>{0}</h2>\n", Title);
            sb.AppendFormat("<div class=\"content\">{0}</div>\n", Message);
            sb.AppendLine("<div class=\"actions\">");
            sb.AppendLine("<table width=\"100%\"><tr valign=\"bottom\">");
            sb.AppendLine("<td align=\"left\"><div class=\"close_text\">Some browsers may require you to manually close the tab or window.</div></td>");
            sb.AppendLine("<td align=\"right\"><div class=\"close\" onclick=\"closeDoc();\">Close</div></td>");
            sb.AppendLine("</tr></table>");
            sb.AppendLine("</div>");
            sb.AppendLine("</div>"); // end modal
            sb.AppendLine("</body></html>");

            return sb.ToString();
        }

#region watson-webserver-routes

        /// <summary>
        /// Watson server events only write to the server logger, which passes them to the debug log
        /// through WatsonLogHandler.
        /// </summary>
        public void ExceptionEncountered(object sender, ExceptionEventArgs args)
        {
            _Server.Events.Logger?.Invoke(args.Exception.ToString());
        }

        public void ServerStarted(object sender, EventArgs args)
        {
            _Server.Events.Logger?.Invoke("Server has started and is listening...");
        }

        public void ServerStopped(object sender, EventArgs args)
        {
            _Server.Events.Logger?.Invoke("Server has stopped and is no longer listening.");
        }

        /// <summary>
        /// Always returns false and does nothing else; each request then goes on to route matching.
        /// </summary>
        public async Task<bool> PreRoutingHandler(HttpContextBase ctx)
        {
            return false;
        }

        /// <summary>
        /// Logs one line per request after routing, for example "GET /upsolt: 200 (12.5ms)", with
        /// the method, path without query, status and elapsed milliseconds.
        /// </summary>
        public async Task PostRoutingHandler(HttpContextBase ctx)
        {
            _Server.Events.Logger?.Invoke(
                ctx.Request.Method.ToString() + " " +
                ctx.Request.Url.RawWithoutQuery + ": " +
                ctx.Response.StatusCode + " (" +
                ctx.Timestamp.TotalMs + "ms)");
        }

        /// <summary>
        /// Answers any request that no route matches, such as a request for the site root, with a
        /// short plain-text reply and Connection: close.
        /// </summary>
        public async Task DefaultRoute(HttpContextBase ctx)
        {
            try
            {
                ctx.Response.Headers.Add("Connection", "close");
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.Send("Default route");
                return;
            }
            catch (Exception e)
            {
                // If sending fails, the exception is logged as JSON and a bare 500 is attempted
                // instead.
                _Server.Events.Logger?.Invoke(_Server.Serializer.SerializeJson(e, true));
                ctx.Response.StatusCode = 500;
                await ctx.Response.Send();
            }
        }

        /// <summary>
        /// Callback for the redirect from UPS. It sends the confirmation page on a separate thread
        /// while it parses the query string, then stores the code only if the state matches the
        /// current transaction. UPSOLTAuthorizeClient polls for that code.
        /// </summary>
        public async Task UPSOLT_Route(HttpContextBase ctx)
        {
            string _TID = string.Empty;
            string _Code = string.Empty;

            HttpRequestBase.UrlDetails url = ctx.Request.Url;

            _Server.Events.Logger?.Invoke("UPSOLT Routed WWW Request Incoming.");

#pragma warning disable SYSLIB0046
            // The page is sent on its own thread so the browser gets a response while the query
            // string is parsed here.
            Thread oResponseThread = new Thread(
                    new ThreadStart(() => 
                    {
                        // We need to leave the browser with a response
                        // okay for UPSOLT_Route to return so we can often render the response OK
                        // even if we are still processing tokens. 
                        UPSOLT_Route_Response(ctx.Response);
                        return; 
                    })) { Name = "UPSOLT_Route_Response" };
#pragma warning restore

            // Started before parsing, so the page is sent whatever the query contains, even for a
            // request without a code.
            oResponseThread.Start();

            Logger.Debug("Parsing WWW request...");

            if (Logger.IsDebugEnabled())
            {
                _Server.Events.Logger?.Invoke(_Server.Serializer.SerializeJson(ctx, true));
            }

            // UrlToArray splits the query by hand, so values are used exactly as they appear in
            // the URL, without decoding.
            var args = UrlToArray(url);

            foreach (var oArg in args)
            {
                _Server.Events.Logger?.Invoke("Query Argument: Key=" + oArg.Key + " Value=" + oArg.Value);

                // Key names match without regard to case; if a key appears twice, the later value
                // wins.
                if (string.Compare(oArg.Key, "code", ignoreCase: true) == 0)
                {
                    _Code = oArg.Value;
                }
                else if (string.Compare(oArg.Key, "state", ignoreCase: true) == 0)
                {
                    _TID = oArg.Value;
                }
            }

            // Because UPSOLT_Route_Response ends with a 1-second sleep, the thread is usually
            // still alive here; this side waits one more second and then aborts it.
            if (oResponseThread.IsAlive)
            {
                Logger.Debug("Synchronizing with response thread...");
                Thread.Sleep(1000);
                // UPSOLT_Route_Response catches ThreadAbortException and only logs a warning.
                oResponseThread.Abort();
            }
            else
            {
                Logger.Debug("Response thread is already complete. No need to sync.");
            }

            // Ordinal comparison with the ID sent as state in RequestUPSAuthURL; an empty or stale
            // state leaves _AuthCode unchanged, so the polling loop keeps waiting.
            if (!string.IsNullOrEmpty(_TID) && string.Equals(_TID, _LastTransactionID, StringComparison.Ordinal))
            {
                // The ID is stored before the code, so by the time HasAuthCode turns true, the
                // polling thread can already see the matching _AuthCodeTID.
                _AuthCodeTID = _TID;
                _AuthCode = _Code;
            }
            else
            {
                Logger.Warn("UPSOLT callback state does not match the current transaction. Request ignored.");
            }
        }

        /// <summary>
        /// Runs on the thread started by UPSOLT_Route. It checks the server's default headers,
        /// sends the success page and waits a bounded time for the send to finish.
        /// </summary>
        private void UPSOLT_Route_Response(HttpResponseBase rsp)
        {
            string html = string.Empty;

            try
            { 
                _Server.Events.Logger?.Invoke("UPSOLT Browser Response Preparing...");
                // Default header names with illegal characters are replaced before sending, so the
                // response can still be written.
                PreCheckHeaders(fixerrors: true);

                rsp.StatusCode = 200;
                rsp.ContentType = "text/html";
                rsp.Headers.Add("Connection", "close");
                rsp.Headers.Add("Content-Language", "en");

                if (Logger.IsDebugEnabled())
                {
                    if (rsp.Headers.Keys.Count > 0)
                    {
                        foreach (string k in rsp.Headers.Keys)
                        {
                            Logger.DebugFormat("HEADERS: Key:\"{0}\", Value:\"{1}\"", k, rsp.Headers.Get(k));
                        }
                    }

                    if (_Server.Settings.Headers.DefaultHeaders.Keys.Count > 0)
                    {
                        foreach (string k in _Server.Settings.Headers.DefaultHeaders.Keys)
                        {
                            Logger.DebugFormat("DEF HEADERS: Key:\"{0}\", Value:\"{1}\"", k, _Server.Settings.Headers.DefaultHeaders[k]);
                        }
                    }
                }

                // The page always reports success; it is sent before the state check in
                // UPSOLT_Route, so a callback that is later ignored still shows this text.
                html = GenerateResponseHTML(
                    "Authorization Successful",
                    "Authorization information has been submitted to the Clippership application."
                    + "<br><br>You may now close this window.",
                    "");

                // Sent without awaiting, because this method runs on a plain thread; the loop
                // below polls the task instead.
                var sendtask = rsp.Send(html);  // Async

                var start_time = DateTime.Now;

                // Wait for the send task or bail...
                while (sendtask.IsCompleted == false)
                {
                    // Gives up after 20 seconds. Each pass yields, sleeps 200 ms and then waits up
                    // to 800 ms, so one pass takes about a second and the limit is about 20
                    // passes.
                    if (DateTime.Now.Subtract(start_time).TotalSeconds > 20)
                    {
                        break;
                    }

                    Thread.Yield();
                    Thread.Sleep(200);

                    // Leaves early as soon as the send finishes within the 800 ms wait.
                    if (sendtask.Wait(800))
                    {
                        break;
                    }
                }

                // Reading Result blocks until the send ends, even when the loop stopped at the
                // 20-second limit.
                if (!sendtask.Result)
                {
                    _Server.Events.Logger?.Invoke("UPSOLT Browser Response failed to send.");
                    Logger.Debug("UPSOLT Browser Response failed to send.");
                }
                else
                {
                    _Server.Events.Logger?.Invoke("UPSOLT Browser Response Sent.");
                    Logger.Debug("UPSOLT Browser Response Sent.");
                }

                // A pause after sending; UPSOLT_Route waits one second and then aborts this thread
                // if it is still alive.
                Thread.Sleep(1000);
                Logger.Debug("UPSOLT_Route_Response complete.");
            }
            catch(ThreadAbortException)
            {
                Logger.Warn("UPSOLT_Route_Response() aborted operation.");
            }
            catch(Exception e)
            {
                Logger.ErrorEx("UPSOLT_Route_Response Exception:", e);
            }
        }

        private static Dictionary<string, string> UrlToArray(HttpRequestBase.UrlDetails url)
        {
            Dictionary<string, string> _RetVal = new Dictionary<string, string>();

            // The search is case-sensitive and takes the first occurrence, so a path in another
            // case finds nothing.
            int i = url.Full.IndexOf("upsolt?");

            if (i > 0)
            {
                // Seven is the length of "upsolt?", so parsing starts with the first character
                // after the question mark.
                i = i + 7;
                string[] args = url.Full.Substring(i).Split('&');

                if (args.Count() > 0)
                {
                    foreach (var _a in args)
                    {
                        // A pair without '=' is skipped. A value containing '=' is cut at it, so
                        // "a=b=c" stores a=b.
                        var a = _a.Split('=');

                        if (a.Count() > 1)
                        {
                            // A key that appears twice throws ArgumentException from
                            // Dictionary.Add, and the exception passes to the caller.
                            _RetVal.Add(a[0], a[1]);
                        }
                    }
                }
            }

            return _RetVal;
        }

        #endregion // webserver callback routes

        /// <summary>
        /// Sends all Watson server log lines to the debug log with an "HTTP: " prefix.
        /// </summary>
        private void WatsonLogHandler(string s)
        {
            Logger.Debug("HTTP: " + s);
        }

        /// <summary>
        /// Applies the logger's current debug level to the running server's settings; called before
        /// each Start.
        /// </summary>
        private void WatsonUpdateDebugLogging()
        {
            WatsonUpdateDebugLogging(this._Server.Settings);
        }

        /// <summary>
        /// Watson's request and response debugging is on exactly when the logger's debug level is
        /// on, and is switched off again when it is not.
        /// </summary>
        private void WatsonUpdateDebugLogging(WebserverSettings settings)
        {
            if (Logger.IsDebugEnabled())
            {
                settings.Debug.Requests = true;
                settings.Debug.Responses = true;
                Logger.Debug("WatsonUpdateDebugLogging(): Watson debugging enabled.");
            }
            else
            {
                settings.Debug.Requests = false;
                settings.Debug.Responses = false;
                Logger.Debug("WatsonUpdateDebugLogging(): Watson debugging disabled.");
            }
        }

        /// <summary>
        /// Checks the server's default header names for HTTP token separators and for characters
        /// outside printable ASCII. With fixerrors, bad characters become '_' and the default
        /// header set is rebuilt; without it, the method only returns false. A header that is
        /// already valid is copied unchanged.
        /// </summary>
        private bool PreCheckHeaders(bool fixerrors = false)
        {
            // These are the separators and whitespace that cannot appear in an HTTP header name,
            // for example "X Id" fails because of the space.
            char[] illegal_values =
            [
                '(', ')', '<', '>', '@', ',', ';', ':', '\\', '"', '\'', '/', '[', ']', '?', '=', '{', '}', ' ', '\t', '\r', '\n'
            ];

            bool retval = true;
            bool altered = false;

            Dictionary<string, string> fixedheaders = [];

            if (_Server.Settings.Headers.DefaultHeaders.Keys.Count > 0)
            {
                foreach (string k in _Server.Settings.Headers.DefaultHeaders.Keys)
                {
                    // Separator check first; the printable-ASCII check below runs only on keys
                    // that passed it.
                    int i = k.IndexOfAny(illegal_values);

                    if (i != -1)
                    {
                        Logger.Error("PreCheckHeaders: Default Header Key \"" + k + "\" has invalid characters.");

                        if (fixerrors == true)
                        {
                            string _k = k;
                            string _v = _Server.Settings.Headers.DefaultHeaders[k];

                            // Every separator is replaced, so "X Id:v" becomes "X_Id_v". If the
                            // fixed name equals another key already added, Dictionary.Add throws
                            // ArgumentException.
                            _k = _k.ReplaceAllOccurances(illegal_values, GoodChar: '_');

                            Logger.Debug("Header Was: \"" + k + "\", Now: \"" + _k + "\"");
                            fixedheaders.Add(_k, _v);
                            altered = true;
                        }
                        else
                        {
                            Logger.Debug("Header Was/Now: \"" + k + "\" (Do not fix)");
                            fixedheaders.Add(k, _Server.Settings.Headers.DefaultHeaders[k]);
                            retval = false;
                        }
                    }
                    else
                    {
                        bool valid = true;

                        for (int j = 0; j < k.Length; j++)
                        {
                            // Allows only codes 32 to 126, so control characters and any non-ASCII
                            // letter fail, for example 'é'.
                            if (k[j] < 32 || k[j] > 126)
                            {
                                Logger.Error("PreCheckHeaders: Default Header Key \"" + k + "\" has non-ASCII characters.");
                                valid = false;
                                break;
                            }
                        }

                        if (valid == false)
                        {
                            if (fixerrors == true)
                            {
                                string _k = k;
                                string _v = _Server.Settings.Headers.DefaultHeaders[k];

                                _k = _k.ReplaceAllNonASCII('_');

                                Logger.Debug("Header Was: \"" + k + "\", Now: \"" + _k + "\"");
                                fixedheaders.Add(_k, _v);
                                altered = true;
                            }
                            else
                            {
                                Logger.Debug("Header Was/Now: \"" + k + "\" (Do not fix)");
                                fixedheaders.Add(k, _Server.Settings.Headers.DefaultHeaders[k]);
                                retval = false;
                            }
                        }
                        else
                        {
                            Logger.Debug("Header Was/Now: \"" + k + "\"");
                            fixedheaders.Add(k, _Server.Settings.Headers.DefaultHeaders[k]);
                        }
                    }
                }

                // The default headers are replaced only when a name was changed; otherwise they
                // are left as they were.
                if (altered)
                {
                    _Server.Settings.Headers.DefaultHeaders.Clear();

                    foreach (KeyValuePair<string, string> h in fixedheaders)
                    {
                        _Server.Settings.Headers.DefaultHeaders.Add(h.Key, h.Value);
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Frees up resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Guards against running cleanup twice, whether Dispose comes first or the finalizer
            // does.
            if (!_IsDisposed)
            {
                if (disposing)
                {
                    Logger.Debug("UPSLib.UPSOAuthProvider.Dispose()");

                    // Singletons
                    _Server?.Dispose();
                }

                base.Dispose(disposing);

                // Clearing the flag makes later token requests throw NotInitializedException, and
                // Initialize would build a new server if it were called again.
                _Initialized = false;

                _IsDisposed = true;
            }
        }
    }
}
