using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Brirero.Parcel.UPSLib.Rating
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class TimeInTransit_ServiceSummary 
    {
        /// <summary>
        /// The guarantee flag will be the word "YES" if the charges are part of a service guarantee. The guarantee also 
        ///identifies the payment form(s) the customer used to charge the item(s) in part or in full. For additional details, 
        ///go to http://www.ups.com/guarantee
        /// </summary>
        [JsonProperty("GuaranteedIndicator", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string GuaranteedIndicator { get; set; }

        /// <summary>
        /// The disclaimer lists charges within a service guarantee.
        /// </summary>
        [JsonProperty("Disclaimer", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Disclaimer { get; set; }

        /// <summary>
        /// If shipment is a Saturday delivery, then this element will contain a "SAT" string. Else if the shipment is not a 
        ///Saturday delivery, this element will contain a "NONSAT" string.
        /// </summary>
        [JsonProperty("SaturdayDelivery", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string SaturdayDelivery { get; set; }

        /// <summary>
        /// The Saturday Delivery disclaimer article applicable for Saturday Delivery service.
        /// </summary>
        [JsonProperty("SaturdayDeliveryDisclaimer", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string SaturdayDeliveryDisclaimer { get; set; }

        /// <summary>
        /// If shipment is a Sunday delivery, then this element will contain a "SUN" string. Else if the shipment is not a 
        ///Sunday delivery, this element will contain a "NONSUN" string.
        /// </summary>
        [JsonProperty("SundayDelivery", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string SundayDelivery { get; set; }

        /// <summary>
        /// The Sunday Delivery disclaimer article applicable for Sunday Delivery service.
        /// </summary>
        [JsonProperty("SundayDeliveryDisclaimer", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string SundayDeliveryDisclaimer { get; set; }

        private IDictionary<string, object> _additionalProperties;

        /// <summary>
        /// Gets and sets the additional properties
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }

        [JsonProperty("Service", Required = Required.Always)]
        [Required]
        public ServiceSummary_Service Service { get; set; } = new ServiceSummary_Service();

        [JsonProperty("EstimatedArrival", Required = Required.Always)]
        [Required]
        public ServiceSummary_EstimatedArrival EstimatedArrival { get; set; } = new ServiceSummary_EstimatedArrival();


    }
}
