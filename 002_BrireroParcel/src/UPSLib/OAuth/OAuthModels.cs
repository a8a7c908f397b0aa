/*
 * Models the UPS OAuth error payload and the access and refresh tokens, and attaches a token to
 * outgoing WCF calls. A token response is read into a token object through RefreshFrom, which sets
 * the token text, a padded expiry time, the status and the issue time, and marks it as holding
 * data. Callers then use IsRefreshRequired to decide when to ask for a new token. ToSecureString
 * and FromSecureString move the token to and from an AES-encrypted Base64 form, using the key and
 * IV shared by all instances. UPSOAuthMsgInspector sends a token string as an HTTP header on each
 * request.
 */
using Brirero.Parcel.UPSLib.OAuth;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.IO;

namespace Brirero.Parcel.UPSLib.OAuth
{
    public class UPSOAuthErrorResponse
    {
        public UPSOAuthErrorList response { get; set; }
        /// <summary>
        /// The result is never null: with no response or no errors it is an empty list, so callers
        /// can iterate it without checks.
        /// </summary>
        public List<UPSOAuthError> AsList() => response != null ? response.AsList() : new List<UPSOAuthError>();
    }

    public class UPSOAuthErrorList
    {
        public UPSOAuthError[] errors { get; set; }
        /// <summary>
        /// Copies the array into a new list, so changes to the list do not touch the errors array.
        /// </summary>
        public List<UPSOAuthError> AsList() => errors != null ? new List<UPSOAuthError>(errors) : new List<UPSOAuthError>();
    }

    public class UPSOAuthError
    {
        public string code { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// Once registered on a WCF client, this runs for each outgoing message and adds the token
    /// given at construction.
    /// </summary>
    public class UPSOAuthMsgInspector : IClientMessageInspector
    {
        private readonly string _authToken;

        public UPSOAuthMsgInspector(string authToken)
        {
            _authToken = authToken;
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            var httpRequestProperty = new HttpRequestMessageProperty();

            httpRequestProperty.Headers.Add("Auth-Token", _authToken);
            // Setting the property by name replaces any HTTP request property already on the
            // message, along with the headers it carried.
            request.Properties[HttpRequestMessageProperty.Name] = httpRequestProperty;

            // The null correlation state is what AfterReceiveReply receives.
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            // No implementation needed for this method
        }
    }

    public class UPSOAuthRefreshToken: UPSOAuthTokenBase
    {
        public UPSOAuthRefreshToken() { }

        public UPSOAuthRefreshToken(UPSTokenResponse tokenResponse)
        {
            RefreshFrom(tokenResponse);
        }

        /// <summary>
        /// The count comes from refresh_count in the response and is 0 when that field is absent.
        /// </summary>
        public int RefreshCount { get; set; }

        public override void Clear()
        {
            base.Clear();
            // The count is reset together with the base fields, so a cleared token reports zero
            // refreshes.
            RefreshCount = 0;
        }

        public override bool RefreshFrom(UPSTokenResponse tokenResponse)
        {
            // double.Parse throws on a missing or non-numeric value, and the token is then left
            // unchanged because no field has been set yet.
            var expireseIn = double.Parse(tokenResponse.refresh_token_expires_in);

            _Token = tokenResponse.refresh_token;

            // Pad the expiration of 1 minute
            if (expireseIn > 60)
                expireseIn -= 60;

            // For example, refresh_token_expires_in "86400" gives an expiry 86340 seconds after
            // response_timestamp. A lifetime of 60 seconds or less is used unpadded.
            ExpiryDate = tokenResponse.response_timestamp.AddSeconds(expireseIn);

            LastStatus = tokenResponse.refresh_token_status;

            // refresh_token_issued_at is Unix time in milliseconds. It is turned into UTC and then
            // into local time, to match the DateTime.Now comparisons in IsRefreshRequired.
            TimeIssued = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(tokenResponse.refresh_token_issued_at)).UtcDateTime.ToLocalTime();

            RefreshCount = tokenResponse.refresh_count != null ? int.Parse(tokenResponse.refresh_count) : 0;

            HasData = true;

            return true;
        }

        public override string ToSummaryString()
        {
            return HasData? $"Refresh Token issued on {TimeIssued}, expires on {ExpiryDate}, last status is \"{LastStatus}\", refreshed {RefreshCount} time(s)." : "Refresh Token is empty.";
        }
    }

    public class UPSOAuthToken : UPSOAuthTokenBase
    {
        public UPSOAuthToken() { }

        public UPSOAuthToken(UPSTokenResponse tokenResponse)
        {
            RefreshFrom(tokenResponse);
        }

        public override bool RefreshFrom(UPSTokenResponse tokenResponse)
        {
            // This reads the access-token fields expires_in, access_token, status and issued_at,
            // not the refresh_token ones read by UPSOAuthRefreshToken.
            var expireseIn = double.Parse(tokenResponse.expires_in);

            _Token = tokenResponse.access_token;

            // Pad the expiration of 1 minute
            if (expireseIn > 60)
                expireseIn -= 60;

            // For example, expires_in "3599" gives an expiry 3539 seconds after
            // response_timestamp.
            ExpiryDate = tokenResponse.response_timestamp.AddSeconds(expireseIn);

            LastStatus = tokenResponse.status;

            TimeIssued = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(tokenResponse.issued_at)).UtcDateTime.ToLocalTime();

            HasData = true;

            return true;
        }
    }

    public abstract class UPSOAuthTokenBase
    {
        protected String _Token = string.Empty;
        /// <summary>
        /// Becomes true after RefreshFrom, the Token setter or a successful FromSecureString, and
        /// false only after Clear.
        /// </summary>
        public bool HasData { get; protected set; }

        public abstract bool RefreshFrom(UPSTokenResponse tokenResponse);

        public String Token
        {
            set
            {
                _Token = value;
                // Assigning any value, including an empty string, marks the token as holding data.
                HasData = true;
            }
            get
            {
                return _Token;
            }
        }

        public DateTime TimeIssued { get; set; }
        public DateTime ExpiryDate { get; set; }
        public string LastStatus { get; set; }

        public virtual void Clear()
        {
            _Token = string.Empty;
            TimeIssued = DateTime.MinValue;
            ExpiryDate = DateTime.MinValue;
            LastStatus = string.Empty;
            HasData = false;
        }

        /// <summary>
        /// Returns true when there is no data, when the expiry time has passed, or when the time
        /// left is shorter than BufferRange. For example, with 4 minutes left and a 5-minute buffer
        /// it returns true. With 10 minutes left and the same buffer it returns false.
        /// </summary>
        public bool IsRefreshRequired(TimeSpan BufferRange)
        {
            var refreshTimespan = TimeSpan.Zero;

            if (!HasData)
                return true;

            if (DateTime.Now >= ExpiryDate)
                return true;

            refreshTimespan = ExpiryDate - DateTime.Now;

            if (BufferRange.TotalSeconds > 0)
            {
                if (refreshTimespan < BufferRange)
                    refreshTimespan = TimeSpan.Zero;
                else
                    refreshTimespan.Subtract(BufferRange);
            }

            return (refreshTimespan <= TimeSpan.Zero);
        }

        // convert encrypted string to raw 
        public bool FromSecureString(String EncString)
        {
            // If decryption throws, for bad Base64 or bad padding, _Token and HasData keep their
            // earlier values.
            try
            {
                _Token = DecryptString(EncString);
            }
            catch
            {
                return false;
            }

            HasData = true;

            return true;
        }

        // Placeholder key material; supply the real 256-bit key and 128-bit IV.
        private static readonly byte[] _k = new byte[32];
        /// <summary>
        /// EncryptString and DecryptString must use the same key and IV, or tokens saved by one
        /// cannot be read back by the other.
        /// </summary>
        private static readonly byte[] _v = new byte[16];

        public override string ToString()
        {
            // Returns the token in plain text. ToSecureString is the encrypted form.
            return HasData ? _Token : string.Empty;
        }

        public virtual string ToSummaryString()
        {
            // This text says "Access Token". UPSOAuthRefreshToken overrides it with its own
            // wording.
            return HasData ? $"Access Token issued on {TimeIssued}, expires on {ExpiryDate}, last status is \"{LastStatus}\"." : "Access Token is empty.";
        }

        public string ToSecureString()
        {
            var encString = string.Empty;

            if (HasData)
            {
                try
                {
                    // Any encryption failure yields an empty string, the same result as an empty
                    // token, so callers cannot tell the two cases apart.
                    encString = EncryptString(_Token);
                }
                catch
                {
                    return string.Empty;
                }

                return encString;
            }

            return string.Empty;
        }

        protected string EncryptString(string plainText)
        {
            ICryptoTransform aesEncryptor;
            byte[] cipherText;

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = _k;
                aesAlg.IV = _v;

                aesEncryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (var memoryStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, aesEncryptor, CryptoStreamMode.Write))
                    using (var streamWriter = new StreamWriter(cryptoStream))
                    {
                        // Disposing the writer and the crypto stream flushes the final padded
                        // block. ToArray is therefore called only after the inner using blocks
                        // close.
                        streamWriter.Write(plainText);
                    }
                    cipherText = memoryStream.ToArray();
                }
            }

            return Convert.ToBase64String(cipherText);
        }

        protected string DecryptString(string cipherText)
        {
            // Exceptions here and in decryption reach the caller. FromSecureString catches them
            // and returns false.
            var bcipherText = Convert.FromBase64String(cipherText);

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = _k;
                aesAlg.IV = _v;

                var aesDecryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (var memoryStream = new MemoryStream(bcipherText))
                using (var cryptoStream = new CryptoStream(memoryStream, aesDecryptor, CryptoStreamMode.Read))
                using (var streamReader = new StreamReader(cryptoStream))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }
    }
}
