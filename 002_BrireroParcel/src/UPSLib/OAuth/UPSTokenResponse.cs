using System;
using System.Text.Json.Serialization;

namespace Brirero.Parcel.UPSLib.OAuth
{
    /// <summary>
    /// The token answer of the UPS OAuth token and refresh requests. UPS sends every field as text;
    /// the times are Unix milliseconds and the lifetimes seconds.
    /// </summary>
    public class UPSTokenResponse
    {
        public string access_token { get; set; }
        public string expires_in { get; set; }
        public string issued_at { get; set; }
        public string status { get; set; }

        public string refresh_token { get; set; }
        public string refresh_token_expires_in { get; set; }
        public string refresh_token_issued_at { get; set; }
        public string refresh_token_status { get; set; }
        public string refresh_count { get; set; }

        /// <summary>
        /// Local time the answer arrived; set by the caller, not read from the JSON.
        /// </summary>
        [JsonIgnore]
        public DateTime response_timestamp { get; set; }

        /// <summary>
        /// A summary for the log, without the tokens.
        /// </summary>
        public override string ToString()
        {
            return $"status={status}, issued_at={issued_at}, expires_in={expires_in}, refresh_token_status={refresh_token_status}, "
                + $"refresh_token_issued_at={refresh_token_issued_at}, refresh_token_expires_in={refresh_token_expires_in}, refresh_count={refresh_count}, received={response_timestamp}";
        }
    }
}
