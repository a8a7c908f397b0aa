/*
 * Wraps a two-step access-license exchange with the UPS License web service behind a COM-visible
 * object. Callers set developer credentials, customer contact details and software details through
 * properties. They then call RequestLicense to fetch the agreement text, and AcceptLicense to send
 * that text back and receive an access license number. Both calls pick the test or production
 * endpoint from IsTest, attach a fresh username token, tag the request with a customer context
 * from SetRequestType, and report results through a bool return plus HasError, Error, ResultString
 * and TransactionLog instead of throwing. AcceptLicense depends on the agreement response kept
 * from RequestLicense, so the two must run in that order on the same instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Web.Services.Protocols;
using System.ServiceModel;

namespace Brirero.Parcel.UPSLib 
{
    [ProgId("UPSLib.UPSLicenseService")]
    [ComVisible(true)]
    [Guid("8906B0F9-923F-4E85-B21B-D9DF3D5508D8")]
    [ClassInterface(ClassInterfaceType.None)]
    public class UPSLicenseService : IUPSLicenseService, IDisposable
    {
        /// <summary>
        /// Generated SOAP client, created once in the constructor. Its Url and security header are
        /// reassigned at the start of every RequestLicense and AcceptLicense call, and it is
        /// disposed in Dispose(true).
        /// </summary>
        private LicenseWebReference.LicenseService licService;

        // Requests
        private LicenseWebReference.AccessLicenseAgreementRequest LicenseAgreementRequest;
        /// <summary>
        /// Request and response pairs. The agreement pair is filled by RequestLicense and cleared
        /// by Reset; this number pair is filled by AcceptLicense and cleared only by Dispose.
        /// </summary>
        private LicenseWebReference.AccessLicenseRequest LicenseRequest;
                
        // Responses
        private LicenseWebReference.AccessLicenseAgreementResponse LicenseAgreementResponse;
        /// <summary>
        /// Backs AccessLicenseNumber. Reset leaves it untouched, so the number from the last
        /// successful AcceptLicense stays readable after a later RequestLicense.
        /// </summary>
        private LicenseWebReference.AccessLicenseResponse LicenseResponse;
        
        // Shared types
        private LicenseWebReference.RequestType request;

        /// <summary>
        /// Error and ResultString start empty and are set on every failure path. ResultString is
        /// set to "Success" on the success paths.
        /// </summary>
        private string _ErrorString = string.Empty;
        private string _ResultString = string.Empty;
        /// <summary>
        /// Each RequestLicense and AcceptLicense call starts this log over by assignment, so it
        /// only ever holds the log of the most recent call.
        /// </summary>
        private string _TransactionLog = string.Empty;
        private string _CustomerName = string.Empty;
        private string _CustomerEmail = string.Empty;
        private string _CustomerTitle = string.Empty;
        private string _CustomerPhone = string.Empty;
        private string _CustomerFax = string.Empty;
        private string _CustomerAddress1 = string.Empty;
        private string _CustomerCity = string.Empty;
        private string _CustomerStateProv = string.Empty;
        /// <summary>
        /// Defaults to "US" and is sent only as the address country code in AcceptLicense. Both
        /// request profiles use a fixed "US" country code no matter what this holds.
        /// </summary>
        private string _CustomerCountry = "US";
        private string _CustomerPostalCode = string.Empty;
        private string _CustomerCompanyName = string.Empty;
        private string _CustomerCompanyURL = string.Empty;
        private string _CustomerShipperNumber = string.Empty;
        /// <summary>
        /// Empty means "all tools": the request gets RequestOption "AllTools" and no UPSAPI entry.
        /// Any non-empty value instead sends one UPSAPI entry built by SetUPSAPITool, together with
        /// _APIToolVersion.
        /// </summary>
        private string _APIToolID = string.Empty;
        private string _APIToolVersion = string.Empty;
        private string _SoftwareInstaller = string.Empty;
        private string _SoftwareProviderName = string.Empty;
        private string _SoftwareProductName = string.Empty;
        private string _SoftwareVersion = string.Empty;
        private string _DeveloperUsername = string.Empty;
        private string _DeveloperPassword = string.Empty;
        private string _DeveloperKey = string.Empty;
        /// <summary>
        /// Selects both the endpoint and the "Test"/"Prod" word inside the customer context built
        /// by SetRequestType.
        /// </summary>
        private bool _TestFlag = false;
        private bool _HasError = false;

        /// <summary>
        /// Read at call time by each request method. Changing it between RequestLicense and
        /// AcceptLicense sends the two halves of the exchange to different endpoints.
        /// </summary>
        public bool IsTest 
        {
            get { return _TestFlag; }
            set { _TestFlag = value; }
        }

        /// <summary>
        /// Set true by every failure path. Only Reset clears it, and Reset runs in the constructor
        /// and at the start of RequestLicense. AcceptLicense does not clear it, so after a success
        /// there a value left over from an earlier failure remains.
        /// </summary>
        public bool HasError 
        {
            get { return _HasError; }
        }

        public string Error 
        {
            get { return _ErrorString; }
        }

        /// <summary>
        /// Either "Success" or one of two fixed failure sentences, one per request method. It is
        /// emptied by Reset.
        /// </summary>
        public string ResultString 
        {
            get { return _ResultString; }
        }

        /// <summary>
        /// Username and password are copied into a new security token on each call, so changes take
        /// effect on the next request.
        /// </summary>
        public string DeveloperUsername 
        {
            get { return _DeveloperUsername; }
            set { _DeveloperUsername = value; }
        }

        public string DeveloperPassword
        {
            get { return _DeveloperPassword; }
            set { _DeveloperPassword = value; }
        }

        /// <summary>
        /// Sent as DeveloperLicenseNumber in both the agreement request and the license request.
        /// </summary>
        public string DeveloperKey
        {
            get { return _DeveloperKey; }
            set { _DeveloperKey = value; }
        }

        public string TransactionLog
        {
            get { return _TransactionLog; }
        }

        /// <summary>
        /// Every customer property from here to CustomerShipperNumber is read only by
        /// AcceptLicense. It copies them into the address, primary contact and company fields of
        /// the license request. RequestLicense ignores them.
        /// </summary>
        public string CustomerCompanyName
        {
            get { return _CustomerCompanyName; }
            set { _CustomerCompanyName = value; }
        }

        public string CustomerCompanyURL
        {
            get { return _CustomerCompanyURL; }
            set { _CustomerCompanyURL = value; }
        }

        public string CustomerName
        {
            get { return _CustomerName; }
            set { _CustomerName = value; }
        }

        public string CustomerEmail
        {
            get { return _CustomerEmail; }
            set { _CustomerEmail = value; }
        }

        public string CustomerTitle
        {
            get { return _CustomerTitle; }
            set { _CustomerTitle = value; }
        }

        public string CustomerPhone
        {
            get { return _CustomerPhone; }
            set { _CustomerPhone = value; }
        }

        public string CustomerFax
        {
            get { return _CustomerFax; }
            set { _CustomerFax = value; }
        }

        public string CustomerAddress1
        {
            get { return _CustomerAddress1; }
            set { _CustomerAddress1 = value; }
        }

        public string CustomerCity
        {
            get { return _CustomerCity; }
            set { _CustomerCity = value; }
        }

        public string CustomerStateProv
        {
            get { return _CustomerStateProv; }
            set { _CustomerStateProv = value; }
        }

        public string CustomerCountry
        {
            get { return _CustomerCountry; }
            set { _CustomerCountry = value; }
        }

        public string CustomerPostalCode
        {
            get { return _CustomerPostalCode; }
            set { _CustomerPostalCode = value; }
        }

        public string CustomerShipperNumber
        {
            get { return _CustomerShipperNumber; }
            set { _CustomerShipperNumber = value; }
        }

        /// <summary>
        /// Together with APIToolVersion, decides whether the requests name a single tool or ask for
        /// all tools; see _APIToolID.
        /// </summary>
        public string APIToolID
        {
            get { return _APIToolID; }
            set { _APIToolID = value; }
        }

        public string APIToolVersion
        {
            get { return _APIToolVersion; }
            set { _APIToolVersion = value; }
        }

        /// <summary>
        /// The four software properties are read only by AcceptLicense, which puts them into the
        /// client software profile of the license request.
        /// </summary>
        public string SoftwareInstaller
        {
            get { return _SoftwareInstaller; }
            set { _SoftwareInstaller = value; }
        }

        public string SoftwareProviderName
        {
            get { return _SoftwareProviderName; }
            set { _SoftwareProviderName = value; }
        }

        public string SoftwareProductName
        {
            get { return _SoftwareProductName; }
            set { _SoftwareProductName = value; }
        }

        public string SoftwareVersion 
        { 
            get { return _SoftwareVersion; }
            set { _SoftwareVersion = value; }
        }

        /// <summary>
        /// Returns an empty string rather than null when no agreement response is held or its text
        /// is missing. This is the case after Reset and after any failed RequestLicense.
        /// </summary>
        public string LicenseAgreementText
        {
            get 
            {
                if (LicenseAgreementResponse != null)
                {
                    if (LicenseAgreementResponse.AccessLicenseText != null)
                    {
                        return LicenseAgreementResponse.AccessLicenseText;
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Empty until an AcceptLicense call gets a response with a non-null number. Dispose clears
        /// the response, so it reads empty again afterwards.
        /// </summary>
        public string AccessLicenseNumber
        {
            get 
            {
                if (LicenseResponse != null)
                {
                    if (LicenseResponse.AccessLicenseNumber != null)
                    {
                        return LicenseResponse.AccessLicenseNumber;
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Reset sets the error and result fields to their empty state before the client exists.
        /// Any exception while creating the client is only written to the console, so construction
        /// still completes and licService is left null in that case.
        /// </summary>
        public UPSLicenseService()
        {
            this._TestFlag = false;
            this.Reset();

            try
            {
                // ServicePointManager.SecurityProtocol is process-wide, so this forces TLS 1.2 for
                // every connection the process opens through that stack, not just this service.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                this.licService = new LicenseWebReference.LicenseService();
                // Lets the client follow HTTP redirects from the endpoint instead of failing on
                // them.
                this.licService.AllowAutoRedirect = true;
            }
            catch (SoapException ex)
            {
                Console.WriteLine("");
                Console.WriteLine("---------License Web Service returns error----------------");
                Console.WriteLine("---------\"Hard\" is user error \"Transient\" is system error----------------");
                Console.WriteLine("SoapException Message= " + ex.Message);
                Console.WriteLine("");
                Console.WriteLine("SoapException Category:Code:Message= " + ex.Detail.LastChild.InnerText);
                Console.WriteLine("");
                Console.WriteLine("SoapException XML String for all= " + ex.Detail.LastChild.OuterXml);
                Console.WriteLine("");
                Console.WriteLine("SoapException StackTrace= " + ex.StackTrace);
                Console.WriteLine("-------------------------");
                Console.WriteLine("");
            }
            catch (CommunicationException ex)
            {
                Console.WriteLine("");
                Console.WriteLine("--------------------");
                Console.WriteLine("CommunicationException= " + ex.Message);
                Console.WriteLine("CommunicationException-StackTrace= " + ex.StackTrace);
                Console.WriteLine("-------------------------");
                Console.WriteLine("");
            }
            catch (Exception ex)
            {
                Console.WriteLine("");
                Console.WriteLine("-------------------------");
                Console.WriteLine(" General Exception= " + ex.Message);
                Console.WriteLine(" General Exception-StackTrace= " + ex.StackTrace);
                Console.WriteLine("-------------------------");
            }
        }

        /// <summary>
        /// Clears only the agreement request and response plus the error and result state. It
        /// leaves the license request and response, the transaction log and every caller-set
        /// property as they are. Because RequestLicense calls it first, fetching a new agreement
        /// always throws away the previous one.
        /// </summary>
        public void Reset()
        {
            // Reset requests
            this.LicenseAgreementRequest = null;

            // Reset responses
            this.LicenseAgreementResponse = null;
            
            this._ErrorString = string.Empty;
            this._HasError = false;
            this._ResultString = string.Empty;
        }

        /// <summary>
        /// First half of the exchange. It resets state, picks the endpoint, sets credentials,
        /// builds an agreement request and calls the service. It returns true only when the
        /// response carries agreement text, which then stays in LicenseAgreementResponse for
        /// AcceptLicense.
        /// </summary>
        public bool RequestLicense()
        {
            // Get our toolkit revision and product identification from ReqExtDefines.cs.
            string msReq;
            string productReq;
            string productStamp1a;

            // The product stamp and suite are used here only for the first log line.
            // SetRequestType computes the same string again for the customer context.
            productStamp1a = ReqExtDefines.GetProductStamp();
            productReq = ReqExtDefines.GetProductSuite("Clippership");
            
            msReq = productReq + " (" + productStamp1a + ")";
            
            // Resetting before the call ensures that a failure here leaves no stale agreement that
            // AcceptLicense could still accept.
            this.Reset();

            // Assignment rather than append: the log is restarted for this call.
            _TransactionLog = "CLIENT -->    " + msReq + Environment.NewLine;
            _TransactionLog = _TransactionLog + "SERVICE-->    UPSLib.UPSLicenseService.RequestLicense" + Environment.NewLine;
                        
            // The test address goes through Utils.ApplyTestHost before use, while the production
            // address is used as written.
            if (_TestFlag)
            {
                this.licService.Url = Utils.ApplyTestHost(@"https://wwwcie.ups.com/webservices/License");
                _TransactionLog = _TransactionLog + "INFO   -->    TEST MODE ENABLED. Using Customer Integration Environment server." + Environment.NewLine;
            }
            else
            {
                this.licService.Url = @"https://onlinetools.ups.com/webservices/License";
                _TransactionLog = _TransactionLog + "INFO   -->    PRODUCTION MODE ENABLED." + Environment.NewLine;
            }

            // A new token object is built from the current username and password on each call and
            // set as the client's security header value.
            LicenseWebReference.UPSSecurity upss = new LicenseWebReference.UPSSecurity();
            LicenseWebReference.UPSSecurityUsernameToken upssUsrNameToken = new LicenseWebReference.UPSSecurityUsernameToken();
                        
            upssUsrNameToken.Username = this._DeveloperUsername;
            upssUsrNameToken.Password = this._DeveloperPassword;
            upss.UsernameToken = upssUsrNameToken;
            this.licService.UPSSecurityValue = upss;

            this.LicenseAgreementRequest = new LicenseWebReference.AccessLicenseAgreementRequest();
            // With phase "Agreement", the customer context becomes the product string followed by
            // " TestLicenseAgreement" or " ProdLicenseAgreement". For example, "P (S)" in
            // production gives "P (S) ProdLicenseAgreement".
            this.request = this.SetRequestType("Agreement");
            // The two _APIToolID checks are mutually exclusive. An empty id sets RequestOption
            // "AllTools" with no UPSAPI array; a non-empty id leaves RequestOption unset and sends
            // one UPSAPI entry.
            if (_APIToolID.Length == 0)
            {
                this.request.RequestOption = new string[] { "AllTools" };
            }
            this.LicenseAgreementRequest.Request = this.request;
            if (_APIToolID.Length > 0)
            {
                LicenseWebReference.UPSAPIType[] upsapitype = new LicenseWebReference.UPSAPIType[1];
                upsapitype[0] = this.SetUPSAPITool();
                this.LicenseAgreementRequest.UPSAPI = upsapitype;
            }
            this.LicenseAgreementRequest.DeveloperLicenseNumber = this._DeveloperKey;
            LicenseWebReference.AgreeRequestLicenseProfileType accessLicenseProfile = new LicenseWebReference.AgreeRequestLicenseProfileType();
            // The agreement is always asked for in English with country code "US", independent of
            // CustomerCountry.
            accessLicenseProfile.LanguageCode = "EN";
            accessLicenseProfile.CountryCode = "US";
            this.LicenseAgreementRequest.AccessLicenseProfile = accessLicenseProfile;

            try
            {
                // The URL is logged before the call, so the log shows which endpoint a failed call
                // was aimed at.
                _TransactionLog = _TransactionLog + "CONNECT->     Connecting to UPS Web Services (" + this.licService.Url + ")..." + Environment.NewLine;                
                this.LicenseAgreementResponse = this.licService.AccessLicenseAgreement(this.LicenseAgreementRequest);
            }
            catch (SoapException ex)
            {
                // The SOAP fault detail is split by Utils.ParseErrorXML into a type message, an
                // array of further messages, an XML path and a data value. Each is logged only
                // when present.
                System.Xml.XmlNode upsError = ex.Detail;
                string moreMessages = string.Empty;
                string upsErrorMessage;
                string[] moreErrorMessages;
                string upsErrorXMLPath;
                string upsErrorValue;

                Utils.ParseErrorXML(upsError, out upsErrorMessage, out moreErrorMessages, out upsErrorXMLPath, out upsErrorValue);

                // Write detailed exception message to transaction log and brief exception message to error display window.
                _TransactionLog = _TransactionLog + "ERROR -->     EXCEPTION CAUGHT (System.Web.Services.Protocols.SoapException)" + Environment.NewLine;
                _TransactionLog = _TransactionLog + "ERROR -->     Exception Message= " + ex.Message + Environment.NewLine;
                if (ex.InnerException != null) { _TransactionLog = _TransactionLog + "ERROR -->     InnerException Message= " + ex.InnerException.Message + Environment.NewLine; }
                if (upsErrorMessage.Length > 0) { _TransactionLog = _TransactionLog + "ERROR -->     UPS Error Type: " + upsErrorMessage + Environment.NewLine; }
                // When no message array comes back, the log falls back to the inner text of the
                // fault detail's last child node.
                if (moreErrorMessages != null)
                {
                    // Numbering uses i + 1 and blank entries are skipped, so the numbers can have
                    // gaps. For example, ["a", "", "c"] logs "UPS Error 1: a" and "UPS Error 3:
                    // c".
                    for (int i = 0; i <= moreErrorMessages.GetUpperBound(0); i++)
                    {
                        if (!String.IsNullOrWhiteSpace(moreErrorMessages[i]))
                        {
                            _TransactionLog = _TransactionLog + "ERROR -->     UPS Error " + (i + 1).ToString() + ": " + moreErrorMessages[i] + Environment.NewLine;
                            moreMessages = moreMessages + moreErrorMessages[i] + Environment.NewLine;
                        }
                    }
                }
                else
                {
                    _TransactionLog = _TransactionLog + "ERROR -->     Cat:Code Message= " + ex.Detail.LastChild.InnerText + Environment.NewLine;
                }
                if (upsErrorXMLPath.Length > 0) { _TransactionLog = _TransactionLog + "ERROR -->     UPS Error XML Path: " + upsErrorXMLPath + Environment.NewLine; }
                if (upsErrorValue.Length > 0) { _TransactionLog = _TransactionLog + "ERROR -->     UPS Error Data Value: " + upsErrorValue + Environment.NewLine; }
                _TransactionLog = _TransactionLog + "ERROR -->     StackTrace= " + ex.StackTrace + Environment.NewLine;
                
                // Error holds the exception message, the inner exception message if there is one,
                // and then, after a blank line, every non-blank extra message, one per line.
                _ErrorString = "UPS Web Service Error: " + ex.Message; if (ex.InnerException != null) { _ErrorString = _ErrorString + " " + ex.InnerException.Message; }
                if (moreMessages.Length > 0) { _ErrorString = _ErrorString + Environment.NewLine + Environment.NewLine + moreMessages; }
                this._HasError = true;
                _ResultString = "Failed to obtain License Agreement from UPS.";
                return false;
            }
            catch (Exception ex)
            {
                // Any non-SOAP exception is logged with its runtime type name, so the log still
                // shows what kind of failure occurred.
                _TransactionLog = _TransactionLog + "ERROR -->     EXCEPTION CAUGHT (" + ex.GetType().ToString() + ")" + Environment.NewLine;
                _TransactionLog = _TransactionLog + "ERROR -->     Exception Message= " + ex.Message + Environment.NewLine;
                if (ex.InnerException != null) { _TransactionLog = _TransactionLog + "ERROR -->     InnerException Message= " + ex.InnerException.Message + Environment.NewLine; }                
                _TransactionLog = _TransactionLog + "ERROR -->     StackTrace= " + ex.StackTrace + Environment.NewLine;
                if (ex.InnerException != null)
                    { _ErrorString = "An internal error has occured in UPSLib.UPSLicenseService.RequestLicense: " + ex.Message + " " + ex.InnerException.Message; }
                else
                    { _ErrorString = "An internal error has occured in UPSLib.UPSLicenseService.RequestLicense: " + ex.Message; }
                this._HasError = true;
                _ResultString = "Failed to obtain License Agreement from UPS.";
                return false;
            }

            // Success needs both a response and non-null agreement text. An empty text string
            // still counts as success, because only null is checked.
            if (this.LicenseAgreementResponse != null)
            {
                if (this.LicenseAgreementResponse.AccessLicenseText != null)
                {
                    _ResultString = "Success";
                    _TransactionLog = _TransactionLog + "INFO -->      Received License Agreement successfully." + Environment.NewLine;                
                    return true;
                }
            }

            // Reached when the call returned without throwing but gave no usable agreement text.
            this._ErrorString = "An internal error has occured in UPSLib.UPSLicenseService.RequestLicense: Invalid state of LicenseAgreementResponse.";
            this._HasError = true;
            _ResultString = "Failed to obtain License Agreement from UPS.";
            _TransactionLog = _TransactionLog + "ERROR -->     Invalid state of LicenseAgreementResponse." + Environment.NewLine;
            return false;
        }

        //
        // This function assumes a single license request at a time system wide. To prevent the License Number from being
        // incorrectly associated with the wrong shipper prevent simultaneous license requests. This is an unlikely
        // condition because the software should only allow one client to access a data share at a time to prevent other
        // synchronization issues. 
        // 
        // Under normal circumstances UPS XML is a stateless transaction but Licensing requires two transactions. 
        // Rather than storing the access license agreement text in a file or database until the second transaction can be 
        // run or require the entire text of the agreement be stored in the client application 
        // we will assume one license request at a time. 
        //
        public bool AcceptLicense()
        {
            // Does not call Reset, so the agreement from RequestLicense survives into this call.
            // Error, HasError and ResultString from earlier calls stay until this call overwrites
            // them.
            string msReq;
            string productReq;
            string productStamp1a;

            productStamp1a = ReqExtDefines.GetProductStamp();
            productReq = ReqExtDefines.GetProductSuite("Clippership");

            msReq = productReq + " (" + productStamp1a + ")";

            // The log is restarted here as well, so the RequestLicense log is gone once this runs.
            _TransactionLog = "CLIENT -->    " + msReq + Environment.NewLine;
            _TransactionLog = _TransactionLog + "SERVICE-->    UPSLib.UPSLicenseService.AcceptLicense" + Environment.NewLine;

            // Precondition: a prior RequestLicense must have succeeded on this instance. On this
            // path and the next, the log is replaced by the single error line, not appended to. No
            // network call is made.
            if (this.LicenseAgreementResponse == null)
            {
                this._ErrorString = "An internal error has occured in UPSLib.UPSLicenseService.AcceptLicense: " +
                    "LicenseAgreementResponse is null. You must successfully call RequestLicense() prior to calling AcceptLicense().";
                this._HasError = true;
                _ResultString = "Failed to obtain Access License Number from UPS.";
                _TransactionLog = "ERROR -->     " + _ErrorString + Environment.NewLine;
                return false;
            }
            if (this.LicenseAgreementResponse.AccessLicenseText == null)
            {
                this._ErrorString = "An internal error has occured in UPSLib.UPSLicenseService.AcceptLicense: " +
                    "LicenseAgreementResponse.AccessLicenseText is null. You must successfully call RequestLicense() prior to calling AcceptLicense().";
                this._HasError = true;
                _ResultString = "Failed to obtain Access License Number from UPS.";
                _TransactionLog = "ERROR -->     " + _ErrorString + Environment.NewLine;
                return false;
            }

            // Chosen again from the current IsTest, independently of the endpoint RequestLicense
            // used.
            if (_TestFlag)
            {
                this.licService.Url = Utils.ApplyTestHost(@"https://wwwcie.ups.com/webservices/License");
                _TransactionLog = _TransactionLog + "INFO   -->    TEST MODE ENABLED. Using Customer Integration Environment server." + Environment.NewLine;
            }
            else
            {
                this.licService.Url = @"https://onlinetools.ups.com/webservices/License";                
                _TransactionLog = _TransactionLog + "INFO   -->    PRODUCTION MODE ENABLED." + Environment.NewLine;
            }

            // Same credential setup as in RequestLicense, rebuilt from the current properties.
            LicenseWebReference.UPSSecurity upss = new LicenseWebReference.UPSSecurity();
            LicenseWebReference.UPSSecurityUsernameToken upssUsrNameToken = new LicenseWebReference.UPSSecurityUsernameToken();

            upssUsrNameToken.Username = this._DeveloperUsername;
            upssUsrNameToken.Password = this._DeveloperPassword;
            upss.UsernameToken = upssUsrNameToken;
            this.licService.UPSSecurityValue = upss;

            this.LicenseRequest = new LicenseWebReference.AccessLicenseRequest();
            // With phase "Number", the customer context ends in " TestLicenseNumber" or "
            // ProdLicenseNumber".
            this.request = this.SetRequestType("Number");
            if (_APIToolID.Length == 0)
            {
                this.request.RequestOption = new string[] { "AllTools" };
            }
            this.LicenseRequest.Request = this.request;
            if (_APIToolID.Length > 0)
            {
                LicenseWebReference.UPSAPIType[] upsapitype = new LicenseWebReference.UPSAPIType[1];
                upsapitype[0] = this.SetUPSAPITool();
                this.LicenseRequest.UPSAPI = upsapitype;
            }
            // Copies the four software properties into the client software profile as they are,
            // empty strings included.
            LicenseWebReference.LicenseRequestClientSoftwareProfileType clientSoftwareProfile = new LicenseWebReference.LicenseRequestClientSoftwareProfileType();
            clientSoftwareProfile.SoftwareInstaller = this._SoftwareInstaller;
            clientSoftwareProfile.SoftwareProductName = this._SoftwareProductName;
            clientSoftwareProfile.SoftwareProvider = this._SoftwareProviderName;
            clientSoftwareProfile.SoftwareVersionNumber = this._SoftwareVersion;
            this.LicenseRequest.ClientSoftwareProfile = clientSoftwareProfile;

            this.LicenseRequest.DeveloperLicenseNumber = this._DeveloperKey;
            // The address goes into the request's Item member. It is built from the customer
            // properties, including CustomerCountry.
            LicenseWebReference.LicenseRequestAddressType licenseRequestAddress = new LicenseWebReference.LicenseRequestAddressType();
            licenseRequestAddress.AddressLine1 = _CustomerAddress1;
            licenseRequestAddress.City = _CustomerCity;
            licenseRequestAddress.StateProvinceCode = _CustomerStateProv;
            licenseRequestAddress.PostalCode = _CustomerPostalCode;
            licenseRequestAddress.CountryCode = _CustomerCountry; 
            this.LicenseRequest.Item = licenseRequestAddress;
            LicenseWebReference.LicenseRequestContactType contact = new LicenseWebReference.LicenseRequestContactType();
            contact.EMailAddress = _CustomerEmail;
            contact.Name = _CustomerName;
            contact.PhoneNumber = _CustomerPhone;
            // An empty or null fax becomes null, so no fax value is sent rather than an empty one.
            contact.FaxNumber = string.IsNullOrEmpty(_CustomerFax) ? null : _CustomerFax;
            contact.Title = _CustomerTitle;
            this.LicenseRequest.PrimaryContact = contact;
            // An empty or null company URL is replaced with "N/A", so this field always carries
            // some text.
            this.LicenseRequest.CompanyURL = string.IsNullOrEmpty(_CustomerCompanyURL) ? "N/A" : _CustomerCompanyURL;
            this.LicenseRequest.CompanyName = _CustomerCompanyName;
            this.LicenseRequest.ShipperNumber = _CustomerShipperNumber;
            LicenseWebReference.LicenseRequestProfileType accessLicenseProfile = new LicenseWebReference.LicenseRequestProfileType();
            accessLicenseProfile.LanguageCode = "EN";
            // The agreement text from RequestLicense is echoed back unchanged. This is what ties
            // the license request to the agreement fetched by the first call.
            accessLicenseProfile.AccessLicenseText = this.LicenseAgreementResponse.AccessLicenseText;
            accessLicenseProfile.CountryCode = "US"; 
            this.LicenseRequest.AccessLicenseProfile = accessLicenseProfile;
            
            try
            {
                _TransactionLog = _TransactionLog + "CONNECT->     Connecting to UPS Web Services (" + this.licService.Url + ")..." + Environment.NewLine;                
                // The URL is logged first, as in RequestLicense. The response replaces any earlier
                // LicenseResponse only if the call returns without throwing.
                this.LicenseResponse = this.licService.AccessLicense(this.LicenseRequest);
            }
            catch (SoapException ex)
            {
                // Fault handling mirrors RequestLicense: parsed detail goes to the log, and the
                // exception text plus non-blank extra messages go to Error.
                System.Xml.XmlNode upsError = ex.Detail;
                string moreMessages = string.Empty;
                string upsErrorMessage;                
                string[] moreErrorMessages;
                string upsErrorXMLPath;
                string upsErrorValue;
                
                Utils.ParseErrorXML(upsError, out upsErrorMessage, out moreErrorMessages, out upsErrorXMLPath, out upsErrorValue);
                
                // Write detailed exception message to transaction log and brief exception message to error display window.
                _TransactionLog = _TransactionLog + "ERROR -->     EXCEPTION CAUGHT (System.Web.Services.Protocols.SoapException)" + Environment.NewLine;
                _TransactionLog = _TransactionLog + "ERROR -->     Exception Message= " + ex.Message + Environment.NewLine;
                if (ex.InnerException != null) { _TransactionLog = _TransactionLog + "ERROR -->     InnerException Message= " + ex.InnerException.Message + Environment.NewLine; }                
                if (upsErrorMessage.Length > 0) { _TransactionLog = _TransactionLog + "ERROR -->     UPS Error Type: " + upsErrorMessage + Environment.NewLine; }
                // Without a message array, the last child node's inner text of the fault detail is
                // logged instead.
                if (moreErrorMessages != null)
                {
                    // Same numbering as in RequestLicense: skipped blank entries leave gaps in the
                    // "UPS Error n" numbers.
                    for (int i = 0; i <= moreErrorMessages.GetUpperBound(0); i++)
                    {
                        if (!String.IsNullOrWhiteSpace(moreErrorMessages[i]))
                        {
                            _TransactionLog = _TransactionLog + "ERROR -->     UPS Error " + (i + 1).ToString() + ": " + moreErrorMessages[i] + Environment.NewLine;
                            moreMessages = moreMessages + moreErrorMessages[i] + Environment.NewLine;
                        }
                    }
                }
                else
                {
                    _TransactionLog = _TransactionLog + "ERROR -->     Cat:Code Message= " + ex.Detail.LastChild.InnerText + Environment.NewLine;
                }
                if (upsErrorXMLPath.Length > 0) { _TransactionLog = _TransactionLog + "ERROR -->     UPS Error XML Path: " + upsErrorXMLPath + Environment.NewLine; }
                if (upsErrorValue.Length > 0) { _TransactionLog = _TransactionLog + "ERROR -->     UPS Error Data Value: " + upsErrorValue + Environment.NewLine; }
                _TransactionLog = _TransactionLog + "ERROR -->     StackTrace= " + ex.StackTrace + Environment.NewLine;
                
                _ErrorString = "UPS Web Service Error: " + ex.Message; if (ex.InnerException != null) { _ErrorString = _ErrorString + " " + ex.InnerException.Message; }
                if (moreMessages.Length > 0) { _ErrorString = _ErrorString + Environment.NewLine + Environment.NewLine + moreMessages; }
                this._HasError = true;
                _ResultString = "Failed to obtain Access License Number from UPS.";
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception type is logged with its type name and stack trace. Error
                // gets the message and, if present, the inner message.
                _TransactionLog = _TransactionLog + "ERROR -->     EXCEPTION CAUGHT (" + ex.GetType().ToString() + ")" + Environment.NewLine;
                _TransactionLog = _TransactionLog + "ERROR -->     Exception Message= " + ex.Message + Environment.NewLine;
                if (ex.InnerException != null) { _TransactionLog = _TransactionLog + "ERROR -->     InnerException Message= " + ex.InnerException.Message + Environment.NewLine; }                
                _TransactionLog = _TransactionLog + "ERROR -->     StackTrace= " + ex.StackTrace + Environment.NewLine;
                if (ex.InnerException != null)
                    { _ErrorString = "An internal error has occured in UPSLib.UPSLicenseService.AcceptLicense: " + ex.Message + " " + ex.InnerException.Message; }
                else
                    { _ErrorString = "An internal error has occured in UPSLib.UPSLicenseService.AcceptLicense: " + ex.Message; }
                this._HasError = true;
                _ResultString = "Failed to obtain Access License Number from UPS.";
                return false;
            }
           
            // Unlike RequestLicense, a non-null response alone counts as success; the number
            // itself is not checked for null here.
            if (LicenseResponse != null)
            {
                _ResultString = "Success";

                // In test mode the log includes the received number itself; in production mode it
                // only says a number was received.
                if (_TestFlag)
                {
                    _TransactionLog = _TransactionLog + "INFO -->      Received Access License Number successfully: " + this.LicenseResponse.AccessLicenseNumber + Environment.NewLine;
                    // A number beginning with "TEST" only adds a warning line to the log. The
                    // method still reports success and returns true.
                    if (this.LicenseResponse.AccessLicenseNumber.StartsWith("TEST"))
                    {
                        _TransactionLog = _TransactionLog + "WARN   -->    It appears you have been issued a test License Access Number. Test numbers will not work for Registration or Shipping services!" + Environment.NewLine;                        
                    }
                }
                else
                {
                    _TransactionLog = _TransactionLog + "INFO -->      Received Access License Number successfully." + Environment.NewLine;
                    if (this.LicenseResponse.AccessLicenseNumber.StartsWith("TEST"))
                    {                        
                        _TransactionLog = _TransactionLog + "WARN   -->    It appears you have been issued a test License Access Number. Test numbers will not work for Registration or Shipping services!" + Environment.NewLine;
                    }
                }
                return true;
            }

            // Reached when the call returned null without throwing.
            this._ErrorString = "An internal error has occured in UPSLib.UPSLicenseService.AcceptLicense: Invalid state of LicenseResponse.";
            this._HasError = true;
            _ResultString = "Failed to obtain Access License Number from UPS.";
            _TransactionLog = _TransactionLog + "ERROR -->     Invalid state of LicenseResponse." + Environment.NewLine;
            return false;
        }



        // This function sets request type to the specified phase.
        private LicenseWebReference.RequestType SetRequestType(string phase)
        {
            // Get our toolkit revision and product identification from ReqExtDefines.cs.
            string msReq;
            string productReq;
            string productStamp1a;

            // Builds the same product string that the request methods log, then appends a mode and
            // phase word. For example, IsTest true with phase "Number" gives "P (S)
            // TestLicenseNumber".
            productStamp1a = ReqExtDefines.GetProductStamp();
            productReq = ReqExtDefines.GetProductSuite("Clippership");

            msReq = productReq + " (" + productStamp1a + ")";
            // A new RequestType is returned on every call, so the agreement and license requests
            // never share one object. The callers then set RequestOption on it.
            LicenseWebReference.RequestType request = new LicenseWebReference.RequestType();

            LicenseWebReference.TransactionReferenceType trRef = new LicenseWebReference.TransactionReferenceType();
            // Only the customer context is filled in here; any other RequestType members are left
            // at their defaults.
            if (_TestFlag) 
            { 
                trRef.CustomerContext = msReq + " TestLicense" + phase; 
            }
            else
            { 
                trRef.CustomerContext = msReq + " ProdLicense" + phase; 
            }
            request.TransactionReference = trRef;
            return request;

        }

        /// <summary>
        /// Copies the tool id and version into a new UPSAPIType; an empty version is sent as an
        /// empty string. It is only called when _APIToolID is non-empty.
        /// </summary>
        private LicenseWebReference.UPSAPIType SetUPSAPITool()
        {
            LicenseWebReference.UPSAPIType upsAPIType = new LicenseWebReference.UPSAPIType();
            upsAPIType.ToolID = this._APIToolID;
            upsAPIType.ToolVersion = this._APIToolVersion;
            return upsAPIType;
        }

        #region IDisposable Support
        /// <summary>
        /// Guards against running the cleanup twice when Dispose is called more than once.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Disposes the SOAP client only when called with disposing true. Clears the license
        /// request and response either way, so AccessLicenseNumber reads empty afterwards, while
        /// the agreement fields keep their values.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (licService != null) { this.licService.Dispose(); }
                }

                // Dispose requests
                this.LicenseRequest = null;
                
                // Dispose responses
                this.LicenseResponse = null;
                
                disposedValue = true;
            }
        }
                
        /// <summary>
        /// Runs the managed cleanup, then tells the garbage collector not to run a finalizer for
        /// this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
