namespace Brirero.Parcel.UPSLib.Rating
{
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Xml.Serialization;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class ShipmentServiceOptions_RestrictedArticles
    {
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties;

        [Newtonsoft.Json.JsonProperty("AlcoholicBeveragesIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string AlcoholicBeveragesIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("DiagnosticSpecimensIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string DiagnosticSpecimensIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("PerishablesIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PerishablesIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("PlantsIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PlantsIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("SeedsIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string SeedsIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("SpecialExceptionsIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string SpecialExceptionsIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("TobaccoIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string TobaccoIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("ECigarettesIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ECigarettesIndicator { get; set; }

        [Newtonsoft.Json.JsonProperty("HempCBDIndicator", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string HempCBDIndicator { get; set; }

        [Newtonsoft.Json.JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }
    }
}
