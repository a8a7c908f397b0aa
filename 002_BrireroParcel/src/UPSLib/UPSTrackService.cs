/*
 * Exposes UPS package tracking to COM clients: the caller sets properties such as TrackingNumber
 * and AccessToken, calls RequestTracking, and then reads the stored reply through
 * GetShipmentDetails, GetPackageDetails, GetActivityDetails, FindPackageByTrackNum or the HTML
 * report methods. RequestTracking checks its input and resets per-request state. It then builds
 * the header through InitializeRequest, which also picks the endpoint and sets the token on the
 * shared TrackService proxy, sends the request, and hands the reply to ParseResponse, which
 * records the response code and alerts and sets the result. The readers all work on the first
 * shipment of the last stored TrackResponse. When no reply is held they return an empty string or
 * -1 with an error set. The detail methods return flat key=value pairs joined by the § character,
 * while TrackingToHTML renders the same data as one self-contained HTML page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Net;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Xml.Serialization;
using Brirero.Parcel.UPSLib.COM;
using Brirero.Parcel.UPSLib.TrackWebReference;
using Brirero.Parcel.UPSLib.Properties;


namespace Brirero.Parcel.UPSLib
{
    /// <summary>
    /// COM Method: IUPSTrackService.RequestTracking
    /// COM ProgID: UPSLib.UPSTrackService
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("C6C2EB5F-F2B8-4BC0-8654-A4ED9DA1F94D")]
    [ComVisible(true)]
    [ProgId("UPSLib.UPSTrackService")]
    public class UPSTrackService : ExtensionLibBase, IUPSTrackService
    {
        // URLs for UPS Tracking Endpoints
        private const string TEST_URL = "https://wwwcie.ups.com/api/webservices/Track";
        /// <summary>
        /// InitializeRequest uses the production address when the test flag is false; when it is
        /// true, the test address is first passed through Utils.ApplyTestHost and the result is
        /// used.
        /// </summary>
        private const string PRODUCTION_URL = "https://onlinetools.ups.com/api/webservices/Track";

        /// <summary>
        /// Proxy created once in the constructor and reused for every request. InitializeRequest
        /// rewrites its Url and Token before each call, and Dispose releases it. It stays null if
        /// its construction threw.
        /// </summary>
        private TrackService trackService;
        /// <summary>
        /// Last request and reply. Reset clears both, and every reader method checks
        /// TrackingResponse for null before touching Shipment[0].
        /// </summary>
        private TrackRequest TrackingRequest;
        private TrackResponse TrackingResponse;

        private string _CustomerContext = string.Empty;
        private string _AdditionalProductDetails = string.Empty;
        private string _AccountUsername = string.Empty;
        private string _AccountPassword = string.Empty;
        private string _AccountAccessLicenseNumber = string.Empty;
        private string _AccessToken = string.Empty;
        private string _TrackingNumber = string.Empty;
        private bool _AutoGenerateHTML = true;
        private string _LogoFile = string.Empty;
        private bool _EmbedLogo = true;
        /// <summary>
        /// Empty until a reply is parsed, "-1" when the reply carried no status, otherwise the
        /// status code string as returned, with only "1" treated as success.
        /// </summary>
        private string _ResponseCode = string.Empty;
        private string _HTMLReport = string.Empty;
        /// <summary>
        /// Set by InitializeRequest to the caller's CustomerContext when one is given, otherwise to
        /// the generated transaction ID. ParseResponse and the public TrackingToHTML overload read
        /// it.
        /// </summary>
        private string _LastTransactionID = string.Empty;
        /// <summary>
        /// Both values appear as CID and CV in the customer context sent with each request and in
        /// the transaction log line; the constructor sets each to "0000".
        /// </summary>
        private string _CertProductID = string.Empty;
        private string _CertProductVersion = string.Empty;

        /// <summary>Standard constructor for the UPSTrackService class. Initializes the object and performs basic setup.</summary>
        public UPSTrackService()
        {
            // These defaults are set before Reset, which does not touch them. A false test flag
            // makes InitializeRequest choose the production endpoint.
            this._TestFlag = false;
            this._AutoGenerateHTML = true;
            this._LogoFile = string.Empty;
            this._EmbedLogo = true;
            this._CertProductID = "0000";
            this._CertProductVersion = "0000";

            // Clears per-request state here and in the base class, so a new object starts with no
            // response, no response code and no transaction ID.
            this.Reset();

            // Force the use of TLS 1.2/1.3
            try
            {
                // SecurityProtocol is a process-wide static setting, so this applies to every
                // ServicePointManager-based connection in the application domain, not only to this
                // proxy.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                // If this constructor throws, trackService stays null. The catch blocks below
                // record the failure through SetError and SetResult instead of rethrowing, so a
                // caller must read the result code after creating the object.
                this.trackService = new TrackService();
                // Lets the proxy follow HTTP redirects returned by the endpoint instead of failing
                // on them.
                this.trackService.AllowAutoRedirect = true;
            }
            catch (SoapException se)
            {
                Console.WriteLine("");
                Console.WriteLine("---------Tracking Web Service returns error----------------");
                Console.WriteLine("---------\"Hard\" is user error \"Transient\" is system error----------------");
                Console.WriteLine("SoapException Message= " + se.Message);
                Console.WriteLine("");
                Console.WriteLine("SoapException Category:Code:Message= " + se.Detail.LastChild.InnerText);
                Console.WriteLine("");
                Console.WriteLine("SoapException XML String for all= " + se.Detail.LastChild.OuterXml);
                Console.WriteLine("");
                Console.WriteLine("SoapException StackTrace= " + se.StackTrace);
                Console.WriteLine("-------------------------");
                Console.WriteLine("");

                // The result combines the Error flag with a category flag: WebService here,
                // Network and InternalException in the blocks below.
                SetError("The UPS Web Service has returned the following error", se);
                this.SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.WebService, "Failed to create UPSTrackService.");
            }
            catch (CommunicationException ce)
            {
                Console.WriteLine("");
                Console.WriteLine("--------------------");
                Console.WriteLine("CommunicationException= " + ce.Message);
                Console.WriteLine("CommunicationException-StackTrace= " + ce.StackTrace);
                Console.WriteLine("-------------------------");
                Console.WriteLine("");
                // Communication failures are both logged through Logger and stored as the object's
                // error, so they are visible to the log and to the COM caller.
                Logger.ErrorEx("A general exception has occurred in UPSLib.UPSTrackService", ce);
                SetError("An internal error has occurred in UPSLib.UPSTrackService", ce);
                this.SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.Network, "Failed to create UPSTrackService.");
            }
            catch (Exception ex)
            {
                // Any other exception during setup falls here and is reported with the
                // InternalException category.
                Logger.ErrorEx("A general exception has occurred in UPSLib.UPSTrackService", ex);
                SetError("An internal error has occurred in UPSLib.UPSTrackService", ex);
                this.SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.InternalException, "Failed to create UPSTrackService.");
            }
        }

        /// <summary>
        /// Resets all object instance data.
        /// </summary>
        public override void Reset()
        {
            // Only request-scoped data is cleared: credentials, tracking number, logo settings and
            // the last HTML report keep their values.
            this.TrackingRequest = null;
            this.TrackingResponse = null;
            this._ResultString = string.Empty;
            _ResponseCode = string.Empty; //no response received
            _LastTransactionID = string.Empty;

            // The base reset runs after the local fields are cleared, so any state it resets in
            // ExtensionLibBase is also fresh for the next request.
            base.Reset();
        }

        /// <summary>Provides accessor for the COM property IUPSTrackService.ResultCode.</summary>
        uint IUPSTrackService.ResultCode
        {
            // Exposes the base class result code to COM as an unsigned value; the flag combination
            // set by SetResult is cast unchanged.
            get { return (uint)_ResultCode; }
        }

        /// <summary>Parameter definition for the COM property IUPSTrackService.CustomerContext.</summary>
        public string CustomerContext
        {
            get { return this._CustomerContext; }
            set
            {
                // Trimmed on assignment. When non-empty, it becomes the trailing part of the
                // customer context sent to the service and also the LastTransactionID.
                this._CustomerContext = value.Trim();
            }
        }

        /// <summary>Parameter definition for the COM property IUPSTrackService.CertProductID.</summary>
        public string CertProductID
        {
            get { return this._CertProductID; }
            set
            {
                // Trimmed on assignment; the value is reported as CID in each request's customer
                // context.
                this._CertProductID = value.Trim();
            }
        }

        /// <summary>Parameter definition for the COM property IUPSTrackService.CertProductVersion.</summary>
        public string CertProductVersion
        {
            get { return this._CertProductVersion; }
            set
            {
                // Trimmed on assignment; the value is reported as CV in each request's customer
                // context.
                this._CertProductVersion = value.Trim();
            }
        }

        /// <summary>Parameter definition for the COM property IUPSTrackService.AccessToken.</summary>
        public string AccessToken
        {
            get { return this._AccessToken; }
            set
            {
                // Trimmed on assignment. InitializeRequest copies this value into the proxy's
                // Token on every request, so a change here takes effect on the next
                // RequestTracking.
                this._AccessToken = value.Trim();
                // When a token is present, only a fixed mask is logged, so the token text never
                // reaches the debug log.
                Logger.Debug("AccessToken=" + (this._AccessToken.Length > 0 ? "********" : string.Empty));
            }
        }

        /// <summary>Parameter definition for the COM property IUPSTrackService.TrackingNumber.</summary>
        public string TrackingNumber
        {
            get { return this._TrackingNumber; }
            set
            {
                // Trimming keeps stray spaces out of the request. A number made only of spaces
                // becomes empty and is then rejected by RequestTracking.
                this._TrackingNumber = value.Trim();
                Logger.Debug("TrackingNumber=" + this._TrackingNumber);
            }
        }

        /// <summary>Parameter definition for the COM property IUPSTrackService.LogoFile.</summary>
        public string LogoFile
        {
            get { return this._LogoFile; }
            // Stored as given, without trimming. TrackingToHTML either base64-embeds this file or
            // links to it, depending on EmbedLogo.
            set { this._LogoFile = value; }
        }

        /// <summary>Parameter definition for the COM property IUPSTrackService.EmbedLogo.</summary>
        public bool EmbedLogo
        {
            get { return this._EmbedLogo; }
            set { this._EmbedLogo = value; }
        }

        /// <summary>Parameter definition for the COM property IUPSTrackService.AutoGenerateHTML.</summary>
        public bool AutoGenerateHTML
        {
            get { return this._AutoGenerateHTML; }
            // When true, RequestTracking builds HTMLReport right after a successful reply; when
            // false, the report is only built on demand.
            set { this._AutoGenerateHTML = value; }
        }

        /// <summary>Parameter definition for the COM property IUPSTrackService.AdditionalProductDetails.</summary>
        public string AdditionalProductDetails
        {
            get { return this._AdditionalProductDetails; }
            // Inserted HTML-encoded into the report's leading comment and footer; an empty value
            // leaves the footer without the extra part.
            set { this._AdditionalProductDetails = value; }
        }

        /// <summary>Provides readonly accessor for the COM property IUPSTrackService.HTMLReport.</summary>
        public string HTMLReport
        {
            // Assigned only by RequestTracking when AutoGenerateHTML is true. Reset does not clear
            // it, so after a failed request it still holds the previous report.
            get { return _HTMLReport; }
        }

        /// <summary>Provides readonly accessor for the COM property IUPSTrackService.ResponsePackageCount.</summary>
        public int ResponsePackageCount
        {
            get
            {
                // -1 means either no stored reply or a first shipment without a package list.
                // Otherwise this is the package count of the first shipment only.
                if (TrackingResponse != null)
                {
                    if (TrackingResponse.Shipment.ElementAt(0).Package != null)
                        return TrackingResponse.Shipment.ElementAt(0).Package.Count();
                    else
                        return -1;
                }
                else
                    return -1;
            }
        }

        /// <summary>
        /// Provides readonly accessor for the IUPSTrackService.LastTransactionID COM property.
        /// </summary>
        public string LastTransactionID
        {
            // Reflects the ID chosen by InitializeRequest for the most recent request; it is empty
            // after Reset until the next request is built.
            get { return _LastTransactionID; }
        }

        /// <summary>Provides all functionality to request tracking information from UPS. HTTP WebRequest
        /// to access UPS web server for Track Request.</summary>
        public bool RequestTracking()
        {//Host name: onlinetools.ups.com
            // Starts false and becomes true only when ParseResponse accepts the reply.
            bool RetVal;

            // Every call is marked in the transaction log before validation, so rejected calls
            // also leave a trace.
            _TransLog.Info("UPSLib.UPSTrackService.RequestTracking");

            // Check for required parameter
            if (string.IsNullOrEmpty(_TrackingNumber))
            {
                // This check runs before Reset, so a call without a tracking number keeps the
                // previous response, transaction ID and report readable.
                SetError("An internal error has occurred in UPSLib.UPSTrackService.RequestTracking: Tracking Number is required.");
                this.SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.InvalidData, "Failed to retrieve UPS Tracking results.");
                _TransLog.Error("An internal error has occurred in UPSLib.UPSTrackService.RequestTracking: Tracking Number is required.");
                return false;
            }

            // Reset discards the previous request, reply, response code and transaction ID, so the
            // reader methods never mix an old reply with a failed new attempt.
            RetVal = false;
            this.Reset();

            RequestType request;
            string TransactionID;

            // Initialize the request structure
            this.InitializeRequest(out request, out TransactionID);

            // Create the request container for the track method
            TrackingRequest = new TrackRequest();
            // InitializeRequest must already have run: besides building this header, it set the
            // endpoint URL and the token on the proxy that ProcessTrack uses below.
            TrackingRequest.Request = request;

            // Enter the tracking number
            TrackingRequest.InquiryNumber = _TrackingNumber;
            // The tracking number is logged in clear text, unlike the access token.
            _TransLog.Info("Tracking Number: " + _TrackingNumber);

            // Submit the request to the web service
            _TransLog.InfoFormat("Connecting to UPS Online Tools Web Services ({0})...", trackService.Url);
            try
            {
                // Any exception aborts the request. TrackingResponse then stays null from Reset,
                // so later reader calls report that no response is held.
                TrackingResponse = trackService.ProcessTrack(TrackingRequest);
            }
            catch (Exception e)
            {
                // The shared handler gets the operation name, a message and this object, and runs
                // before the result category is chosen below.
                UPSWebServiceFunctions.HandleWSException("Track",
                    "Exception thrown during UPS Online Tools TrackService request:",
                    this, e);

                // The category is chosen by the exact runtime type name. A type derived from
                // SoapException or CommunicationException therefore takes the default branch and
                // gets only the Error flag.
                switch (e.GetType().ToString())
                {
                    case "System.Web.Services.Protocols.SoapException":
                        this.SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.WebService, "Failed to retrieve tracking results.");
                        break;

                    case "System.ServiceModel.CommunicationException":
                        this.SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.Network, "Failed to retrieve tracking results.");
                        break;

                    default:
                        this.SetResult(ExtensionLibResultCode.Error, "Failed to retrieve tracking results.");
                        break;
                }

                return false;
            }

            // Check the response
            if (TrackingResponse != null)
            {
                // ParseResponse stores the response code, forwards alerts and returns true only
                // when the status code is exactly "1". It also sets the result in both cases.
                RetVal = ParseResponse("TrackResponse", TrackingResponse);

            }
            else
            {
                // A null reply without an exception is treated as invalid data rather than a web
                // service error.
                Logger.Error("TrackingResponse is null.");
                SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.InvalidData, "Failed to retrieve tracking results.");
                RetVal = false;
            }

            if (RetVal)
            {
                // Repeats the status check that ParseResponse applied before returning true.
                if (TrackingResponse.Response.ResponseStatus.Code == "1")
                {//successful response
                    // Replaces the per-transaction success message that ParseResponse set with a
                    // shorter one.
                    SetResult(ExtensionLibResultCode.Success, "Successfully retrieved tracking results.");

                    // If desired, generate an HTML tracking file (handled internally)
                    if (_AutoGenerateHTML == true)
                        _HTMLReport = TrackingToHTML(TrackingResponse, _LogoFile, TransactionID);

                    // True is returned only on this path, after the result is set and the optional
                    // report is built.
                    return true;

                }//if (TrackingResponse.Response.ResponseStatus.Code == "1")
                else if (TrackingResponse.Response.ResponseStatus.Code != "1")
                {
                    SetError("Request Response Code indicates a failure.");
                    _TransLog.Error("Request Response Code indicates a failure.");
                }

                // Marks the failure as a web service error with a fixed message, and also writes
                // that message directly into the result string.
                SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.WebService, "Failed to retrieve UPS Tracking results.");
                _ResultString = "Failed to retrieve UPS Tracking results.";

            }//if(RetVal == true)

            // Reached when the reply was null or ParseResponse returned false. The result set by
            // that step stays in place for the caller to read.
            return false;
        }

        /// <summary>
        /// Retrieves the shipment summary details for the last successfuly completed tracking request.
        /// </summary>
        public string GetShipmentDetails()
        {
            // Collects name/value pairs that are joined into one §-separated string at the end.
            // Each key is added once, as Dictionary.Add requires, and pairs are not sorted, so
            // callers should split on § and then on the first =.
            Dictionary<string, string> shipmentData = new Dictionary<string,string>();
            AddressType shipFromAddress = null;
            AddressType shipToAddress = null;

            // Clears any earlier error, so an error present after this call belongs to it.
            this.ClearError();

            if (TrackingResponse == null)
            {
                SetError("An internal error has occurred in UPSLib.UPSTrackService.GetShipmentDetails: TrackingResponse is null. ");
                return string.Empty;
            }

            try
            {
                // First() throws when no address carries type code "01". The catch turns that, or
                // a missing address list, into a null ship-from address, and all ShipFrom keys are
                // then omitted.
                shipFromAddress = TrackingResponse.Shipment[0].ShipmentAddress.Where(addr => addr.Type.Code == "01").First().Address;
            }
            catch
            {
                shipFromAddress = null;
            }

            try
            {
                // The entry with type code "02" is taken as the ship-to address; the same fallback
                // to null drops every ShipTo key.
                shipToAddress = TrackingResponse.Shipment[0].ShipmentAddress.Where(addr => addr.Type.Code == "02").First().Address;
            }
            catch
            {
                shipToAddress = null;
            }

            if ((shipFromAddress != null) && (shipFromAddress.AddressLine != null))
            {
                // The count key tells a caller how many numbered keys follow: two lines yield
                // ShipFromAddressLineCount=2, ShipFromAddress1 and ShipFromAddress2.
                shipmentData.Add("ShipFromAddressLineCount", shipFromAddress.AddressLine.Count().ToString());
                for (int n = 0; n <= shipFromAddress.AddressLine.Count() - 1; n++)
                {
                    shipmentData.Add("ShipFromAddress" + (n + 1).ToString(), shipFromAddress.AddressLine[n] ?? string.Empty);
                }
                // Null fields become empty strings, so every ShipFrom key is present whenever the
                // address and its line list exist.
                shipmentData.Add("ShipFromCity", shipFromAddress.City ?? string.Empty);
                shipmentData.Add("ShipFromStateProvinceCode", shipFromAddress.StateProvinceCode ?? string.Empty);
                shipmentData.Add("ShipFromPostalCode", shipFromAddress.PostalCode ?? string.Empty);
                shipmentData.Add("ShipFromCountryCode", shipFromAddress.CountryCode ?? string.Empty);
            }

            if ((shipToAddress != null) && (shipToAddress.AddressLine != null))
            {
                // Same layout as the ship-from block, with ShipTo prefixes and one-based line
                // numbers.
                shipmentData.Add("ShipToAddressLineCount", shipToAddress.AddressLine.Count().ToString());
                for (int n = 0; n <= shipToAddress.AddressLine.Count() - 1; n++)
                {
                    shipmentData.Add("ShipToAddress" + (n + 1).ToString(), shipToAddress.AddressLine[n] ?? string.Empty);
                }
                shipmentData.Add("ShipToCity", shipToAddress.City ?? string.Empty);
                shipmentData.Add("ShipToStateProvinceCode", shipToAddress.StateProvinceCode ?? string.Empty);
                shipmentData.Add("ShipToPostalCode", shipToAddress.PostalCode ?? string.Empty);
                shipmentData.Add("ShipToCountryCode", shipToAddress.CountryCode ?? string.Empty);
            }

            // These pairs are added unconditionally, so the dictionary is never empty and the
            // Aggregate call below always has at least one element.
            shipmentData.Add("ShipperNumber", TrackingResponse.Shipment[0].ShipperNumber ?? string.Empty);
            shipmentData.Add("ShipmentID", TrackingResponse.Shipment[0].InquiryNumber.Value ?? string.Empty);

            // Weight keys are added only when the shipment carries a weight element.
            if (TrackingResponse.Shipment[0].ShipmentWeight != null)
            {
                shipmentData.Add("ShipmentWeight", TrackingResponse.Shipment[0].ShipmentWeight.Weight ?? string.Empty);
                shipmentData.Add("ShipmentWeightUOM", TrackingResponse.Shipment[0].ShipmentWeight.UnitOfMeasurement.Code ?? string.Empty);
            }

            // Only the first reference number is reported, even when the reply lists several.
            if (TrackingResponse.Shipment[0].ReferenceNumber != null)
                shipmentData.Add("Reference", TrackingResponse.Shipment[0].ReferenceNumber[0].Value);

            shipmentData.Add("Service", TrackingResponse.Shipment[0].Service.Description ?? string.Empty);

            // Each pair becomes key=value and the pairs are joined with §. A shipment with no
            // addresses, weight or reference yields three pairs such as ShipperNumber=X,
            // ShipmentID=Y and Service=Z.
            return shipmentData.Select(x => x.Key + "=" + x.Value).Aggregate((s1, s2) => s1 + "§" + s2);
        }

        /// <summary>
        /// Returns the 0-base index of a package in the last retrieved tracking event.
        /// This value will correspond to a package index used in the GetPackageDetails and GetActivityDetails methods.
        /// </summary>
        /// <param name="TrackingNumber">The tracking number of the package to find.</param>
        /// <returns>The 0-base index of the specified package in the last retrieved tracking event.</returns>
        public int FindPackageByTrackNum(string TrackingNumber)
        {
            // -1 is also returned for no match, so an error is set only in this case, to tell the
            // two apart.
            if (TrackingResponse == null)
            {
                SetError("An internal error has occurred in UPSLib.UPSTrackService.FindPackageByTrackNum: TrackingResponse is null. ");
                return -1;
            }

            if (TrackingResponse.Shipment[0].Package != null)
            {
                // Null input is treated as empty, and surrounding spaces are trimmed before
                // comparing.
                string trackNum = (TrackingNumber ?? string.Empty).Trim();

                for (int pkgIndex = 0; pkgIndex <= TrackingResponse.Shipment[0].Package.Count() - 1; pkgIndex++)
                {
                    // The comparison ignores case. The first matching index wins, so when
                    // duplicates exist the lower index is returned.
                    if (string.Compare(TrackingResponse.Shipment[0].Package[pkgIndex].TrackingNumber, trackNum, true) == 0)
                    {
                        return pkgIndex;
                    }
                }
            }
            // Also covers a first shipment that has no package list at all.
            return -1;
        }

        /// <summary>
        /// Retrieves the package details for the last successfuly completed tracking request.
        /// </summary>
        public string GetPackageDetails(int PackageIndex)
        {
            // Pairs are joined into a §-separated key=value string at the end; each key is added
            // once.
            Dictionary<string, string> packageData = new Dictionary<string, string>();
            DateTime deliveryDate = DateTime.MinValue;
            DateTime deliveryTime = DateTime.MinValue;
            AddressType shipToAddress = null;
            ActivityType deliveryEvent = null;

            // Clears any earlier error, so an error present after this call belongs to it.
            this.ClearError();

            if (TrackingResponse == null)
            {
                SetError("An internal error has occurred in UPSLib.UPSTrackService.GetPackageDetails: TrackingResponse is null. ");
                return string.Empty;
            }

            // Guards Package[PackageIndex] below; an empty string with an error set signals the
            // missing list.
            if (TrackingResponse.Shipment[0].Package == null)
            {
                SetError("An internal error has occurred in UPSLib.UPSTrackService.GetPackageDetails: TrackingResponse contains no packages.");
                return string.Empty;
            }

            // Valid indices run from 0 to Count-1: with 3 packages, 0 to 2 pass and 3 or -1 are
            // rejected.
            if ((PackageIndex < 0) || (PackageIndex > TrackingResponse.Shipment[0].Package.Count() - 1))
            {
                SetError("An internal error has occurred in UPSLib.UPSTrackService.GetPackageDetails: Requested PackageIndex is out of bounds.");
                return string.Empty;
            }

            try
            {
                // The ship-to address is needed only for the DeliveredTo key; on any lookup
                // failure it is null and that key is skipped.
                shipToAddress = TrackingResponse.Shipment[0].ShipmentAddress.Where(addr => addr.Type.Code == "02").First().Address;
            }
            catch
            {
                shipToAddress = null;
            }

            // Add package summary data
            packageData.Add("PackageWeightValue", TrackingResponse.Shipment[0].Package[PackageIndex].PackageWeight.Weight);
            // PickupDate is passed through in the format the service returned, unlike DeliveryDate
            // below, which is parsed and reformatted.
            packageData.Add("PackageWeightUOM", TrackingResponse.Shipment[0].Package[PackageIndex].PackageWeight.UnitOfMeasurement.Code);
            packageData.Add("ServiceDescription", TrackingResponse.Shipment[0].Service.Description);
            packageData.Add("PickupDate", TrackingResponse.Shipment[0].PickupDate);

            if (TrackingResponse.Shipment[0].Package[PackageIndex].Activity != null)
            {
                // Add status data for the most recent event
                packageData.Add("ActivityCount", TrackingResponse.Shipment[0].Package[PackageIndex].Activity.Count().ToString());
                // Activity[0] is taken as the most recent event, matching how the HTML report
                // fills its Latest Activity column.
                packageData.Add("LastActivityStatusCode", TrackingResponse.Shipment[0].Package[PackageIndex].Activity[0].Status.Code);
                packageData.Add("LastActivityStatusDesc", TrackingResponse.Shipment[0].Package[PackageIndex].Activity[0].Status.Description);
                packageData.Add("LastActivityStatusType", TrackingResponse.Shipment[0].Package[PackageIndex].Activity[0].Status.Type);

                // Delivery keys are added only when some activity has status type "D". The
                // activity list is non-null here, which IsPackageDelivered relies on.
                if (IsPackageDelivered(TrackingResponse.Shipment[0].Package[PackageIndex], out deliveryEvent))
                {
                    deliveryDate = DateTime.MinValue;
                    deliveryTime = DateTime.MinValue;

                    // A null format provider means the current culture. On a parse failure the out
                    // value is DateTime.MinValue, and that value is formatted instead of being
                    // omitted.
                    DateTime.TryParseExact(deliveryEvent.Date, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out deliveryDate);
                    // The time is parsed on its own and only its time part is shown: "143005"
                    // becomes 2:30 PM under an en-US culture.
                    DateTime.TryParseExact(deliveryEvent.Time, "HHmmss", null, System.Globalization.DateTimeStyles.None, out deliveryTime);

                    packageData.Add("DeliveryDate", deliveryDate.ToShortDateString());
                    packageData.Add("DeliveryTime", deliveryTime.ToShortTimeString());

                    if ((shipToAddress != null) && (shipToAddress.AddressLine != null))
                    {
                        // Only the first address line of the ship-to address is reported.
                        packageData.Add("DeliveredTo", shipToAddress.AddressLine[0]);
                    }

                    // Signer name and location description are each added only when present, so
                    // these keys may be missing from a delivered package.
                    if (deliveryEvent.ActivityLocation != null)
                    {
                        if (deliveryEvent.ActivityLocation.SignedForByName != null)
                        {
                            packageData.Add("SignedForByName", deliveryEvent.ActivityLocation.SignedForByName);
                        }

                        if (deliveryEvent.ActivityLocation.Description != null)
                        {
                            packageData.Add("LocationDescription", deliveryEvent.ActivityLocation.Description);
                        }
                    }

                }//if (IsPackageDelivered(TrackingResponse.Shipment[0].Package[PackageIndex], out deliveryEvent))
            }//if (TrackingResponse.Shipment[0].Package[PackageIndex].Activity != null)

            // Always has at least the weight, service and pickup keys, so Aggregate never runs on
            // an empty sequence.
            return packageData.Select(x => x.Key + "=" + x.Value).Aggregate((s1, s2) => s1 + "§" + s2);

        }

        /// <summary>
        /// Retrieves the activity detail for the last successfuly completed tracking request.
        /// </summary>
        public string GetActivityDetails(int PackageIndex, int ActivityIndex)
        {
            // Pairs are joined into a §-separated key=value string at the end; each key is added
            // once.
            Dictionary<string, string> activityData = new Dictionary<string,string>();
            DateTime eventDate = DateTime.MinValue;
            DateTime eventTime = DateTime.MinValue;
            ActivityType trackingEvent = null;

            // Clears any earlier error, so an error present after this call belongs to it.
            this.ClearError();

            if (TrackingResponse == null)
            {
                SetError("An internal error has occurred in UPSLib.UPSTrackService.GetActivityDetails: TrackingResponse is null.");
                return string.Empty;
            }

            // Guards the package lookup below; an empty string with an error set signals the
            // missing list.
            if (TrackingResponse.Shipment[0].Package == null)
            {
                SetError("An internal error has occurred in UPSLib.UPSTrackService.GetActivityDetails: TrackingResponse contains no packages.");
                return string.Empty;
            }

            if ((PackageIndex < 0) || (PackageIndex > TrackingResponse.Shipment[0].Package.Count() - 1))
            {
                SetError("An internal error has occurred in UPSLib.UPSTrackService.GetActivityDetails: Requested PackageIndex is out of bounds.");
                return string.Empty;
            }

            // A null activity list counts as zero entries, which makes the upper bound -1 and
            // rejects every index. With 3 activities the valid range is 0 to 2.
            if ((ActivityIndex < 0) || (ActivityIndex > (TrackingResponse.Shipment[0].Package[PackageIndex].Activity?.Count() ?? 0) - 1))
            {
                SetError("An internal error has occurred in UPSLib.UPSTrackService.GetActivityDetails: Requested ActivityIndex is out of bounds.");
                return string.Empty;
            }

            try
            {
                // The bounds checks above already cover the index; the catch turns any remaining
                // failure into an error and an empty result.
                trackingEvent = TrackingResponse.Shipment[0].Package[PackageIndex].Activity[ActivityIndex];
            }
            catch (Exception ex)
            {
                SetError("An internal exception has occurred in UPSLib.UPSTrackService.GetActivityDetails: No activity information found for package " + PackageIndex.ToString() + ", activity " + ActivityIndex.ToString() + ". " + ex.Message);
                return string.Empty;
            }

            // Add tracking event data.
            if (trackingEvent != null)
            {
                // Reset before parsing so a failed parse leaves DateTime.MinValue rather than a
                // stale value.
                eventDate = DateTime.MinValue;
                eventTime = DateTime.MinValue;

                // Parse the date and time from the event.
                DateTime.TryParseExact(trackingEvent.Date, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out eventDate);
                DateTime.TryParseExact(trackingEvent.Time, "HHmmss", null, System.Globalization.DateTimeStyles.None, out eventTime);

                // Status fields are added as returned, without mapping null to empty.
                activityData.Add("ActivityStatusType", trackingEvent.Status.Type);
                activityData.Add("ActivityStatusCode", trackingEvent.Status.Code);
                activityData.Add("ActivityStatusDesc", trackingEvent.Status.Description);

                if (trackingEvent.ActivityLocation != null)
                {
                    if (trackingEvent.ActivityLocation.Address != null)
                    {
                        if (trackingEvent.ActivityLocation.Address.AddressLine != null)
                        {
                            // The count key is followed by ActivityAddressLine1 through
                            // ActivityAddressLineN, numbered from one.
                            activityData.Add("ActivityAddressLineCount", trackingEvent.ActivityLocation.Address.AddressLine.Count().ToString());
                            for (int n = 0; n <= trackingEvent.ActivityLocation.Address.AddressLine.Count() - 1; n++)
                            {
                                activityData.Add("ActivityAddressLine" + (n + 1).ToString(), trackingEvent.ActivityLocation.Address.AddressLine[n]);
                            }
                        }

                        // City and codes are added whenever an address exists, even without
                        // address lines, with null mapped to an empty string.
                        activityData.Add("ActivityLocationCity", trackingEvent.ActivityLocation.Address.City ?? string.Empty);
                        activityData.Add("ActivityLocationStateProvinceCode", trackingEvent.ActivityLocation.Address.StateProvinceCode ?? string.Empty);
                        activityData.Add("ActivityLocationPostalCode", trackingEvent.ActivityLocation.Address.PostalCode ?? string.Empty);
                        activityData.Add("ActivityLocationCountryCode", trackingEvent.ActivityLocation.Address.CountryCode ?? string.Empty);
                    }//if (trackingEvent.ActivityLocation.Address != null)
                }//if (trackingEvent.ActivityLocation != null)

                // Date and time are always added, formatted with the current culture; unparsed
                // values show DateTime.MinValue.
                activityData.Add("ActivityDate", eventDate.ToShortDateString());
                activityData.Add("ActivityTime", eventTime.ToShortTimeString());

                // The status and date keys are always present, so the joined string is never empty
                // on this path.
                return activityData.Select(x => x.Key + "=" + x.Value).Aggregate((s1, s2) => s1 + "§" + s2);

            }//if (trackingEvent != null)
            else
            {
                // Reached only when the indexed activity slot itself is null.
                SetError("An internal error has occurred in UPSLib.UPSTrackService.GetActivityDetails: No activity information found for package " + PackageIndex.ToString() + ", activity " + ActivityIndex.ToString() + ". ");
            }

            return string.Empty;
        }

        /// <summary>
        /// Initializes the request header and body.
        /// </summary>
        /// <param name="requestType">Reference to RequestType structure to be initialized.</param>
        /// <param name="TransactionID">Reference to the server-generated transaction id.</param>
        private void InitializeRequest(out RequestType requestType, out string TransactionID)
        {
            // Suite and stamp come from shared definitions and open both the log line and the
            // customer context string.
            string productStamp = ReqExtDefines.GetProductStamp();
            string productSuite = ReqExtDefines.GetProductSuite(Resources.DefaultProductSuite);

            // A fresh ID is generated on every request, even when CustomerContext is set. In that
            // case it is used only for the report that RequestTracking builds.
            TransactionID = Utils.GetRandomHexNumber(Convert.ToInt32(10));

            _TransLog.InfoFormat("{0} ({1}) [CID: {2} CV: {3}]", productSuite, productStamp, _CertProductID, _CertProductVersion);


            // The endpoint is chosen per request from the test flag, so changing the flag between
            // calls takes effect on the next RequestTracking.
            if (this._TestFlag)
            {
                this.trackService.Url = Utils.ApplyTestHost(TEST_URL);
                _TransLog.Info("TEST MODE ENABLED. Using Customer Integration Environment server.");
            }
            else
            {
                this.trackService.Url = PRODUCTION_URL;
                _TransLog.Info("PRODUCTION MODE ENABLED.");
            }

            string CustomerContext;
            // The context sent to the service always starts with suite, stamp, CID and CV. The
            // caller's context, when set, replaces the generated ID as the trailing part and as
            // LastTransactionID. With CustomerContext "Order42" the string ends in "] Order42" and
            // LastTransactionID is "Order42".
            if (_CustomerContext.Length > 0)
            {
                CustomerContext = string.Format("{0} ({1}) [CID: {2} CV: {3}] {4}", productSuite, productStamp, this._CertProductID, this._CertProductVersion, this._CustomerContext);
                _LastTransactionID = this._CustomerContext;
            }
            else
            {
                CustomerContext = string.Format("{0} ({1}) [CID: {2} CV: {3}] {4}", productSuite, productStamp, this._CertProductID, this._CertProductVersion, TransactionID);
                _LastTransactionID = TransactionID;
            }

            // A new header object is built per request, so nothing from the previous call carries
            // over.
            requestType = new RequestType();

            //set the request option to include the full activity
            string[] requester = new string[1];
            requester[0] = "15";
            requestType.RequestOption = requester;

            //set the txnReference to the initiator
            TransactionReferenceType transReference = new TransactionReferenceType();
            // The combined context string travels in the transaction reference, where it
            // identifies this request.
            transReference.CustomerContext = CustomerContext;
            requestType.TransactionReference = transReference;

            // Logs the chosen ID, which is the caller's context when one was set.
            _TransLog.InfoFormat("Transaction ID: {0}", _LastTransactionID);

            // The token is copied from the trimmed AccessToken property on each request.
            this.trackService.Token = AccessToken;
        }

        /// <summary>
        /// Evaluates the status and alerts of a web service response and sets the result accordingly.
        /// </summary>
        /// <param name="operation">The name of the operation the response belongs to.</param>
        /// <param name="response">The response returned by the web service.</param>
        private bool ParseResponse(string operation, object response)
        {

            // Takes the ID set by InitializeRequest, so this must run after that call within the
            // same request.
            string TransactionID = _LastTransactionID;
            CodeDescriptionType ResponseStatus = null;
            CodeDescriptionType[] ResponseAlert = null;

            // Check for errors
            if (response.GetType() == typeof(TrackResponse))
            {//track
                TrackResponse response_track;

                response_track = (TrackResponse)response;
                // Status and alerts are read through Response, which this code expects to be
                // present on a TrackResponse.
                ResponseStatus = response_track.Response.ResponseStatus;
                ResponseAlert = response_track.Response.Alert;

                if (ResponseStatus != null)
                    _TransLog.InfoFormat("Tracking Response: Status Code={0} Result={1}",
                        ResponseStatus.Code, ResponseStatus.Description);

                // GetUpperBound(0) + 1 is the array length: three alerts give 2 + 1 = 3.
                if (ResponseAlert != null)
                    _TransLog.InfoFormat("Tracking Response: Response Alert Count={0}",
                        (ResponseAlert.GetUpperBound(0) + 1).ToString());
            }

            // Check for alerts or warnings
            if (ResponseAlert != null)
            {
                // Alerts are forwarded with the transaction ID whether or not the status indicates
                // success.
                UPSWebServiceFunctions.SetUPSAlerts<CodeDescriptionType>(this, ResponseAlert, TransactionID);

            }//if (ResponseAlert != null)

            if (ResponseStatus != null)
            {
                // The status code is stored as returned; ResponseCode readers see exactly what the
                // service sent.
                _ResponseCode = ResponseStatus.Code;

            }//if (ResponseStatus != null)
            else
            {
                // "-1" marks a reply without a status element, distinct from the empty value Reset
                // leaves.
                _ResponseCode = "-1"; //no response received

            }

            // Only the exact string "1" counts as success. The message names the operation and
            // transaction, such as "UPS Online Tools response for TrackResponse transaction
            // Order42 was successful."
            if (_ResponseCode == "1")
            {
                SetResult(ExtensionLibResultCode.Success, "UPS Online Tools response for " + operation + " transaction " + TransactionID + " was successful.");
                return true;

            }//if (_ResponseCode == "1")

            // Every other code, including "-1", is reported as a web service error with the same
            // message pattern.
            SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.WebService, "UPS Online Tools response for " + operation + " transaction " + TransactionID + " indicates one or more errors.");
            return false;
        }

        /// <summary>
        /// Determines if the specified package has been delivered and returns the delivery event if applicable.
        /// </summary>
        /// <param name="pkg">The package in question.</param>
        /// <param name="DeliveryEvent">The delivery event, or null if the package has not been delivered.</param>
        /// <returns>True if delivered, False otherwise.</returns>
        private static bool IsPackageDelivered(PackageType pkg, out ActivityType DeliveryEvent)
        {
            // Walks the activities in list order and stops at the first with status type "D". The
            // caller must ensure pkg.Activity is not null, because foreach over a null array
            // throws.
            foreach (ActivityType trackEvent in pkg.Activity)
            {
                if (trackEvent.Status.Type == "D")
                {
                    DeliveryEvent = trackEvent;
                    return true;
                }
            }

            // DeliveryEvent is null whenever false is returned.
            DeliveryEvent = null;
            return false;
        }

        /// <summary>Creates a nicely formatted HTML summary of the tracking results from the last tracking request, and writes it out to the specified file.</summary>
        public bool LastResultsToHTMLFile(string file, bool overwrite = true)
        {
            string HTML = string.Empty;

            // Empty HTML means no stored response, so no file is written and false is returned.
            HTML = TrackingToHTML();

            if (HTML.Length > 0)
            {
                // Writing and the overwrite rule are left to Utils.WriteStringToFile, and its
                // result is returned as is.
                if (Utils.WriteStringToFile(HTML, file, overwrite))
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }//if (HTML.Length > 0)
            else
            {
                return false;
            }
        }

        /// <summary>Creates a nicely formatted HTML summary of the tracking results from the last tracking request.</summary>
        public string TrackingToHTML()
        {
            if (TrackingResponse != null)
            {
                // Uses _LastTransactionID, so when CustomerContext was set the footer shows that
                // context. The report built inside RequestTracking shows the generated ID instead.
                return TrackingToHTML(TrackingResponse, _LogoFile, _LastTransactionID);
            }

            return string.Empty;
        }

        /// <summary>Creates a nicely formatted HTML summary of the specified tracking results.</summary>
        private string TrackingToHTML(TrackResponse trackingData, string logoFile = "", string TransactionID = "")
        {

            // The suite name is resolved with a fixed default here, unlike InitializeRequest,
            // which takes its default from resources.
            string productStamp = ReqExtDefines.GetProductStamp();
            string productSuite = ReqExtDefines.GetProductSuite("BrireRo Parcel CS");

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int packageCount = 0;
            AddressType shipFromAddress = null;
            AddressType shipToAddress = null;
            DateTime actDate;
            DateTime actTime;
            DateTime pickupDate;

            try
            {
                // First() throws when no address carries type code "01", and the catch leaves a
                // null ship-from address that is rendered as UNAVAILABLE.
                shipFromAddress = trackingData.Shipment[0].ShipmentAddress.Where(addr => addr.Type.Code == "01").First().Address;
            }
            catch
            {
                shipFromAddress = null;
            }

            try
            {
                // The same fallback applies to the type "02" ship-to address.
                shipToAddress = trackingData.Shipment[0].ShipmentAddress.Where(addr => addr.Type.Code == "02").First().Address;
            }
            catch
            {
                shipToAddress = null;
            }

            try
            {
                // Count() on a null package list throws. The fallback of 1 is what the page shows
                // as Package Count and as m in each "Package n of m" header.
                packageCount = trackingData.Shipment[0].Package.Count();
            }
            catch
            {
                packageCount = 1; //e.g. international shipments where proof of delivery has not yet been completed
            }

            sb.AppendLine("<!DOCTYPE html>");
            // Only _AdditionalProductDetails is HTML-encoded in this comment; suite and stamp are
            // inserted as returned.
            sb.AppendFormat("<!-- THIS FILE WAS GENERATED BY {0} {1} ({2}). USE SUBJECT TO END USER AGREEMENT. -->\n", productSuite, productStamp, System.Net.WebUtility.HtmlEncode(_AdditionalProductDetails));
            sb.AppendLine("<html lang=\"en-US\"><head>");
            sb.AppendLine("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\" >");
            sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
            sb.AppendLine("<meta charset=\"UTF-8\">");

            sb.AppendLine("<style>");
            // Stylesheet and script are copied inline from embedded resources. Handlers named in
            // the onclick and onChange attributes below are not defined in this method and are
            // looked up in the page's scripts.
            sb.Append(Utils.GetEmbeddedStringResource("tracking_style.css"));
            sb.AppendLine("</style>");

            sb.AppendLine("<script type=\"application/javascript\">");
            sb.Append(Utils.GetEmbeddedStringResource("tracking_scripts.js"));
            sb.AppendLine("</script></head>");

            sb.AppendLine("<body>");

            sb.AppendLine("<!-- HEADER SECTION ---------------->");
            // Three header cases: no logo gives a text header, an embedded logo gives a data URI,
            // and otherwise the page links to the logo file.
            if (string.IsNullOrEmpty(logoFile))
            {
                sb.AppendFormat("<div id=\"header\" class=\"logoHeaderTextOnly\"><div class=\"logoHeaderCaption1\">{0}<div class=\"logoHeaderCaptionTrademark\">TM</div></div><div class=\"logoHeaderCaption2\">TRACKING RESULTS</div></div><br>\n", productSuite);
            }
            else
            {
                if (_EmbedLogo)
                {
                    // An empty encoding result is taken as failure and falls back to the text
                    // header.
                    string LogoConversionTemp = Utils.Base64EncodeImage(logoFile);

                    if (LogoConversionTemp.Length > 0)
                    {
                        string LogoExtension = Path.GetExtension(logoFile);
                        // The extension, lowercased and without its dot, becomes the image
                        // subtype: "Logo.PNG" gives data:image/png;base64,....
                        LogoExtension = LogoExtension.TrimStart('.').ToLowerInvariant();
                        sb.AppendFormat("<img id=\"header\" class=\"logoHeader\" alt=\"Embedded Image\" src=\"data:image/{0};base64,{1}\" />", System.Net.WebUtility.HtmlEncode(LogoExtension), System.Net.WebUtility.HtmlEncode(LogoConversionTemp));

                    }//if (LogoConversionTemp.Length > 0)
                    else
                    {//failed to embed logo.. write out the stamp text
                        sb.AppendFormat("<div id=\"header\" class=\"logoHeaderTextOnly\"><div class=\"logoHeaderCaption1\">{0}<div class=\"logoHeaderCaptionTrademark\">TM</div></div><div class=\"logoHeaderCaption2\">TRACKING RESULTS</div></div><br>\n", productSuite);

                    }//else
                }//if (_EmbedLogo == true)
                else
                {
                    sb.AppendLine("<img id=\"header\" class=\"logoHeader\" src=\"file:///" + System.Net.WebUtility.HtmlEncode(logoFile) + "\"><br>");
                }
            }


            sb.AppendLine("<table class=\"shipmentInfo\">");
            sb.AppendLine("<thead><tr><th>Shipper</th><th>Recipient</th><th>Shipment Information</th></tr></thead>");
            sb.AppendLine("<tbody><tr>");
            if (shipFromAddress != null)
            {//ship from

                // A non-breaking-space entity keeps the address cell from collapsing when the
                // address has no lines.
                string addressEntire = "&nbsp";
                if (shipFromAddress.AddressLine != null)
                {
                    // Each line is HTML-encoded before being joined with <br>, so markup in the
                    // reply is shown as text.
                    addressEntire = string.Join("<br>", shipFromAddress.AddressLine.Select(line => System.Net.WebUtility.HtmlEncode(line)));
                }
                // City and state are joined with a comma before encoding; a missing state leaves a
                // trailing ", ".
                sb.AppendFormat("<td width=\"33 % \">{0}<br>{1}<br>{2}<br>{3}</td>\n", addressEntire, System.Net.WebUtility.HtmlEncode(shipFromAddress.City + ", " + shipFromAddress.StateProvinceCode), System.Net.WebUtility.HtmlEncode(shipFromAddress.PostalCode), System.Net.WebUtility.HtmlEncode(shipFromAddress.CountryCode));
            }
            else
            {
                sb.AppendLine("<td width=\"33 % \">UNAVAILABLE</td>");
            }
            if (shipToAddress != null)
            {//ship to

                string addressEntire = "&nbsp";
                if (shipToAddress.AddressLine != null)
                {
                    addressEntire = string.Join("<br>", shipToAddress.AddressLine.Select(line => System.Net.WebUtility.HtmlEncode(line)));
                }
                sb.AppendFormat("<td width=\"33 % \">{0}<br>{1}<br>{2}<br>{3}</td>\n", addressEntire, System.Net.WebUtility.HtmlEncode(shipToAddress.City + ", " + shipToAddress.StateProvinceCode), System.Net.WebUtility.HtmlEncode(shipToAddress.PostalCode), System.Net.WebUtility.HtmlEncode(shipToAddress.CountryCode));
            }
            else
            {
                sb.AppendLine("<td width=\"33 % \">UNAVAILABLE</td>");
            }

            sb.Append("<td width=\"34 % \">");

            // Shipper number and shipment ID are written for every shipment; reference and weight
            // lines follow only when present.
            sb.AppendFormat("Shipper Number: {0}<br>", System.Net.WebUtility.HtmlEncode(trackingData.Shipment[0].ShipperNumber));
            sb.AppendFormat("Shipment ID: {0}<br>", System.Net.WebUtility.HtmlEncode(trackingData.Shipment[0].InquiryNumber.Value));

            if (trackingData.Shipment[0].ReferenceNumber != null)
                sb.AppendFormat("Reference: {0}<br>", System.Net.WebUtility.HtmlEncode(trackingData.Shipment[0].ReferenceNumber[0].Value));

            if (trackingData.Shipment[0].ShipmentWeight != null)
                sb.AppendFormat("Weight: {0} {1}<br>", System.Net.WebUtility.HtmlEncode(trackingData.Shipment[0].ShipmentWeight.Weight), System.Net.WebUtility.HtmlEncode(trackingData.Shipment[0].ShipmentWeight.UnitOfMeasurement.Code));

            sb.AppendFormat("Service: {0}<br>", System.Net.WebUtility.HtmlEncode(trackingData.Shipment[0].Service.Description));
            // A failed parse leaves pickupDate at DateTime.MinValue, and that value is printed.
            DateTime.TryParseExact(trackingData.Shipment[0].PickupDate, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out pickupDate);
            sb.AppendFormat("Pickup Date: {0}<br>", pickupDate.ToShortDateString());
            sb.AppendFormat("Package Count: {0}<br>", packageCount);

            sb.AppendLine("</td></tr></tbody></table><br>");

            sb.AppendLine("<!-- RESULTS SECTION ---------------->");

            // The notice block appears only when the reply carries a disclaimer, which is
            // converted to text with Convert.ToString.
            if (trackingData.Disclaimer != null)
            {
                sb.AppendLine("<table class=\"resultsHeader\"><thead><tr><th>Notice From UPS</th></tr></thead>");
                sb.AppendFormat("<tbody><tr><td><div style=\"font-style:italic;\">{0}</div><br>", System.Net.WebUtility.HtmlEncode(Convert.ToString(trackingData.Disclaimer)));
                sb.AppendLine("</tbody></table><br>");
            }

            // Without a package list, a fixed message replaces the summary, while Package Count
            // above still shows the fallback of 1.
            if (trackingData.Shipment[0].Package == null)
            {
                sb.AppendLine("<table class=\"resultsHeader\"><thead><tr><th>Package Activity Summary</th></tr></thead>");
                sb.AppendLine("<tbody><tr><td class=\"TOC\"><div style=\"margin:auto;vertical-align:middle;\">No packages are associated with this shipment.</div></td></tr></tbody></table><br>");
            }
            else
            {
                sb.AppendLine("<table class=\"resultsHeader\"><thead><tr><th>Package Activity Summary</th></tr></thead>");
                sb.AppendLine("<tbody>");
                sb.AppendLine("<tr><td class=\"TOC\">");

                sb.AppendLine("<table class=\"packageSummary\"><thead><tr><th>Package ID</th><th>Tracking Number</th><th>Transit Status</th><th>Latest Activity</th></tr></thead>");
                sb.AppendLine("<tfoot><tr><td colspan=\"4\"><div class=\"links\"><a href='javascript:;' onclick='expandAll();'>Expand All</a> <a href='javascript:;' onclick='collapseAll();'>Collapse All</a></div></td></tr></tfoot>");
                sb.AppendLine("<tbody>");

                // Package numbers start at 1. The sections loop below resets pkgId to 1 and walks
                // the same array, so summary row n links to the section with id package{n}.
                int pkgId = 1;

                foreach (PackageType package in trackingData.Shipment[0].Package)
                {
                    // Message[0] and Activity[0] supply the transit status and latest activity
                    // columns; a null list shows "None".
                    sb.AppendFormat("<tr onClick=\"javascript:gotoPackageDetails({0})\"><td><a href=\"#package{0}\">Package {0}</a></td><td>{1}</td><td>{2}</td><td>{3}</td></tr>", pkgId, System.Net.WebUtility.HtmlEncode(package.TrackingNumber), System.Net.WebUtility.HtmlEncode(package.Message == null ? "None" : package.Message[0].Description), System.Net.WebUtility.HtmlEncode(package.Activity == null ? "None" : package.Activity[0].Status.Description));
                    pkgId++;
                }

                sb.AppendLine("</tbody></table>");

                sb.AppendLine("</td></tr>");
                sb.AppendLine("</tbody></table><br>");

                // Restarted so section ids match the numbers used in the summary rows.
                pkgId = 1;

                foreach (PackageType package in trackingData.Shipment[0].Package)
                {
                    sb.AppendFormat("<!-- PACKAGE {0} SECTION ---------------->\n", pkgId);

                    // The number is built into the pkgToggle, package, packagedetails and
                    // trackingevents ids, and toggleDetails receives it as its argument.
                    sb.AppendFormat("<table class=\"packageHeader\" id=\"package{0}\"><thead><tr><th><span style=\"float:left;\"><input id=\"pkgToggle{0}\" type=\"checkbox\" class=\"expander\" onChange=\"toggleDetails({0})\" checked><label class=\"checkbox\" for=\"pkgToggle{0}\">Package {0} of {1} ({2})</label></span><span style=\"float:right;\">Latest Activity: <span style=\"font-weight:normal;\">{3}</span></span></th></tr></thead>\n", pkgId, packageCount, System.Net.WebUtility.HtmlEncode(package.TrackingNumber), System.Net.WebUtility.HtmlEncode(package.Activity == null ? "None" : package.Activity[0].Status.Description));

                    // The two variants differ only in whether the first package reference number
                    // is shown.
                    if (package.ReferenceNumber == null)
                    {
                        sb.AppendFormat("<tbody id=\"packagedetails{0}\"><td>Tracking #: {1}<br>Weight: {2} {3}</td></tr></tbody></tr></table>\n", pkgId, System.Net.WebUtility.HtmlEncode(package.TrackingNumber), System.Net.WebUtility.HtmlEncode(package.PackageWeight.Weight), System.Net.WebUtility.HtmlEncode(package.PackageWeight.UnitOfMeasurement.Code));
                    }
                    else
                    {
                        sb.AppendFormat("<tbody id=\"packagedetails{0}\"><td>Tracking #: {1}<br>Weight: {2} {3}<br>Reference: {4}</td></tr></tbody></tr></table>\n", pkgId, System.Net.WebUtility.HtmlEncode(package.TrackingNumber), System.Net.WebUtility.HtmlEncode(package.PackageWeight.Weight), System.Net.WebUtility.HtmlEncode(package.PackageWeight.UnitOfMeasurement.Code), System.Net.WebUtility.HtmlEncode(package.ReferenceNumber[0].Value));
                    }

                    sb.AppendFormat("<table class=\"trackingEvents\" id=\"trackingevents{0}\"><thead><tr><th style=\"width:200px\">Date/Time</th><th style=\"width:350px\">Activity</th><th style=\"width:350px\">Location</th></tr></thead>", pkgId);
                    sb.AppendLine("<tbody class=\"hide\">");

                    // A null activity list is replaced with an empty array, so the loop emits no
                    // rows instead of throwing.
                    foreach (ActivityType activity in package.Activity ?? new ActivityType[0])
                    {
                        actDate = DateTime.MinValue;
                        actTime = DateTime.MinValue;
                        DateTime.TryParseExact(activity.Date, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out actDate);
                        DateTime.TryParseExact(activity.Time, "HHmmss", null, System.Globalization.DateTimeStyles.None, out actTime);

                        // Rows with status code "MP" and rows without a location both get a blank
                        // location cell; all others show description, city, state and country.
                        if (activity.Status.Code == "MP")
                        {
                            sb.AppendFormat("<tr><td style=\"width:200px\">{0}</td><td style=\"width:350px\">{1}</td><td style=\"width:350px\">&nbsp<br>&nbsp</td></tr>\n", actDate.ToShortDateString() + " " + actTime.ToShortTimeString(), System.Net.WebUtility.HtmlEncode(activity.Status.Description));
                        }
                        else if (activity.ActivityLocation == null)
                        {
                            sb.AppendFormat("<tr><td style=\"width:200px\">{0}</td><td style=\"width:350px\">{1}</td><td style=\"width:350px\">&nbsp<br>&nbsp</td></tr>\n", actDate.ToShortDateString() + " " + actTime.ToShortTimeString(), System.Net.WebUtility.HtmlEncode(activity.Status.Description));
                        }
                        else
                        {
                            // Address may be null. The ?. operator then passes null to HtmlEncode,
                            // which returns null, and the cell shows only the separators.
                            sb.AppendFormat("<tr><td style=\"width:200px\">{0}</td><td style=\"width:350px\">{1}</td><td style=\"width:350px\">{2}<br>{3}, {4}, {5}</td></tr>\n", actDate.ToShortDateString() + " " + actTime.ToShortTimeString(), System.Net.WebUtility.HtmlEncode(activity.Status.Description), System.Net.WebUtility.HtmlEncode(activity.ActivityLocation.Description), System.Net.WebUtility.HtmlEncode(activity.ActivityLocation.Address?.City), System.Net.WebUtility.HtmlEncode(activity.ActivityLocation.Address?.StateProvinceCode), System.Net.WebUtility.HtmlEncode(activity.ActivityLocation.Address?.CountryCode));
                        }

                        if (activity.Document != null)
                        {
                            foreach (DocumentType document in activity.Document)
                            {//check if the returned document is a signature image
                                // Only documents whose type and format codes are both "01" are
                                // rendered, as a GIF data URI built from Content.
                                if (document.Type.Code == "01" && document.Format.Code == "01")
                                {
                                    sb.AppendFormat("<tr><td colspan=\"2\" style=\"width:550px\">Document Type: {0}</td><td style=\"width:350px\"><img alt=\"Embedded Image\" src=\"data:image/gif;base64,{1}\" /></td></tr>", System.Net.WebUtility.HtmlEncode(document.Type.Description), System.Net.WebUtility.HtmlEncode(Convert.ToString(document.Content)));
                                }
                            }
                        }
                    }

                    sb.AppendLine("</tbody><tfoot><tr><td colspan =\"3\"><div class=\"links\"><a href='javascript:;' onclick='gotoTop();'>Back to top</a></div></td></tr></tfoot></table>");

                    pkgId++;

                    sb.AppendLine("<br>");
                }
            }

            // The generation time comes from DateTime.Now, in local time and the current culture.
            sb.AppendFormat("<div class=\"footer\">This document was generated by {0} ({1}{2}) on {3}.</div>\n", productSuite, productStamp, _AdditionalProductDetails.Length > 0 ? (", " + System.Net.WebUtility.HtmlEncode(_AdditionalProductDetails)) : "", DateTime.Now.ToString());
            // The transaction ID is the one passed in, which differs between the automatic report
            // and the public overload when CustomerContext is set.
            sb.AppendFormat("<div class=\"footer\">Transaction Ref ID: {0}</div>\n", System.Net.WebUtility.HtmlEncode(TransactionID));
            sb.AppendLine("<div class=\"disclaimer\">Tracking information provided by UPS OnLine Tools. Tracking data is valid only for eighteen (18) months after the delivery of the shipment. See the UPS website for details.</div>");
            sb.AppendLine("<div class=\"disclaimer\">This document is best viewed on a modern browser that supports CSS3 and Javascript.</div>");

            // The close link, like the expand and collapse links, relies on a function from the
            // embedded script.
            sb.AppendLine("<div class=\"close\"><a href='javascript:;' onclick='closeDoc();'>Close</a></div>");

            sb.AppendLine("</body></html>");

            // Returned as one string; callers store it in HTMLReport or write it to a file.
            return sb.ToString();
        }

        /// <summary>
        /// Release managed and unmanaged resources owned by this object.
        /// </summary>
        /// <param name="disposing">True when called from Dispose, false when called from the finalizer.</param>
        protected override void Dispose(bool disposing)
        {
            // _IsDisposed makes a second call do nothing.
            if (!_IsDisposed)
            {
                if (disposing)
                {
                    if (this.trackService != null)
                    {
                        // The proxy is released only on an explicit Dispose; managed objects are
                        // not touched when running from the finalizer.
                        this.trackService.Dispose();
                    }
                }

                // Dropping both references lets the last request and reply be collected, and makes
                // the readers report that no response is held.
                TrackingRequest = null;
                TrackingResponse = null;

                // The base class releases its own resources before this object is marked disposed.
                base.Dispose(disposing);

                _IsDisposed = true;

            }//if (!this._IsDisposed)

        }//Dispose()
    }
}
