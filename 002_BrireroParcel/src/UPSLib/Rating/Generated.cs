namespace Brirero.Parcel.UPSLib.Rating
{
    #pragma warning disable // Disable all warnings

    /// <summary>Shipment package information.</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class Shipment_Package
    {
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties;

        /// <summary>Packaging Type specifies the type of packaging used by the packager.</summary>
        [Newtonsoft.Json.JsonProperty("PackagingType", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Package_PackagingType PackagingType { get; set; }

        /// <summary>The length, width and height of the package. Valid when UnitOfMeasurement/Code = IN or CM. Deprecated for Cargo (Freight) Shipments.</summary>
        [Newtonsoft.Json.JsonProperty("Dimensions", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Package_Dimensions Dimensions { get; set; }

        [Newtonsoft.Json.JsonProperty("DimWeight", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Package_DimWeight DimWeight { get; set; }

        /// <summary>The weight of the package and the unit of measurement. Weight and Unit of Measurement must be passed for packages that do not use a standard UPS Packaging Type. For Rating Freight, this field is required.</summary>
        [Newtonsoft.Json.JsonProperty("PackageWeight", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Package_PackageWeight PackageWeight { get; set; }

        /// <summary>This element identifies the customized freight pricing negotiated between the shipper and UPS. Commodity data is used to verify the shipment against the appropriate freight tariff when multiple tariffs are in effect. Deprecated for Cargo (Freight) shipments.</summary>
        [Newtonsoft.Json.JsonProperty("Commodity", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Package_Commodity Commodity { get; set; }

        /// <summary>LargePackageIndicator identifies a package as a large package based on its dimensions. Send a value of 'Y' to set the indicator. For Ground shipments, this indicator is only valid for shipments with COD accessorial and UPS will indicate package size based on dimensions. If service is Ground Intra-LOC MI, the accessorial Package Segregation Indicator should be submitted. Ground Intra-LOC MI packages can only be identified as either large or not large.</summary>
        [Newtonsoft.Json.JsonProperty("LargePackageIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string LargePackageIndicator { get; set; }

        /// <summary>Additional Package Options</summary>
        [Newtonsoft.Json.JsonProperty("PackageServiceOptions", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Package_PackageServiceOptions PackageServiceOptions { get; set; }

        /// <summary>Indicates whether additional handling is performed on the package.</summary>
        [Newtonsoft.Json.JsonProperty("AdditionalHandlingIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string AdditionalHandlingIndicator { get; set; }

        /// <summary>SimpleRate Object Indicates the use of SimpleRate</summary>
        [Newtonsoft.Json.JsonProperty("SimpleRate", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Package_SimpleRate SimpleRate { get; set; }

        [Newtonsoft.Json.JsonProperty("UPSPremier", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Package_UPSPremier UPSPremier { get; set; }

        [Newtonsoft.Json.JsonProperty("OversizeIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string OversizeIndicator { get; set; }

        /// <summary>Applicable to Multiple Piece UPS Freight shipments. Valid values of '01' and '02' result in UPS performing weight break calculations to determine minimum billable weight.</summary>
        [Newtonsoft.Json.JsonProperty("MinimumBillableWeightIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string MinimumBillableWeightIndicator { get; set; }

        [Newtonsoft.Json.JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }
    }

    /// <summary>Additional Package Options</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class Package_PackageServiceOptions
    {
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties;

        /// <summary>DeliveryConfirmation is used to request signature service from UPS.</summary>
        [Newtonsoft.Json.JsonProperty("DeliveryConfirmation", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public PackageServiceOptions_DeliveryConfirmation DeliveryConfirmation { get; set; }

        [Newtonsoft.Json.JsonProperty("AccessPointCOD", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public PackageServiceOptions_AccessPointCOD AccessPointCOD { get; set; }

        /// <summary>The container that allows the value of the COD to be submitted</summary>
        [Newtonsoft.Json.JsonProperty("COD", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public PackageServiceOptions_COD COD { get; set; }

        /// <summary>A container used to indicate a Declared Value will be submitted and to provide the MonetaryValue (declared value amount) itself.</summary>
        [Newtonsoft.Json.JsonProperty("DeclaredValue", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public PackageServiceOptions_DeclaredValue DeclaredValue { get; set; }

        [Newtonsoft.Json.JsonProperty("ShipperDeclaredValue", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public PackageServiceOptions_ShipperDeclaredValue ShipperDeclaredValue { get; set; }

        [Newtonsoft.Json.JsonProperty("ShipperReleaseIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ShipperReleaseIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("ProactiveIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ProactiveIndicator { get; set; }

        /// <summary>Indicates this package requires refrigeration.</summary>
        [Newtonsoft.Json.JsonProperty("RefrigerationIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefrigerationIndicator { get; set; }

        /// <summary>Insurance</summary>
        [Newtonsoft.Json.JsonProperty("Insurance", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public PackageServiceOptions_Insurance Insurance { get; set; }

        /// <summary>This indicator qualifies a package for UPS Premium Care services. Send a value of 'Y' to request the service.</summary>
        [Newtonsoft.Json.JsonProperty("UPSPremiumCareIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string UPSPremiumCareIndicator { get; set; }

        /// <summary>Hazardous materials in containers of any size are subject to special handling and must be packaged as specified in 49 CFR. This object contains various indicators which must be set to identify the type of material being shipped and for customs information if the package is being shipped internationally.</summary>
        [Newtonsoft.Json.JsonProperty("HazMat", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public PackageServiceOptions_HazMat HazMat { get; set; }

        /// <summary>Contains data about dry ice for the package</summary>
        [Newtonsoft.Json.JsonProperty("DryIce", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public PackageServiceOptions_DryIce DryIce { get; set; }

        [Newtonsoft.Json.JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }
    }
}
