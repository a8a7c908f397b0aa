namespace Brirero.Parcel.UPSLib.Rating
{
    using System = global::System;
    using Newtonsoft = global::Newtonsoft;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class RatedShipment_RatedPackage
    {
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties;

        [Newtonsoft.Json.JsonProperty("BaseServiceCharge", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public RatedPackage_BaseServiceCharge BaseServiceCharge { get; set; }

        [Newtonsoft.Json.JsonProperty("TransportationCharges", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public RatedPackage_TransportationCharges TransportationCharges { get; set; }

        [Newtonsoft.Json.JsonProperty("ServiceOptionsCharges", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public RatedPackage_ServiceOptionsCharges ServiceOptionsCharges { get; set; }

        [Newtonsoft.Json.JsonProperty("TotalCharges", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public RatedPackage_TotalCharges TotalCharges { get; set; }

        [Newtonsoft.Json.JsonProperty("Weight", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Weight { get; set; }

        [Newtonsoft.Json.JsonProperty("BillingWeight", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public RatedPackage_BillingWeight BillingWeight { get; set; }

        [Newtonsoft.Json.JsonProperty("Accessorial", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<RatedPackage_Accessorial> Accessorial { get; set; }

        [Newtonsoft.Json.JsonProperty("ItemizedCharges", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<RatedPackage_ItemizedCharges> ItemizedCharges { get; set; }

        [Newtonsoft.Json.JsonProperty("NegotiatedCharges", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public RatedPackage_NegotiatedCharges NegotiatedCharges { get; set; }

        [Newtonsoft.Json.JsonProperty("SimpleRate", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public RatedPackage_SimpleRate SimpleRate { get; set; }

        [Newtonsoft.Json.JsonProperty("RateModifier", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<RatedPackage_RateModifier> RateModifier { get; set; }

        [Newtonsoft.Json.JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }

    }

}
