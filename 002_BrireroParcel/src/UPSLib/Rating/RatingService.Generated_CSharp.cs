namespace Brirero.Parcel.UPSLib.Rating
{
    #pragma warning disable // Disable all warnings

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class Shipment_ShipmentServiceOptions
    {
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties;

        [Newtonsoft.Json.JsonProperty("SaturdayPickupIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string SaturdayPickupIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("SaturdayDeliveryIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string SaturdayDeliveryIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("SundayDeliveryIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string SundayDeliveryIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("AvailableServicesOption", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [System.ComponentModel.DataAnnotations.StringLength(1, MinimumLength = 1)]
        public string AvailableServicesOption { get; set; }

        [Newtonsoft.Json.JsonProperty("AccessPointCOD", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ShipmentServiceOptions_AccessPointCOD AccessPointCOD { get; set; }

        [Newtonsoft.Json.JsonProperty("DeliverToAddresseeOnlyIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string DeliverToAddresseeOnlyIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("DirectDeliveryOnlyIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string DirectDeliveryOnlyIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("COD", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ShipmentServiceOptions_COD COD { get; set; }

        [Newtonsoft.Json.JsonProperty("DeliveryConfirmation", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ShipmentServiceOptions_DeliveryConfirmation DeliveryConfirmation { get; set; }

        [Newtonsoft.Json.JsonProperty("ReturnOfDocumentIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ReturnOfDocumentIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("UPScarbonneutralIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string UPScarbonneutralIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("CertificateOfOriginIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string CertificateOfOriginIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("PickupOptions", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ShipmentServiceOptions_PickupOptions PickupOptions { get; set; }

        [Newtonsoft.Json.JsonProperty("DeliveryOptions", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ShipmentServiceOptions_DeliveryOptions DeliveryOptions { get; set; }

        [Newtonsoft.Json.JsonProperty("RestrictedArticles", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ShipmentServiceOptions_RestrictedArticles RestrictedArticles { get; set; }

        [Newtonsoft.Json.JsonProperty("ShipperExportDeclarationIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ShipperExportDeclarationIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("CommercialInvoiceRemovalIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string CommercialInvoiceRemovalIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("ImportControl", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ShipmentServiceOptions_ImportControl ImportControl { get; set; }

        [Newtonsoft.Json.JsonProperty("ReturnService", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ShipmentServiceOptions_ReturnService ReturnService { get; set; }

        [Newtonsoft.Json.JsonProperty("SDLShipmentIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string SDLShipmentIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("EPRAIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string EPRAIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("InsideDelivery", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [System.ComponentModel.DataAnnotations.StringLength(2, MinimumLength = 2)]
        public string InsideDelivery { get; set; }

        [Newtonsoft.Json.JsonProperty("ItemDisposalIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ItemDisposalIndicator { get; set; }

        [Newtonsoft.Json.JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }
    }
}

#pragma warning restore  // Enable all warnings
