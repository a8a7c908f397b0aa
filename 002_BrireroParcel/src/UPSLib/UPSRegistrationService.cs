/*
 * Registers a shipper account with the UPS Online Tools Registration web service and checks the
 * status of an existing account, and is exposed to COM clients. Callers set the public properties
 * and then call Register or GetAccountStatus. Each of these calls Reset, builds the security
 * header and transaction reference in InitializeRequest, and sends a SOAP request through the
 * shared regService proxy. ParseResponse then reads the reply, sets the result and copies alerts.
 * Register first loads a native library to get a device identifier; RequireDeviceID decides
 * whether a failure there is an error or a warning. Results are read from the base-class result
 * state and from ResponseCode, Disclaimer and LastTransactionID.
 */
using System;
using System.Net;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Web.Services.Protocols;
using System.ServiceModel;

using Brirero.Parcel.UPSLib.RegistrationWebReference;

namespace Brirero.Parcel.UPSLib
{
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("0807C128-32AD-4320-A6C4-D02BD7BDA3AB")]
	[ComVisible(true)]
	[ProgId("UPSLib.UPSRegistrationService")]
	public class UPSRegistrationService : ExtensionLibBase, COM.IUPSRegistrationService, IExtensionLib
	{
        #region Private Constants
		/// <summary>
		/// InitializeRequest picks one of these two endpoints on every call, using _TestFlag. The
		/// test URL first passes through Utils.ApplyTestHost.
		/// </summary>
		private const string TEST_URL = "https://wwwcie.ups.com/webservices/Registration";
		private const string PRODUCTION_URL = "https://onlinetools.ups.com/webservices/Registration";
		#endregion
		#region Private Data Elements
		/// <summary>
		/// Holds the caller's CustomerContext when one was set, and otherwise the random hex ID
		/// that InitializeRequest generates. ParseResponse uses it to label alerts and result
		/// messages.
		/// </summary>
		private string _LastTransactionID = string.Empty;
		private string _CustomerContext = string.Empty;
		private string _AccountUsername = string.Empty;
		private string _AccountPassword = string.Empty;
		private string _CustomerAccountNumber = string.Empty;
		private string _AccountAccessLicenseNumber = string.Empty;
		private string _CertProductID = string.Empty;
		private string _CertProductVersion = string.Empty;
		private string _DeviceIDLibraryPath = string.Empty;
		private string _DeviceID = string.Empty;
		private string _DeveloperUsername = string.Empty;
		private string _DeveloperPassword = string.Empty;
		private string _CustomerCompanyName = string.Empty;
		private string _CustomerName = string.Empty;
		private string _CustomerEmail = string.Empty;
		private string _CustomerTitle = string.Empty;
		private string _CustomerPhone = string.Empty;
		private string _CustomerPhoneExt = string.Empty;
		private string _CustomerAddress1 = string.Empty;
		private string _CustomerCity = string.Empty;
		private string _CustomerStateProv = string.Empty;
		/// <summary>
		/// Only the registration address uses this country. The shipper account block in Register
		/// always sends "US".
		/// </summary>
		private string _CustomerCountry = "US";
		private string _CustomerPostalCode = string.Empty;
		private string _CustomerShipperNumber = string.Empty;
		private string _AccountName = string.Empty;
		private string _InvoiceNumber = string.Empty;
		private string _InvoiceDate = string.Empty;
		private string _InvoiceAmount = string.Empty;
		private string _InvoiceCurrencyCode = string.Empty;
		private string _InvoiceControlID = string.Empty;
		/// <summary>
		/// When true, any failure to get a device ID aborts Register with an error. When false, the
		/// failure is only a warning and registration goes on with an empty device identity.
		/// </summary>
		private bool _RequireDeviceID = false;
		
		/// <summary>
		/// A single SOAP proxy shared by both operations. Its Url and UPSSecurityValue are
		/// overwritten before every request, so the two operations must not run at the same time on
		/// one instance.
		/// </summary>
		private RegisterMgrAcctService regService;
		private RegisterRequest RegistrationRequest;
		private RegisterResponse RegistrationResponse;
		private ManageAccountRequest ManageRequest;
		private ManageAccountResponse ManageResponse;
		/// <summary>
		/// Copied from the reply's ResponseStatus.Code by ParseResponse. It stays empty if the
		/// request threw before a reply arrived, because Reset clears it at the start of each call.
		/// </summary>
		private string _ResponseCode = string.Empty;
		private string _Disclaimer = string.Empty;
		#endregion

		/// <summary>
		/// The product ID and version default to "0000" here, and the caller can override them
		/// before sending a request. They appear in the logged header and in the CustomerContext
		/// string that goes to the service.
		/// </summary>
		public UPSRegistrationService()
		{
			_TestFlag = false;
			_CertProductID = "0000";
			_CertProductVersion = "0000";
			// Reset runs before the proxy exists. This works because Reset touches only
			// request/response fields and result strings, not regService.
			Reset();

			try
			{
				// Sets the protocols on ServicePointManager, which is process-wide. Every HTTPS
				// connection the process opens afterwards allows only TLS 1.2 and TLS 1.3.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13;

				regService = new RegisterMgrAcctService();
				regService.AllowAutoRedirect = true;
			}
			catch (Exception exc)
			{
				// If the proxy cannot be created, the object is still returned, with a Failure
				// result that COM callers can inspect through ResultCode.
				UPSWebServiceFunctions.HandleWSException("Registration", "Failed to create UPSRegistrationService: RegisterMgrAcctService creation failed.", this, exc, null);
				SetResult(ExtensionLibResultCode.Failure, "Failed to create UPSRegistrationService.");
			}
		}

		/// <summary>
		/// The COM interface exposes the base result code as uint. Flag combinations such as Error
		/// | WebService therefore arrive as a single bit-ORed number.
		/// </summary>
		uint COM.IUPSRegistrationService.ResultCode 
		{
			get { return (uint)_ResultCode; }
		}

		/// <summary>
		/// Set by InitializeRequest, so it reflects the most recent Register or GetAccountStatus
		/// call, even one that later failed.
		/// </summary>
		public string LastTransactionID 
		{
			get { return _LastTransactionID; }
		}

		/// <summary>
		/// The setters from here through CertProductVersion trim surrounding whitespace. The
		/// setters after that store values exactly as given.
		/// </summary>
		public string CustomerContext 
		{
			get { return _CustomerContext; }
			set { _CustomerContext = value.Trim(); }
		}

		public string AccountUsername 
		{
			get { return _AccountUsername; }
			set { _AccountUsername = value.Trim(); }
		}

		public string AccountPassword 
		{
			get { return _AccountPassword; }
			set { _AccountPassword = value.Trim(); }
		}

		public string CustomerAccountNumber 
		{
			get { return _CustomerAccountNumber; }
			set { _CustomerAccountNumber = value.Trim(); }
		}

		public string AccountAccessLicenseNumber 
		{
			get { return _AccountAccessLicenseNumber; }
			set { _AccountAccessLicenseNumber = value.Trim(); }
		}

		public string CertProductID 
		{
			get { return _CertProductID; }
			set { _CertProductID = value.Trim(); }
		}

		public string CertProductVersion 
		{
			get { return _CertProductVersion; }
			set { _CertProductVersion = value.Trim(); }
		}

		/// <summary>
		/// An empty value makes GetDeviceID look in the folder of the executing assembly. The
		/// setter stores a directory, and the library file name is appended later.
		/// </summary>
		public string DeviceIDLibraryPath
		{
			get { return _DeviceIDLibraryPath; }
			set { _DeviceIDLibraryPath = value; }
		}

		public bool RequireDeviceID
		{
			get { return _RequireDeviceID; }
			set { _RequireDeviceID = value; }
		}

		/// <summary>
		/// Register overwrites this with the value it obtains, or with an empty string when it
		/// cannot get one, so a value set beforehand is not sent.
		/// </summary>
		public string DeviceID
		{
			get { return _DeviceID; }
			set { _DeviceID = value; }
		}

		/// <summary>
		/// Register sends these developer credentials in the security header. GetAccountStatus
		/// sends the account credentials there instead.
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

		public string CustomerCompanyName
		{
			get { return _CustomerCompanyName; }
			set { _CustomerCompanyName = value; }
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

		public string CustomerPhoneExt
		{
			get { return _CustomerPhoneExt; }
			set { _CustomerPhoneExt = value; }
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

		public string AccountName
		{
			get { return _AccountName; }
			set { _AccountName = value; }
		}

		public string InvoiceNumber
		{
			get { return _InvoiceNumber; }
			set { _InvoiceNumber = value; }
		}

		public string InvoiceDate
		{
			get { return _InvoiceDate; }
			set { _InvoiceDate = value; }
		}

		public string InvoiceAmount
		{
			get { return _InvoiceAmount; }
			set { _InvoiceAmount = value; }
		}

		public string InvoiceCurrencyCode
		{
			get { return _InvoiceCurrencyCode; }
			set { _InvoiceCurrencyCode = value; }
		}

		public string InvoiceControlID
		{
			get { return _InvoiceControlID; }
			set { _InvoiceControlID = value; }
		}

		/// <summary>
		/// Read after a call: "1" is the only value ParseResponse treats as success.
		/// </summary>
		public string ResponseCode
		{
			get { return _ResponseCode; }
		}

		/// <summary>
		/// Register and GetAccountStatus fill this from the first element of the reply's Disclaimer
		/// array when that element is non-empty. Reset clears it at the start of each call.
		/// </summary>
		public string Disclaimer 
		{
			get { return _Disclaimer; }
		}


		/// <summary>
		/// Clears the per-call registration request, the reply and the outputs before base.Reset
		/// clears the shared result state. ManageRequest and ManageResponse are left alone, and
		/// each GetAccountStatus call replaces them.
		/// </summary>
		public override void Reset()
		{
			RegistrationRequest = null;
			RegistrationResponse = null;
			_ResponseCode = string.Empty;
			_LastTransactionID = string.Empty;

			_ResultString = string.Empty;
			_Disclaimer = string.Empty;
			base.Reset();
		}

		#region Shipment Methods
		/// <summary>
		/// Returns true only when the reply status is "1" and every ShipperAccountStatus code is
		/// "010" or "040". On each false path, the result code and error entries explain the cause.
		/// </summary>
		public bool Register()
		{
			_TransLog.Info("UPSLib.UPSRegistrationService.Register");

			Reset();
			UPSSecurity webAuthentication;
			RequestType requestType;
			string TransactionID;
			// Passing true puts the developer credentials in the security header. The account
			// username and password go in the request body further down.
			InitializeRequest(true, out webAuthentication, out requestType, out TransactionID);
			RegistrationRequest = new RegisterRequest();
			RegistrationRequest.Request = requestType;
			// The header is attached to the shared proxy, not to the request object, so it must be
			// set before ProcessRegister is called.
			regService.UPSSecurityValue = webAuthentication;

			string newDeviceID = string.Empty;
			string currentVersion = string.Empty;
			int len;
			try
			{
#pragma warning disable 0618
				// A positive value is the length of the device ID. The values -100 to -103 are
				// specific load or lookup failures, -1 is any other exception, and 0 means the
				// native call returned no identifier.
				len = GetDeviceID(_DeviceIDLibraryPath, ref newDeviceID, ref currentVersion);
#pragma warning restore 0618
				if (currentVersion.Length > 0)
				{
					_TransLog.InfoFormat("Windows ReputationShield Client = StmOCX.dll {0}", currentVersion);
				}

				// Example: when the native call yields a 32-character ID, len is 32 and the ID is
				// stored. When the library file is missing, len is -100 and the branch below
				// chooses the matching message.
				if (len > 0)
				{
					_DeviceID = newDeviceID;
					_TransLog.InfoFormat("    --> Device ID: {0}", newDeviceID);
				}
				else
				{
					// Both branches choose the same messages by len. The only difference is that
					// this one records an error and stops, and the one below records a warning and
					// continues.
					if (_RequireDeviceID)
					{
						_DeviceID = string.Empty;
						if (len == -100)
						{
							SetError("An internal error has occured in UPSLib.UPSRegistrationService.Register: Failed to obtain Device ID. The StmOCX.dll file was not found at " + _DeviceIDLibraryPath, this, "Register");
						}
						else if (len == -101)
						{
							SetError("An internal error has occured in UPSLib.UPSRegistrationService.Register: Failed to obtain Device ID. Unable to locate function ioVersion in StmOCX.dll at " + _DeviceIDLibraryPath, this, "Register");
						}
						else if (len == -102)
						{
							SetError("An internal error has occured in UPSLib.UPSRegistrationService.Register: Failed to obtain Device ID. Unable to locate function ioBegin in StmOCX.dll at " + _DeviceIDLibraryPath, this, "Register");
						}
						else if (len == -103)
						{
							SetError("An internal error has occured in UPSLib.UPSRegistrationService.Register: Failed to obtain Device ID. Unable to locate function ioFreeData in StmOCX.dll at " + _DeviceIDLibraryPath, this, "Register");
						}
						else
						{
							SetError("An internal error has occured in UPSLib.UPSRegistrationService.Register: Failed to obtain Device ID.", this, "Register");
						}

						// Stops before any network call, so no request is sent without a device ID
						// when one is required.
						SetResult(ExtensionLibResultCode.Error, "Failed to register UPS Online account.");
						return false;
					}
					else
					{
						_DeviceID = string.Empty;
						if (len == -100)
						{
							SetWarningAlert("An internal error has occured in UPSLib.UPSRegistrationService.Register: Failed to obtain Device ID. The StmOCX.dll file was not found at " + _DeviceIDLibraryPath, this, "Register");
						}
						else if (len == -101)
						{
							SetWarningAlert("An internal error has occured in UPSLib.UPSRegistrationService.Register: Failed to obtain Device ID. Unable to locate function ioVersion in StmOCX.dll at " + _DeviceIDLibraryPath, this, "Register");
						}
						else if (len == -102)
						{
							SetWarningAlert("An internal error has occured in UPSLib.UPSRegistrationService.Register: Failed to obtain Device ID. Unable to locate function ioBegin in StmOCX.dll at " + _DeviceIDLibraryPath, this, "Register");
						}
						else if (len == -103)
						{
							SetWarningAlert("An internal error has occured in UPSLib.UPSRegistrationService.Register: Failed to obtain Device ID. Unable to locate function ioFreeData in StmOCX.dll at " + _DeviceIDLibraryPath, this, "Register");
						}
						else
						{
							SetWarningAlert("An internal error has occured in UPSLib.UPSRegistrationService.Register: Failed to obtain Device ID.", this, "Register");
						}
					}
				}
			}
			catch (Exception E3)
			{
				// GetDeviceID catches its own exceptions, so this handler covers only failures
				// around the call. It adds the AssemblyDependency flag when a device ID is
				// required.
				if (_RequireDeviceID)
				{
					_DeviceID = string.Empty;
					SetError("Error while obtaining Device ID.", E3, this, "Register");
					SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.AssemblyDependency, "Failed to register UPS Online account.");
					return false;
				}
				else
				{
					_DeviceID = string.Empty;
					SetWarningAlert("Error while obtaining Device ID: " + E3.Message, this, "Register");
				}

			}

			// The device identity is empty whenever the lookup failed and RequireDeviceID was
			// false.
			RegistrationRequest.DeviceIdentity = _DeviceID;
			RegistrationRequest.SuggestUsernameIndicator = "N";
			RegistrationRequest.EndUserIPAddress = "127.0.0.1";

			RegistrationRequest.Username = _AccountUsername;
			RegistrationRequest.Password = _AccountPassword;

			RegistrationRequest.CompanyName = _CustomerCompanyName;
			RegistrationRequest.CustomerName = _CustomerName;
			RegistrationRequest.Title = _CustomerTitle;

			AddressType CustomerAddr = new AddressType();
			// The service field takes an array of address lines, but only the first line is
			// supplied.
			CustomerAddr.AddressLine = new string[] { _CustomerAddress1 };
			CustomerAddr.City = _CustomerCity;
			CustomerAddr.PostalCode = _CustomerPostalCode;
			CustomerAddr.StateProvinceCode = _CustomerStateProv;
			CustomerAddr.CountryCode = _CustomerCountry;
			RegistrationRequest.Address = CustomerAddr;

			RegistrationRequest.PhoneNumber = _CustomerPhone;
			RegistrationRequest.PhoneExtension = _CustomerPhoneExt;
			// An address that fails Utils.IsValidEmailAddress is not sent at all. The empty email
			// is paired with notification code "00", and a valid address with "01".
			if (Utils.IsValidEmailAddress(_CustomerEmail))
			{
				RegistrationRequest.EmailAddress = _CustomerEmail;
				RegistrationRequest.NotificationCode = "01";
			}
			else
			{
				RegistrationRequest.EmailAddress = string.Empty;
				RegistrationRequest.NotificationCode = "00";
			}

			ShipperAccountType ShipperAccount = new ShipperAccountType();
			ShipperAccount.AccountName = _AccountName;
			ShipperAccount.AccountNumber = _CustomerShipperNumber;
			ShipperAccount.PostalCode = _CustomerPostalCode;
			// Unlike the registration address, this block ignores CustomerCountry. Its postal code
			// is the customer postal code.
			ShipperAccount.CountryCode = "US";
			InvoiceInfoType InvoiceInfo = new InvoiceInfoType();
			InvoiceInfo.InvoiceNumber = _InvoiceNumber;
			InvoiceInfo.InvoiceDate = _InvoiceDate;
			InvoiceInfo.CurrencyCode = _InvoiceCurrencyCode;
			InvoiceInfo.InvoiceAmount = _InvoiceAmount;
			InvoiceInfo.ControlID = _InvoiceControlID;
			ShipperAccount.InvoiceInfo = InvoiceInfo;
			RegistrationRequest.ShipperAccount = ShipperAccount;

			_TransLog.InfoFormat("Connecting to UPS Online Tools Web Services ({0})...", regService.Url);
			try
			{
				// Any exception here ends the call with false, and the reply field keeps the null
				// that Reset set.
				RegistrationResponse = regService.ProcessRegister(RegistrationRequest);
			}
			catch (Exception exc)
			{
				UPSWebServiceFunctions.HandleWSException("Registration", "Exception thrown during UPS Online Tools Registration request.", this, exc, null);
				// The result flag is chosen by exact runtime type, so a subclass of SoapException
				// or CommunicationException gets only the plain Error flag.
				if (exc.GetType() == typeof(SoapException))
				{
					SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.WebService, "Failed to register UPS Online account.");
				}
				else if (exc.GetType() == typeof(CommunicationException))
				{
					SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.Network, "Failed to register UPS Online account.");
				}
				else
				{
					SetResult(ExtensionLibResultCode.Error, "Failed to register UPS Online account.");
				}

				return false;
			}

			// When ParseResponse succeeds it has already set a Success result. The loop below can
			// still replace that with an error based on the per-account status codes.
			if (ParseResponse("RegistrationResponse", RegistrationResponse))
			{
				bool activationSuccess = true;
				if (RegistrationResponse.Disclaimer != null)
				{
					if (RegistrationResponse.Disclaimer[0].Length > 0)
					{
						_Disclaimer = RegistrationResponse.Disclaimer[0];
					}
				}
				// A code outside the accepted pair adds one error entry per failing code. The loop
				// keeps going, so every failing code is recorded before the method returns.
				RegCodeDescriptionType[] codes = RegistrationResponse.ShipperAccountStatus;
				for (int cnt = 0; cnt <= codes.GetUpperBound(0); cnt++)
				{
					_TransLog.InfoFormat("    --> Account Status {0}: Code={1} Description={2}", (cnt + 1).ToString(), codes[cnt].Code, codes[cnt].Description);
					if (codes[cnt].Code != "010" && codes[cnt].Code != "040") //010 and 040 mean "OK" for totally different functions!
					{
						activationSuccess = false;
						SetError(codes[cnt].Code, codes[cnt].Description, (string)null,
							"RegistrationService", "ShipperAccountStatus", TransactionID);
					}
				}

				// Because ParseResponse returned true, the response status here is "1". The second
				// message, about account status codes, is the one a caller sees.
				if (!activationSuccess)
				{
					if (RegistrationResponse.Response.ResponseStatus.Code != "1")
					{
						SetError("Request Response Code indicates a failure.", this, "Register");
					}
					else
					{
						SetError("One or more Account Status codes indicated an account creation failure.", this, "Register");
					}

					SetResult(ExtensionLibResultCode.Error, "Failed to register UPS Online account.");
					return false;
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Follows the same request, reply and status-code flow as Register. It sends a
		/// ManageAccount request with AccountStatusCheckRequired set to "Y" and no device lookup.
		/// </summary>
		public bool GetAccountStatus()
		{
			_TransLog.Info("UPSLib.UPSRegistrationService.GetAccountStatus");

			Reset();
			UPSSecurity webAuthentication;
			RequestType requestType;
			string TransactionID;
			// Passing false sends the account username and password in the security header,
			// because this call acts on behalf of the registered account.
			InitializeRequest(false, out webAuthentication, out requestType, out TransactionID);
			ManageRequest = new ManageAccountRequest();
			ManageRequest.Request = requestType;
			regService.UPSSecurityValue = webAuthentication;

			ManageRequest.AccountStatusCheckRequired = "Y";

			_TransLog.InfoFormat("Connecting to UPS Online Tools Web Services ({0})...", regService.Url);
			try
			{
				ManageResponse = regService.ProcessManageAccount(ManageRequest);
			}
			catch (Exception exc)
			{
				UPSWebServiceFunctions.HandleWSException("Registration", "Exception thrown during UPS Online Tools Registration Management request.", this, exc, null);

				if (exc.GetType() == typeof(SoapException))
				{
					SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.WebService, "Failed to manage UPS Online account.");
				}
				else if (exc.GetType() == typeof(CommunicationException))
				{
					SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.Network, "Failed to manage UPS Online account.");
				}
				else
				{
					SetResult(ExtensionLibResultCode.Error, "Failed to manage UPS Online account.");
				}

				return false;
			}

			// ParseResponse identifies this reply by its runtime type and reads its status and
			// alerts.
			if (ParseResponse("ManageResponse", ManageResponse))
			{
				bool managementSuccess = true;
				if (ManageResponse.Disclaimer != null)
				{
					if (ManageResponse.Disclaimer[0].Length > 0)
					{
						_Disclaimer = ManageResponse.Disclaimer[0];
					}
				}
				// The same codes as in Register count as success, so a status check passes only
				// when every returned code is "010" or "040".
				RegCodeDescriptionType[] codes = ManageResponse.ShipperAccountStatus;
				for (int cnt = 0; cnt <= codes.GetUpperBound(0); cnt++)
				{
					_TransLog.InfoFormat("    --> Account Status {0}: Code={1} Description={2}", (cnt + 1).ToString(), codes[cnt].Code, codes[cnt].Description);
					if (codes[cnt].Code != "010" && codes[cnt].Code != "040") //010 and 040 mean "OK" for totally different functions!
					{
						managementSuccess = false;
						SetError(codes[cnt].Code, codes[cnt].Description, (string)null,
							"RegistrationService", "ShipperAccountStatus", TransactionID);
					}
				}

				if (!managementSuccess)
				{
					if (ManageResponse.Response.ResponseStatus.Code != "1")
					{
						SetError("Request Response Code indicates a failure.", this, "GetAccountStatus");
					}
					else
					{
						SetError("One or more Account Status codes indicated an account status failure.", this, "GetAccountStatus");
					}

					SetResult(ExtensionLibResultCode.Error, "Failed to manage UPS Online account.");
					return false;
				}
				return true;
			}

			return false;
		}
		#endregion

		#region Helper Methods
		/// <summary>
		/// Native signatures use the Cdecl convention. Each function writes a pointer to a string
		/// it allocated into the char** argument, and that pointer must be handed back to the free
		/// function.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		unsafe private delegate int del_ioVersion([In, Out] char** version);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		unsafe private delegate int del_ioBegin([In, Out] char** blackbox);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		unsafe private delegate void del_ioFreeData([In, Out] char** version);
		/// <summary>
		/// Returns the device ID length on success, 0 when the native begin call returns no ID,
		/// -100 when the library path fails validation, -101 to -103 when a required export is
		/// missing, and -1 on any other exception. CallerFilePath and CallerMemberName are filled
		/// in by the compiler at each call site.
		/// </summary>
		unsafe private static int GetDeviceID(string LibraryLocation, ref string ReturnDeviceID, ref string ReturnVersion,
				[CallerFilePath] string sourcefile = null, [CallerMemberName] string membername = null)
		{
			// Example: an empty path inside an assembly installed in C:\App resolves to
			// C:\App\StmOCX.dll.
			if (string.IsNullOrEmpty(LibraryLocation))
			{
				LibraryLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			}
			string LibraryLoc = Path.Combine(LibraryLocation, "StmOCX.dll");
		    // The library is loaded only if Utils.ValidateDllPath accepts the combined path and
		    // the ".dll" extension. Otherwise -100 is returned before anything is loaded.
		    if (!Utils.ValidateDllPath(LibraryLoc, null, ".dll"))
			{
				return -100;
			}

            try
			{
				// The using block releases the loaded library when the block ends, including on
				// the early -101 to -103 returns.
				using (UnmanagedLibrary UPSSTM = new UnmanagedLibrary(LibraryLoc))
				{
					IntPtr pVersion = IntPtr.Zero, pBeginFn = IntPtr.Zero, pFreeFn = IntPtr.Zero;

					// Each function is looked up under two export names. An exception from the
					// first lookup is ignored so that the second name can be tried. An exception
					// from the second lookup reaches the outer catch and yields -1.
					try { pVersion = UPSSTM.GetUnmanagedFunctionAddress("io_Version"); }
					catch (Exception) { }
					if (pVersion == IntPtr.Zero)
					{
						pVersion = UPSSTM.GetUnmanagedFunctionAddress("ioVerFn");
						if (pVersion == IntPtr.Zero)
						{
							return -101;
						}
					}

					try { pBeginFn = UPSSTM.GetUnmanagedFunctionAddress("io_Begin"); }
					catch (Exception) { }
					if (pBeginFn == IntPtr.Zero)
					{
						pBeginFn = UPSSTM.GetUnmanagedFunctionAddress("ioBeginFn");
						if (pBeginFn == IntPtr.Zero)
						{
							return -102;
						}
					}

					try { pFreeFn = UPSSTM.GetUnmanagedFunctionAddress("io_FreeData"); }
					catch (Exception) { }
					if (pFreeFn == IntPtr.Zero)
					{
						pFreeFn = UPSSTM.GetUnmanagedFunctionAddress("ioFreeFn");
						if (pFreeFn == IntPtr.Zero)
						{
							return -103;
						}
					}

					// The pointers are turned into delegates only after all three exports are
					// found, so a missing free function stops the method before any native data is
					// allocated.
					del_ioBegin ioBegin = (del_ioBegin)Marshal.GetDelegateForFunctionPointer(pBeginFn, typeof(del_ioBegin));
					del_ioVersion ioVersion = (del_ioVersion)Marshal.GetDelegateForFunctionPointer(pVersion, typeof(del_ioVersion));
					del_ioFreeData ioFreeData = (del_ioFreeData)Marshal.GetDelegateForFunctionPointer(pFreeFn, typeof(del_ioFreeData));

					char* ptr = null;
					// A zero return means success. The returned buffer is read as a
					// null-terminated ANSI string and then released with the library's own free
					// function. A non-zero return leaves ReturnVersion unchanged.
					if (ioVersion(&ptr) == 0)
					{
						string str = Marshal.PtrToStringAnsi(new IntPtr(ptr));
						ReturnVersion = str;
						ioFreeData(&ptr);
						ptr = null;
					}

					char* ptr2 = null;
					// When this call fails, ReturnDeviceID keeps the value passed in. Register
					// passes an empty string, so the method then returns 0.
					if (ioBegin(&ptr2) == 0)
					{
						string str2 = Marshal.PtrToStringAnsi(new IntPtr(ptr2));
						ReturnDeviceID = str2;
						ioFreeData(&ptr2);
						ptr2 = null;
					}

					return ReturnDeviceID.Length;
				}
			}
			catch (Exception)
			{
				// Any failure while loading, binding or calling into the native library becomes
				// -1. Register reports that with the generic device-ID message.
				return -1;
			}
		}

		/// <summary>
		/// Prepares the shared state both operations need. It selects the endpoint, builds the
		/// CustomerContext string, sets _LastTransactionID, and returns the request header and
		/// security header for the caller to attach.
		/// </summary>
		private void InitializeRequest(bool UseDeveloperCreds, out UPSSecurity webAuthentication, out RequestType requestType, out string TransactionID)
		{
			string ProdStamp = ReqExtDefines.GetProductStamp();
			string ProdSuite = ReqExtDefines.GetProductSuite(Properties.Resources.DefaultProductSuite);
			// A new random hex value from Utils.GetRandomHexNumber(10) is made on each call. It
			// labels status-code errors and, when no CustomerContext is set, becomes the
			// transaction ID.
			TransactionID = Utils.GetRandomHexNumber(10);

			_TransLog.InfoFormat("{0} ({1}) [CID: {2} CV: {3}]", ProdSuite, ProdStamp, _CertProductID, _CertProductVersion);
			// The test flag is read on every call, so changing it between calls switches the
			// endpoint without rebuilding the proxy.
			if (_TestFlag)
			{
				regService.Url = Utils.ApplyTestHost(TEST_URL);
				_TransLog.Info("TEST MODE ENABLED. Using Customer Integration Environment server.");
			}
			else
			{
				regService.Url = PRODUCTION_URL;
				_TransLog.Info("PRODUCTION MODE ENABLED.");
			}

			string CustomerContext;
			// Example: with CustomerContext "ORD42", the context sent is "<suite> (<stamp>) [CID:
			// 0000 CV: 0000] ORD42", and LastTransactionID becomes "ORD42". With no
			// CustomerContext, the random hex ID takes both places.
			if (_CustomerContext.Length > 0)
			{
				CustomerContext = string.Format("{0} ({1}) [CID: {2} CV: {3}] {4}", ProdSuite, ProdStamp, _CertProductID, _CertProductVersion, _CustomerContext);
				_LastTransactionID = _CustomerContext;
			}
			else
			{
				CustomerContext = string.Format("{0} ({1}) [CID: {2} CV: {3}] {4}", ProdSuite, ProdStamp, _CertProductID, _CertProductVersion, TransactionID);
				_LastTransactionID = TransactionID;
			}

			requestType = new RequestType();
			// The request option is a single space, not an empty array.
			string[] requestOption = { " " };
			requestType.RequestOption = requestOption;

			TransactionReferenceType transactionReference = new TransactionReferenceType();
			transactionReference.CustomerContext = CustomerContext;
			requestType.TransactionReference = transactionReference;

			_TransLog.InfoFormat("Transaction ID: {0}", _LastTransactionID);

			webAuthentication = new UPSSecurity();
			UPSSecurityServiceAccessToken upss = new UPSSecurityServiceAccessToken();
			upss.AccessLicenseNumber = _AccountAccessLicenseNumber;
			webAuthentication.ServiceAccessToken = upss;
			// Only a warning is raised, and the request is still sent.
			if (_AccountAccessLicenseNumber.StartsWith("TEST"))
			{
				_TransLog.InfoFormat("It appears you are using a test Access License Number. This will likely cause an authentication failure.");
				SetWarningAlert("It appears you are using a test Access License Number. This will likely cause an authentication failure.", "UPSLib");
			}
			UPSSecurityUsernameToken UpssUsername1 = new UPSSecurityUsernameToken();
			// The header credentials differ by operation: developer credentials for Register,
			// account credentials for GetAccountStatus.
			if (UseDeveloperCreds)
			{
				UpssUsername1.Username = _DeveloperUsername;
				UpssUsername1.Password = _DeveloperPassword;
			}
			else
			{
				UpssUsername1.Username = _AccountUsername;
				UpssUsername1.Password = _AccountPassword;
			}
			webAuthentication.UsernameToken = UpssUsername1;
		}

		/// <summary>
		/// Works out the outcome from the reply's status block. A status of "1" gives Success and
		/// true. Any other status gives Error | WebService and false. Alerts are copied in both
		/// cases.
		/// </summary>
		private bool ParseResponse(string operation, object response)
		{
			// Uses the ID that InitializeRequest set, so result messages and alerts carry the
			// caller's context or the random hex ID.
			string CustomerContext = _LastTransactionID;
			CodeDescriptionType responseStatus = null;
			CodeDescriptionType[] alerts = null;

			// The reply type is checked exactly, and the status and alerts are taken from the
			// matching class. The alert count logged is the array's upper bound plus one, or 0
			// when there are no alerts.
			if (response.GetType() == typeof(RegisterResponse))
			{
				RegisterResponse RR = (RegisterResponse)response;
				responseStatus = RR.Response.ResponseStatus;
				alerts = RR.Response.Alert;
				_TransLog.InfoFormat("Registration Response: Status Code={0} Result={1}", responseStatus.Code, responseStatus.Description);
				_TransLog.InfoFormat("Registration Response: Response Alert Count={0}", (alerts != null ? alerts.GetUpperBound(0) + 1 : 0).ToString());
			}
			else if (response.GetType() == typeof(ManageAccountResponse))
			{
				ManageAccountResponse MR = (ManageAccountResponse)response;
				responseStatus = MR.Response.ResponseStatus;
				alerts = MR.Response.Alert;
				_TransLog.InfoFormat("Registration Response: Status Code={0} Result={1}", responseStatus.Code, responseStatus.Description);
				_TransLog.InfoFormat("Registration Response: Response Alert Count={0}", (alerts != null ? alerts.GetUpperBound(0) + 1 : 0).ToString());
			}

			// Alerts are forwarded before the status check, so warnings from the service are
			// recorded even when the reply reports success.
			if (alerts != null)
			{
				UPSWebServiceFunctions.SetUPSAlerts(this, alerts, CustomerContext);
			}

			_ResponseCode = responseStatus.Code;
			if (_ResponseCode == "1")
			{
				SetResult(ExtensionLibResultCode.Success, "UPS Online Tools response for " + operation + " transaction " + CustomerContext + " was successful.");
				return true;
			}

			// For example, a reply status of "0" for a Register call gives false with the message
			// "UPS Online Tools response for RegistrationResponse transaction <id> indicates one
			// or more errors."
			SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.WebService, "UPS Online Tools response for " + operation + " transaction " + CustomerContext + " indicates one or more errors.");
			return false;
		}
		#endregion

		#region IDispose
		/// <summary>
		/// Disposes the SOAP proxy only on an explicit Dispose, not during finalization. In both
		/// cases the request and reply references are dropped. The _IsDisposed check makes repeated
		/// calls do nothing.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!_IsDisposed)
			{
				if (disposing)
				{
					if (regService != null)
						regService.Dispose();
				}
				RegistrationRequest = null;
				RegistrationResponse = null;
				ManageRequest = null;
				ManageResponse = null;
			}
			_IsDisposed = true;
		}
		#endregion
	}
}
