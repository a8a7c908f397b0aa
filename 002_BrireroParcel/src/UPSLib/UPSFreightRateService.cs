using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Net;
using System.Web.Services.Protocols;
using System.ServiceModel;

using Brirero.Parcel.UPSLib.COM;
using Brirero.Parcel.UPSLib.FreightRateWebReference;

namespace Brirero.Parcel.UPSLib
{
    /// <summary>
    /// Provide the public interface for UPS Freight Rate (Ground Freight Pricing) Web Service
    /// methods.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("CB88E05E-FBF5-418B-B516-5CA385D97BA2")]
    [ProgId("UPSLib.UPSFreightRateService")]
    public sealed class UPSFreightRateService : ExtensionLibBase, IUPSFreightRateService, IExtensionLib
    {
        // Declare private members

        // Web Service Test URL 
        const string TEST_URL = @"https://wwwcie.ups.com/webservices/FreightRate";
        // Web Service Production URL
        const string PRODUCTION_URL = "https://onlinetools.ups.com/webservices/FreightRate";
        private string _LastTransactionID = string.Empty;
        private string _CustomerContext = string.Empty;
        private string _AccountUsername = string.Empty;
        private string _AccountPassword = string.Empty;
        private string _CustomerAccountNumber = string.Empty;
        private string _AccountAccessLicenseNumber = string.Empty;
        private string _AccessToken = string.Empty;
        private string _CertProductID = string.Empty;
        private string _CertProductVersion = string.Empty;
        private string _ShipFromName = string.Empty;
        private string _ShipFromAttention = string.Empty;
        private string _ShipFromAddress1 = string.Empty;
        private string _ShipFromAddress2 = string.Empty;
        private string _ShipFromAddress3 = string.Empty;
        private string _ShipFromCity = string.Empty;
        private string _ShipFromStateProv = string.Empty;
        private string _ShipFromCountry = "US";
        private string _ShipFromPostalCode = string.Empty;
        private string _ShipFromPhone = string.Empty;
        private string _ShipFromEmail = string.Empty;
        private string _ShipToName = string.Empty;
        private string _ShipToAttention = string.Empty;
        private string _ShipToAddress1 = string.Empty;
        private string _ShipToAddress2 = string.Empty;
        private string _ShipToAddress3 = string.Empty;
        private string _ShipToCity = string.Empty;
        private string _ShipToStateProv = string.Empty;
        private string _ShipToCountry = "US";
        private string _ShipToPostalCode = string.Empty;
        private string _ShipToPhone = string.Empty;
        private string _ShipToEmail = string.Empty;
        private string _BillingOptionCode = string.Empty;
        private string _BillingOptionDescription = string.Empty;
        private string _PayerName = string.Empty;
        private string _PayerAttention = string.Empty;
        private string _PayerAddress1 = string.Empty;
        private string _PayerAddress2 = string.Empty;
        private string _PayerAddress3 = string.Empty;
        private string _PayerCity = string.Empty;
        private string _PayerStateProv = string.Empty;
        private string _PayerCountry = "US";
        private string _PayerPostalCode = string.Empty;
        private string _PayerShipperNumber = string.Empty;
        private string _AlternateRateCode = "2";
        private string _ResponseCode = string.Empty;
        private string _RateValue = string.Empty;
        private string _TotalShipmentCharge = string.Empty;
        private FreightRateService rateService;
        private FreightRateRequest RateRequest;
        private FreightRateResponse RateResponse;
        private List<CommodityType> Commodities;
        private bool _UseAlternateRate;

        /// <summary>
        /// Initializes a new UPSFreightRateService class instance.
        /// </summary>
        public UPSFreightRateService()
            : base()
        {
            // Set defaults.
            _TestFlag = false;
            // These placeholder certification values are sent in the transaction context unless
            // the caller overwrites them.
            _CertProductID = "0000";
            _CertProductVersion = "0000";

            // Reset is called before rateService exists. The override touches only fields, so this
            // order is fine.
            Reset();

            // If construction fails, rateService stays null and the object is still returned, with
            // a Failure result. RateGFP would then throw on rateService.
            try
            {
                // Load the UPS Freight Rate Web Service.

                // Set ServicePointManager to use TLL 1.2
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                rateService = new FreightRateService();
                rateService.AllowAutoRedirect = true;
            }
            catch (Exception err)
            {
                UPSWebServiceFunctions.HandleWSException("FreightRate",
                    "Failed to create UPSFreightRateService: FreightRateService creation failed.",
                    this, err, null);

                SetResult(ExtensionLibResultCode.Failure, "Failed to create UPSFreightRateService.");
            }
        }
        /// <summary>
        /// Implements the IUPSFreightRateService.ResultCode property for
        /// COM client access in addition to the generic ExtensionLib.ResultCode
        /// property.
        /// </summary>
        /// <remarks>
        /// This property allows VB6 SB clients to access a ResultCode property
        /// with the same name in addition to the GenericResultCode property
        /// in the ExtensionLib interface. The base class type ExtensionLibResultCode
        /// is marked with the FlagsAttribute which causes it to be exposed to COM
        /// clients as a UInt32 type instead of an Integer type. VB6 clients
        /// prefer the signed integer type because other common methods and
        /// properties are Integers. It also appears that VB6 clients have trouble
        /// using bitwise flags in certain expressions. Therefore, for those clients
        /// that require easy access to the bit flags (like VB6 SB clients) This
        /// property provides a stand-in as a UInt32 instead of a signed Int32.
        /// </remarks>
        uint IUPSFreightRateService.ResultCode
        {
            // This is the flags value reinterpreted as unsigned, with the same bits as
            // _ResultCode.
            get { return (uint)_ResultCode; }
        }

        public string LastTransactionID
        {
            get { return _LastTransactionID; }
        }

        /// <summary>
        /// Gets or sets the CustomerContext property of the Transaction Reference construct.
        /// </summary>
        public string CustomerContext
        {
            get { return _CustomerContext; }
            // Every setter trims its input, so a null assignment from COM throws
            // NullReferenceException.
            set { _CustomerContext = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the UPS account username sent in the UPSSecurity header.
        /// </summary>
        public string AccountUsername
        {
            get { return _AccountUsername; }
            set { _AccountUsername = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the UPS account password sent in the UPSSecurity header.
        /// </summary>
        public string AccountPassword
        {
            get { return _AccountPassword; }
            set { _AccountPassword = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the UPS Access License Number sent in the UPSSecurity header.
        /// </summary>
        public string AccountAccessLicenseNumber
        {
            get { return _AccountAccessLicenseNumber; }
            set { _AccountAccessLicenseNumber = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the UPS Customer Account number.
        /// </summary>
        public string CustomerAccountNumber
        {
            get { return _CustomerAccountNumber; }
            set { _CustomerAccountNumber = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Access Token for UPS OAuth Authentication.
        /// </summary>
        public string AccessToken
        {
            get { return _AccessToken; }
            set { _AccessToken = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the CertProductID for UPS Product Certification and Validation.
        /// </summary>
        public string CertProductID
        {
            get { return _CertProductID; }
            set { _CertProductID = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the CertProductVersion for UPS Product Certification and Validation.
        /// </summary>
        public string CertProductVersion
        {
            get { return _CertProductVersion; }
            set { _CertProductVersion = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Shipper name.
        /// </summary>
        public string ShipFromName
        {
            get { return _ShipFromName; }
            set { _ShipFromName = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Shipper attention name.
        /// </summary>
        public string ShipFromAttention
        {
            get { return _ShipFromAttention; }
            set { _ShipFromAttention = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Shipper Address Line 1.
        /// </summary>
        public string ShipFromAddress1
        {
            get { return _ShipFromAddress1; }
            set { _ShipFromAddress1 = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Shipper Address Line 2.
        /// </summary>
        public string ShipFromAddress2
        {
            get { return _ShipFromAddress2; }
            set { _ShipFromAddress2 = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Shipper Address Line 3.
        /// </summary>
        public string ShipFromAddress3
        {
            get { return _ShipFromAddress3; }
            set { _ShipFromAddress3 = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Shipper city.
        /// </summary>
        public string ShipFromCity
        {
            get { return _ShipFromCity; }
            set { _ShipFromCity = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Shipper state or province.
        /// </summary>
        public string ShipFromStateProv
        {
            get { return _ShipFromStateProv; }
            set { _ShipFromStateProv = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Shipper country code.
        /// </summary>
        public string ShipFromCountry
        {
            get { return _ShipFromCountry; }
            set { _ShipFromCountry = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Shipper postal code.
        /// </summary>
        public string ShipFromPostalCode
        {
            get { return _ShipFromPostalCode; }
            set { _ShipFromPostalCode = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Shipper telephone number.
        /// </summary>
        public string ShipFromPhone
        {
            get { return _ShipFromPhone; }
            set { _ShipFromPhone = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Shipper email address.
        /// </summary>
        public string ShipFromEmail
        {
            get { return _ShipFromEmail; }
            set { _ShipFromEmail = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Recipient name.
        /// </summary>
        public string ShipToName
        {
            get { return _ShipToName; }
            set { _ShipToName = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Recipient attention name.
        /// </summary>
        public string ShipToAttention
        {
            get { return _ShipToAttention; }
            set { _ShipToAttention = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Recipient Address Line 1.
        /// </summary>
        public string ShipToAddress1
        {
            get { return _ShipToAddress1; }
            set { _ShipToAddress1 = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Recipient Address Line 2.
        /// </summary>
        public string ShipToAddress2
        {
            get { return _ShipToAddress2; }
            set { _ShipToAddress2 = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Recipient Address Line 3.
        /// </summary>
        public string ShipToAddress3
        {
            get { return _ShipToAddress3; }
            set { _ShipToAddress3 = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Recipient city.
        /// </summary>
        public string ShipToCity
        {
            get { return _ShipToCity; }
            set { _ShipToCity = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Recipient state or province.
        /// </summary>
        public string ShipToStateProv
        {
            get { return _ShipToStateProv; }
            set { _ShipToStateProv = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Recipient country code.
        /// </summary>
        public string ShipToCountry
        {
            get { return _ShipToCountry; }
            set { _ShipToCountry = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Recipient postal code.
        /// </summary>
        public string ShipToPostalCode
        {
            get { return _ShipToPostalCode; }
            set { _ShipToPostalCode = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Recipient telephone number.
        /// </summary>
        public string ShipToPhone
        {
            get { return _ShipToPhone; }
            set { _ShipToPhone = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Recipient email address.
        /// </summary>
        public string ShipToEmail
        {
            get { return _ShipToEmail; }
            set { _ShipToEmail = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Billing Option code. For example,
        /// UPS Ground Freight is 01, Third Party is 04.
        /// </summary>
        public string BillingOptionCode
        {
            get { return _BillingOptionCode; }
            set { _BillingOptionCode = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the Billing Option description.
        /// </summary>
        public string BillingOptionDescription
        {
            get { return _BillingOptionDescription; }
            set { _BillingOptionDescription = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the payment bearer's name.
        /// </summary>
        public string PayerName
        {
            get { return _PayerName; }
            set { _PayerName = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the payment bearer's attention name.
        /// </summary>
        public string PayerAttention
        {
            get { return _PayerAttention; }
            set { _PayerAttention = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the payment bearer's Address Line 1.
        /// </summary>
        public string PayerAddress1
        {
            get { return _PayerAddress1; }
            set { _PayerAddress1 = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the payment bearer's Address Line 2.
        /// </summary>
        public string PayerAddress2
        {
            get { return _PayerAddress2; }
            set { _PayerAddress2 = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the payment bearer's Address Line 3.
        /// </summary>
        public string PayerAddress3
        {
            get { return _PayerAddress3; }
            set { _PayerAddress3 = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the payment bearer's city.
        /// </summary>
        public string PayerCity
        {
            get { return _PayerCity; }
            set { _PayerCity = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the payment bearer's state or province.
        /// </summary>
        public string PayerStateProv
        {
            get { return _PayerStateProv; }
            set { _PayerStateProv = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the payment bearer's country code.
        /// </summary>
        public string PayerCountry
        {
            get { return _PayerCountry; }
            set { _PayerCountry = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the payment bearer's postal code.
        /// </summary>
        public string PayerPostalCode
        {
            get { return _PayerPostalCode; }
            set { _PayerPostalCode = value.Trim(); }
        }
        /// <summary>
        /// Gets or sets the payment bearer's UPS account number.
        /// </summary>
        public string PayerShipperNumber
        {
            get { return _PayerShipperNumber; }
            set { _PayerShipperNumber = value.Trim(); }
        }

        /// <summary>
        /// Gets the quantity of commodities in the commodities collection.
        /// </summary>
        /// <remarks>
        /// If the commodity collection is null, this property will return -1.
        /// Otherwise, the count of the commodities collection contents will be
        /// returned.
        /// </remarks>
        public int CommodityCount
        {
            get
            {
                // A return of -1 means no list has been created yet, which is different from an
                // empty list returning 0.
                if (Commodities != null) return Commodities.Count;
                else return -1;
            }
        }

        /// <summary>
        /// Gets or sets the flag for enabling alternate rate options. Alternate rate options
        /// may only be used in conjunction with UPS Ground Freight Pricing service. The 
        /// default type of alternate rate is type 2, which is "UPS Ground Freight Pricing only"
        /// </summary>
        public bool UseAlternateRate
        {
            get { return _UseAlternateRate; }
            set { _UseAlternateRate = value; }
        }
        /// <summary>
        /// Gets or sets the alternate rate type code. Alternate rate options
        /// may only be used in conjunction with UPS Ground Freight Pricing service. The 
        /// default type of alternate rate is type 2, which is "UPS Ground Freight Pricing only"
        /// </summary>
        public string AlternateRateCode
        {
            get { return _AlternateRateCode; }
            set { _AlternateRateCode = value.Trim(); }
        }

        /// <summary>
        /// Gets the UPS Ground Freight Pricing response code.
        /// </summary>
        public string ResponseCode
        {
            get { return _ResponseCode; }
        }
        /// <summary>
        /// Gets the GFP base rate from the GFP UPSLib transaction, if applicable. 
        /// </summary>
        public string RateValue
        {
            get { return _RateValue; }
        }
        /// <summary>
        /// Gets the Total GFP Shipment Charge from the GFP UPSLib transaction, if applicable. 
        /// </summary>
        public string TotalShipmentCharge
        {
            get { return _TotalShipmentCharge; }
        }
        /// <summary>
        /// Reset the properties of this service.
        /// </summary>
        public override void Reset()
        {
            // Commodities, addresses and credentials survive Reset. Only request and response
            // state is cleared, so one set of inputs can be rated again.
            RateRequest = null;
            RateResponse = null;
            _ResponseCode = string.Empty;
            _LastTransactionID = string.Empty;
            _ResultString = string.Empty;
            _RateValue = string.Empty;
            _TotalShipmentCharge = string.Empty;
            base.Reset();
        }
        /// <summary>
        /// Create a UPS CommodityType instance.
        /// </summary>
        /// <param name="NumberOfPieces">Number of pieces. For example, "1".</param>
        /// <param name="Description">Freight description. For example, "PALLETS CONTAINING BATTERY BOXES".</param>
        /// <param name="FreightClass">Freight classification number. For example, "175".</param>
        /// <param name="DimUOM">UOM. For example, "IN".</param>
        /// <param name="DimLength">Vendor supplied length. For example, "" or "48".</param>
        /// <param name="DimWidth">Vendor supplied width. For example, "" or "40".</param>
        /// <param name="DimHeight">Vendor supplied height. For example, "" or "48".</param>
        /// <param name="PackagingTypeCode">UPS 2 digit code. For example, "TE".</param>
        /// <param name="PackagingTypeDesc">Packaging type description. For example, "TOTE".</param>
        /// <param name="WeightCode">Weight unit of measurement abbreviation/code. For example, "LBS".</param>
        /// <param name="WeightCodeDesc">Weight unit of measurement description. For example, "POUNDS".</param>
        /// <param name="WeightValue">Weight value. For example, "400".</param>
        /// <returns></returns>
        public bool AddCommodity(
                        string NumberOfPieces,
                        string Description,
                        string FreightClass,
                        string DimUOM,
                        string DimLength,
                        string DimWidth,
                        string DimHeight,
                        string PackagingTypeCode,
                        string PackagingTypeDesc,
                        string WeightCode,
                        string WeightCodeDesc,
                        string WeightValue
                    )
        {
            try
            {
                // The list is created on first use, so RateGFP's null check only fails if no
                // commodity was ever added or cleared.
                if (Commodities == null)
                {
                    Commodities = new List<CommodityType>();
                }

                // Any null argument throws on Trim and is reported as false. A list created above
                // is kept even so.
                CommodityType commodity = new CommodityType() {
                    NumberOfPieces = NumberOfPieces.Trim(),
                    Description = Description.Trim(),
                    FreightClass = FreightClass.Trim()
                };

                RateCodeDescriptionType packagingType = new RateCodeDescriptionType() {
                    Code = PackagingTypeCode.Trim(),
                    Description = PackagingTypeDesc.Trim()
                };
                commodity.PackagingType = packagingType;

                // DimUOM and the dimension arguments are accepted but never attached to the
                // commodity.
                WeightType weight = new WeightType();
                UnitOfMeasurementType UOM = new UnitOfMeasurementType() {
                    Code = WeightCode.Trim(),
                    Description = WeightCodeDesc.Trim()
                };
                weight.UnitOfMeasurement = UOM;
                weight.Value = WeightValue.Trim();

                commodity.Weight = weight;

                Commodities.Add(commodity);

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Clear all existing commodities from the active collection.
        /// </summary>
        public void ClearCommodities()
        {
            // Clearing always leaves a non-null list, so CommodityCount reports 0 afterwards
            // instead of -1.
            if (Commodities != null)
            {
                Commodities.Clear();
            }
            else
            {
                Commodities = new List<CommodityType>();
            }
        }

        /// <summary>
        /// Request a UPS Ground Freight Pricing rate using the established properties.
        /// </summary>
        /// <returns></returns>
        public bool RateGFP()
        {
            _TransLog.Info("UPSLib.UPSFreightRateService.RateGFP");

            // Check for required fields in UPSFreightRateService
            if (Commodities == null || Commodities.Count == 0)
            {
                SetError("An internal error has occured in UPSLib.UPSFreightRateService.RateGFP: Commodities is null or empty. You must add at least one commodity before rating.");
                SetResult(ExtensionLibResultCode.Error, "Failed to retrieve UPS Ground Freight Pricing rate.");
                return false;
            }

            // Reset runs after the commodity check, so a failed check leaves the previous response
            // values visible. It also clears _ResultString before the new request is built.
            Reset();

            UPSSecurity webAuthentication;
            RequestType requestType;
            string TransactionID;
            InitializeRequest(out webAuthentication, out requestType, out TransactionID);

            RateRequest = new FreightRateRequest() { Request = requestType };
            // Credentials are attached to the shared rateService instance and replaced on every
            // call.
            rateService.UPSSecurityValue = webAuthentication;

            // Create the Shipment Construct
            ShipFromType ShipFrom = new ShipFromType() { Name = _ShipFromName, AttentionName = _ShipFromAttention };
            // A fresh AddressType is created for each party. Reusing one instance would make the
            // three parties share an address.
            AddressType Address = new AddressType();
            // Unused address lines are still sent as empty strings, so each address always has
            // three lines.
            Address.AddressLine = new string[] {
                _ShipFromAddress1,
                _ShipFromAddress2,
                _ShipFromAddress3
            };
            Address.City = _ShipFromCity;
            Address.StateProvinceCode = _ShipFromStateProv;
            Address.PostalCode = _ShipFromPostalCode;
            Address.CountryCode = _ShipFromCountry;
            ShipFrom.Address = Address;
            RateRequest.ShipFrom = ShipFrom;

            ShipToType ShipTo = new ShipToType() { Name = _ShipToName, AttentionName = _ShipToAttention };
            Address = new AddressType();
            Address.AddressLine = new string[] {
                _ShipToAddress1,
                _ShipToAddress2,
                _ShipToAddress3
            };
            Address.City = _ShipToCity;
            Address.StateProvinceCode = _ShipToStateProv;
            Address.PostalCode = _ShipToPostalCode;
            Address.CountryCode = _ShipToCountry;
            ShipTo.Address = Address;
            RateRequest.ShipTo = ShipTo;

            // Create the Payment Information construct to establish Shipment Bill Option.
            PaymentInformationType Payment = new PaymentInformationType();
            PayerType Payer = new PayerType() {
                AttentionName = _PayerAttention,
                Name = _PayerName,
                ShipperNumber = _PayerShipperNumber
            };
            Address = new AddressType();
            Address.AddressLine = new string[] {
                _PayerAddress1,
                _PayerAddress2,
                _PayerAddress3
            };
            Address.City = _PayerCity;
            Address.StateProvinceCode = _PayerStateProv;
            Address.PostalCode = _PayerPostalCode;
            Address.CountryCode = _PayerCountry;
            Payer.Address = Address;
            Payment.Payer = Payer;

            RateCodeDescriptionType ShipmentBillingOption = new RateCodeDescriptionType() {
                Code = _BillingOptionCode,
                Description = _BillingOptionDescription
            };
            Payment.ShipmentBillingOption = ShipmentBillingOption;
            _TransLog.Info("Requesting Billing Option: " +
                "Code=" + ShipmentBillingOption.Code + " " +
                "Description=" + ShipmentBillingOption.Description
            );

            // Add PaymentInformationType to FreightRateRequest
            RateRequest.PaymentInformation = Payment;

            // Add the Service Construct
            RateCodeDescriptionType Service = new RateCodeDescriptionType() {
                Code = "308",
                Description = "UPS Ground Freight"
            };
            RateRequest.Service = Service;
            _TransLog.Info("Requesting Carrier Service: Code=" + Service.Code + " Description=" + Service.Description);

            // Add Alternate Rate
            if (_UseAlternateRate)
            {
                RateCodeDescriptionType alternate;
                // An empty code falls back to type 2. Unknown codes are passed through with the
                // description "Other" rather than rejected.
                if (_AlternateRateCode.Length > 0)
                {
                    alternate = new RateCodeDescriptionType();
                    switch (_AlternateRateCode)
                    {
                        case "1":
                            {
                                alternate.Code = "1";
                                alternate.Description = "LTL only";
                                break;
                            }
                        case "2":
                            {
                                alternate.Code = "2";
                                alternate.Description = "GFP Only";
                                break;
                            }
                        case "3":
                            {
                                alternate.Code = "3";
                                alternate.Description = "GFP and LTL";
                                break;
                            }
                        default:
                            {
                                alternate.Code = _AlternateRateCode;
                                alternate.Description = "Other";
                                break;
                            }
                    }
                    RateRequest.AlternateRateOptions = alternate;
                    _TransLog.Info("Enabled Alternate Rate: " +
                        "Code=" + alternate.Code + " " +
                        "Description=" + alternate.Description
                    );
                }
                else
                {
                    alternate = new RateCodeDescriptionType() {
                        Code = "2",
                        Description = "GFP Only"
                    };
                    RateRequest.AlternateRateOptions = alternate;
                    _TransLog.Info("Enabled Alternate Rate (Default): " +
                        "Code=" + alternate.Code + " " +
                        "Description=" + alternate.Description
                    );
                }
            }

            // Add Commodities to FreightRateRequest
            RateRequest.Commodity = Commodities.ToArray();

            // Add Shipment Summary (HandlinUnitTwo)
            HandlingUnitType HandlingUnit = new HandlingUnitType() {
                Quantity = Commodities.Count.ToString()
            };
            // Every commodity is summarised as one loose handling unit each. For example, three
            // AddCommodity calls send Quantity "3" with type LOO.
            RateCodeDescriptionType HandlingUnitType = new RateCodeDescriptionType() {
                Code = "LOO",
                Description = "LOOSE"
            };
            HandlingUnit.Type = HandlingUnitType;
            RateRequest.HandlingUnitTwo = HandlingUnit;

            // The URL logged here was chosen in InitializeRequest, between test and production by
            // _TestFlag.
            _TransLog.InfoFormat("Connecting to UPS Online Tools Web Services ({0})...", rateService.Url);
            try
            {
                // This is the only network call. Failures surface as exceptions and are mapped to
                // result flags below.
                RateResponse = rateService.ProcessFreightRate(RateRequest);
            }
            catch (Exception err)
            {
                #region UPSException
                UPSWebServiceFunctions.HandleWSException("FreightRate",
                    "Exception thrown during UPS Online Tools FreightRate request.",
                    this, err, null);

                // Err on the side of caution that there may have been network issues.
                if (err.GetType() == typeof(SoapException))
                {
                    SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.WebService,
                        "Failed to retrieve UPS Ground Freight Pricing rate.");
                }
                else if (err.GetType() == typeof(CommunicationException))
                {
                    SetResult(
                        ExtensionLibResultCode.Error | ExtensionLibResultCode.Network,
                        "Failed to retrieve UPS Ground Freight Pricing rate."
                    );
                }
                else
                {
                    // Generic failure
                    SetResult(ExtensionLibResultCode.Error,
                        "Failed to retrieve UPS Ground Freight Pricing rate.");
                }

                return false;
                #endregion
            }

            // ParseResponse has already set the result code before this branch runs. Later
            // failures in the branch overwrite it.
            if (ParseResponse("RateResponse", RateResponse))
            {
                // Log rate information to transaction file if available.
                bool haveStandardRate = false;
                if (RateResponse.TotalShipmentCharge != null) {
                    _TransLog.InfoFormat("Rate Total Shipment Charge = {0} ({1})",
                        RateResponse.TotalShipmentCharge.MonetaryValue,
                        RateResponse.TotalShipmentCharge.CurrencyCode
                    );
                    _TotalShipmentCharge = RateResponse.TotalShipmentCharge.MonetaryValue;
                }
                else {
                    _TransLog.Info("Rate Total Shipment Charge is not available for this transaction.");
                    // When no total is returned, "0" is stored rather than an empty string, so
                    // callers read zero instead of blank.
                    _TotalShipmentCharge = "0";
                }

                // Standard Rate Response
                if (RateResponse.Rate != null) {
                    // The loop runs from 0 to GetUpperBound(0) inclusive, so it visits every
                    // element. An empty array has an upper bound of -1 and is skipped.
                    for (int i = 0; i <= RateResponse.Rate.GetUpperBound(0); i++) {
                        RateType rt = RateResponse.Rate[i];
                        string UOM = string.Empty;
                        // Factor is dereferenced without a null check, so every rate item must
                        // carry a Factor. Only the unit is optional, and it logs as NO_UOM when
                        // absent.
                        if (rt.Factor.UnitOfMeasurement != null) {
                            UOM = rt.Factor.UnitOfMeasurement.Code;
                        }
                        else {
                            UOM = "NO_UOM";
                        }

                        _TransLog.InfoFormat(
                            "Standard Freight Rate Item {0}: Code={1} Description={2} Value={3} ({4})",
                            (i + 1).ToString(), rt.Type.Code, rt.Type.Description, rt.Factor.Value, UOM
                        );
                        // AFTR_DSCNT marks the base rate. If it appears more than once, the last
                        // match is kept.
                        if (rt.Type.Code == "AFTR_DSCNT") {
                            _TransLog.InfoFormat("Standard Freight Base Rate = {0} ({1})",
                                rt.Factor.Value, UOM
                            );
                            _RateValue = rt.Factor.Value;
                            haveStandardRate = true;
                        }
                    }
                }

                // Alternate Rate Response contains AlternateRatesResponse
                // after the Rate type node. It appears to only be used for
                // logging purposes.
                if (_UseAlternateRate) {
                    // A missing alternate block only raises a warning. The call can still succeed
                    // on the standard base rate.
                    if (RateResponse.AlternateRatesResponse != null) {
                        for (int a = 0; a <= RateResponse.AlternateRatesResponse.GetUpperBound(0); a++) {
                            AlternateRatesResponseType AltRate = RateResponse.AlternateRatesResponse[a];
                            _TransLog.InfoFormat(
                                "Alternate Rate Type {0}: Code={1} Description={2}",
                                (a + 1).ToString(), AltRate.AlternateRateType.Code,
                                AltRate.AlternateRateType.Description
                            );

                            // This loop assumes every alternate entry carries a Rate array. A null
                            // array throws here, outside the try block.
                            for (int x = 0; x <= AltRate.Rate.GetUpperBound(0); x++) {
                                RateType rt = AltRate.Rate[x];
                                string UOM = string.Empty;
                                if (rt.Factor.UnitOfMeasurement != null) {
                                    UOM = rt.Factor.UnitOfMeasurement.Code;
                                }
                                else {
                                    UOM = "NO_UOM";
                                }

                                _TransLog.InfoFormat(
                                    "    + Alternate Rate Item {0}: Code={1} Description={2} Value={3} ({4})",
                                    (x + 1).ToString(), rt.Type.Code, rt.Type.Description,
                                    rt.Factor.Value, UOM
                                );

                                // An AFTR_DSCNT item here overwrites any base rate taken from the
                                // standard list. When there are several, the last one read wins,
                                // so the alternate list takes precedence over the standard list.
                                if (rt.Type.Code == "AFTR_DSCNT") {
                                    _TransLog.InfoFormat("    ! Selected {0} Base Rate = {1} ({2})",
                                        AltRate.AlternateRateType.Description,
                                        rt.Factor.Value, UOM
                                    );
                                    _RateValue = rt.Factor.Value;
                                    haveStandardRate = true;
                                }
                            }
                        }
                    }
                    else {
                        SetWarningAlert("Alternate Rate was requested for this transaction " +
                            "but was not provided by the Web Service.", "UPSLib"
                        );
                    }
                }

                // Success depends on finding an AFTR_DSCNT item in either the standard or the
                // alternate rates. A status "1" response with no such item still fails here, after
                // the total charge has already been stored.
                if (!haveStandardRate) {
                    SetError("Unable to locate GFP Base Rate (AFTR_DSCNT) in rate response.");
                    SetResult(ExtensionLibResultCode.Error, "Failed to retrieve UPS Ground Freight Pricing rate.");
                    return false;
                }

                return true;
            }
            else
            {
                //ParseResponse assigns success status to the web service response code as handled.
                return false;
            }
        }

        /// <summary>
        /// Initialize the common request options.
        /// </summary>
        /// <param name="webAuthentication"></param>
        /// <param name="requestType"></param>
        /// <param name="TransactionID"></param>
        private void InitializeRequest(out UPSSecurity webAuthentication,
                                        out RequestType requestType,
                                        out string TransactionID)
        {
            // Get certifiation info from assembly attributes.
            string CertProductStamp = ReqExtDefines.GetProductStamp();
            string CertProductName = ReqExtDefines.GetProductSuite(Properties.Resources.DefaultProductSuite);

            // Random number for transaction identifier if no other is specified.
            TransactionID = Utils.GetRandomHexNumber(10);

            _TransLog.InfoFormat("{0} ({1}) [CID: {2} CV: {3}]", CertProductName, CertProductStamp,
                _CertProductID, _CertProductVersion);

            // UPS Web Service Access (URL) - Test or Production
            if (_TestFlag)
            {
                rateService.Url = Utils.ApplyTestHost(UPSFreightRateService.TEST_URL);
                _TransLog.Info(@"TEST MODE ENABLED. Using Customer Integration Environment server.");
            }
            else
            {
                rateService.Url = UPSFreightRateService.PRODUCTION_URL;
                _TransLog.Info(@"PRODUCTION MODE ENABLED.");
            }

            // Set Transaction context.
            string customerTransactionId;
            // A caller-supplied CustomerContext replaces the random ID, both in the request and in
            // LastTransactionID.
            if (_CustomerContext.Length > 0) {
			    customerTransactionId = string.Format("{0} ({1}) [CID: {2} CV: {3}] {4}", CertProductName,
                    CertProductStamp, _CertProductID, _CertProductVersion, _CustomerContext);
                _LastTransactionID = _CustomerContext;
			}
			else {
			    customerTransactionId = string.Format("{0} ({1}) [CID: {2} CV: {3}] {4}", CertProductName,
                    CertProductStamp, _CertProductID, _CertProductVersion, TransactionID);
                _LastTransactionID = TransactionID;
			}

            // Build the request type syntax
            requestType = new RequestType();
            // The request option is a single space rather than an empty array. The inline note
            // marks it as required by the service.
            requestType.RequestOption = new string[] { " " }; //REQUIRED!!!
            requestType.TransactionReference = new TransactionReferenceType() {
                CustomerContext = customerTransactionId
            };

            string lastTransactionId = _LastTransactionID;
            _TransLog.InfoFormat("Transaction ID: {0}", lastTransactionId);

            // Setup web authentication accounts and tokens
            webAuthentication = new UPSSecurity();
            UPSSecurityServiceAccessToken serviceToken = new UPSSecurityServiceAccessToken() {
                AccessLicenseNumber = _AccountAccessLicenseNumber
            };
            webAuthentication.ServiceAccessToken = serviceToken;
            // A "TEST" prefix only produces a warning. The request is still sent.
            if (_AccountAccessLicenseNumber.StartsWith("TEST")) {
                _TransLog.InfoFormat("It appears you are using a test Access License Number. This will likely cause an authentication failure.");
                SetWarningAlert("It appears you are using a test Access License Number. This will likely cause an authentication failure.", "UPSLib");
            }

            // Username Token
            UPSSecurityUsernameToken usrName = new UPSSecurityUsernameToken() {
                Username = _AccountUsername,
                Password = _AccountPassword
            };
            webAuthentication.UsernameToken = usrName;
        }

        /// <summary>
        /// This method contains error handling for response operations. 
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="response"></param>
        /// <returns>Returns true if the response is successful.</returns>
        private bool ParseResponse(string operation, object response)
        {
            // The ID is read once here so that the alerts and both result messages all quote the
            // same transaction.
            string TransID = _LastTransactionID;
            CodeDescriptionType ResponseStatus = null;
            CodeDescriptionType[] Alert = null;

            // The type check is exact. A subclass of FreightRateResponse would leave
            // ResponseStatus null.
            if(response.GetType() == typeof(FreightRateResponse)) {
                FreightRateResponse resp = (FreightRateResponse)response;
                ResponseStatus = resp.Response.ResponseStatus;
                Alert = resp.Response.Alert;

                _TransLog.InfoFormat("Freight Rate Response: Status Code={0} Result={1}",
                    ResponseStatus.Code, ResponseStatus.Description);
                // GetUpperBound(0) + 1 is the alert count. For example, three alerts give an upper
                // bound of 2, which logs as 3. A null array logs 0.
                _TransLog.InfoFormat("Freight Rate Response: Response Alert Count={0}",
                    (Alert != null ? Alert.GetUpperBound(0) + 1 : 0).ToString());
            }

            if(Alert != null) {
                // Alerts are forwarded under the transaction ID captured above, so they are tied
                // to the same ID that appears in the result string.
                UPSWebServiceFunctions.SetUPSAlerts<CodeDescriptionType>(this, Alert, TransID);
            }

            // ResponseStatus stays null when the response is not a FreightRateResponse, so this
            // line depends on RateGFP passing only that type.
            _ResponseCode = ResponseStatus.Code;

            // Only status code "1" counts as success. Any other code, including an empty one, sets
            // Error and WebService and returns false, even when the response itself arrived
            // without an exception.
            if(_ResponseCode == "1")
            {
                SetResult(ExtensionLibResultCode.Success,
                    "UPS Online Tools response for " + operation +
                    " transaction " + TransID + " was successful.");

                return true;
            }
            else
            {
                SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.WebService,
                    "UPS Online Tools response for " + operation +
                    " transaction " + TransID + " indicates one or more errors.");

                return false;
            }
        }

        /// <summary>
        /// Implement the Dispose mehtod for all UPS libraries.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this._IsDisposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // rateService can be null when the constructor failed.
                    if (rateService != null)
                    {
                        rateService.Dispose();
                    }
                }
                // Reset runs for both disposing and finalizer paths. It only nulls fields and
                // calls base.Reset.
                Reset();

                // Note disposing has been done.
                base.Dispose(disposing);
                // The flag is set after base.Dispose, so a second call does nothing.
                this._IsDisposed = true;
            }
        }
    }

}
