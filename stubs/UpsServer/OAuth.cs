// Stand-in for the UPS OAuth sign-in service (authorization-code grant), used by UPSLib.UPSOAuthProvider.
// Rules it answers by:
// - /security/v1/oauth/authorize?client_id&redirect_uri&response_type=code&state: a known client with its registered
//   redirect_uri is sent (302) to this service's own sign-in page; the sign-in page signs the user in at once and
//   sends (302) the browser to redirect_uri with a fresh single-use code and the same state.
// - /security/v1/oauth/token (grant_type=authorization_code, code, redirect_uri) and /security/v1/oauth/refresh
//   (grant_type=refresh_token, refresh_token) need the client's Basic credentials and a code or refresh token this
//   service issued to that client; they answer the token JSON (all fields text) with the times of the moment asked.
//   A refresh issues a new access token, keeps the refresh token and counts the refresh.
// - Anything else is refused as UPS reports errors: {"response":{"errors":[{"code":..,"message":..}]}}.
// The only client is the placeholder pair the plug-in sends (its CLIENT_ID and CLIENT_SEC).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace UpsServer
{
	public static partial class Server
	{
		private const string OAuthClientId = "YOUR_UPS_CLIENT_ID";
		private const string OAuthClientSecret = "YOUR_UPS_CLIENT_SECRET";
		private const string OAuthRedirectUri = "http://localhost:26080/upsolt";
		private const long AccessTokenSeconds = 14399;
		private const long RefreshTokenSeconds = 5183999;

		private sealed class Grant
		{
			public string RedirectUri, State, Token;
			public long IssuedAt;
			public int Count;
		}

		// Sign-ins waiting at the sign-in page, codes not yet traded, and refresh tokens, by their key.
		private static readonly Dictionary<string, Grant> SignIns = new Dictionary<string, Grant>();
		private static readonly Dictionary<string, Grant> Codes = new Dictionary<string, Grant>();
		private static readonly Dictionary<string, Grant> RefreshTokens = new Dictionary<string, Grant>();

		private static void OAuthAuthorize(HttpListenerContext context)
		{
			var query = context.Request.QueryString;
			if (query["client_id"] != OAuthClientId)
				OAuthError(context, 401, "10401", "ClientId is Invalid");
			else if (query["redirect_uri"] != OAuthRedirectUri)
				OAuthError(context, 400, "10400", "Invalid redirect_uri");
			else if (query["response_type"] != "code")
				OAuthError(context, 400, "10400", "Invalid response_type");
			else
			{
				string session = NewKey();
				lock (SignIns)
					SignIns[session] = new Grant { RedirectUri = query["redirect_uri"], State = query["state"] ?? "" };
				Redirect(context, context.Request.Url.GetLeftPart(UriPartial.Authority) + "/security/v1/oauth/signin?session=" + session);
			}
		}

		private static void OAuthSignIn(HttpListenerContext context)
		{
			Grant grant = Take(SignIns, context.Request.QueryString["session"]);
			if (grant == null)
			{
				OAuthError(context, 400, "10400", "Invalid or expired sign-in");
				return;
			}
			string code = NewKey();
			lock (Codes)
				Codes[code] = grant;
			Redirect(context, grant.RedirectUri + "?code=" + code + "&state=" + Uri.EscapeDataString(grant.State));
		}

		private static void OAuthToken(HttpListenerContext context)
		{
			Dictionary<string, string> form = ReadForm(context);
			if (!HasClientCredentials(context))
				OAuthError(context, 401, "10401", "ClientId is Invalid");
			else if (Value(form, "grant_type") != "authorization_code")
				OAuthError(context, 400, "10400", "Invalid/Missing grant_type");
			else
			{
				Grant grant = Take(Codes, Value(form, "code"));
				if (grant == null || grant.RedirectUri != Value(form, "redirect_uri"))
				{
					OAuthError(context, 401, "10401", "Invalid Authorization Code");
					return;
				}
				grant.Token = NewKey();
				grant.IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				lock (RefreshTokens)
					RefreshTokens[grant.Token] = grant;
				ReplyToken(context, grant);
			}
		}

		private static void OAuthRefresh(HttpListenerContext context)
		{
			Dictionary<string, string> form = ReadForm(context);
			Grant grant;
			lock (RefreshTokens)
				RefreshTokens.TryGetValue(Value(form, "refresh_token"), out grant);
			if (!HasClientCredentials(context))
				OAuthError(context, 401, "10401", "ClientId is Invalid");
			else if (Value(form, "grant_type") != "refresh_token")
				OAuthError(context, 400, "10400", "Invalid/Missing grant_type");
			else if (grant == null || grant.IssuedAt + RefreshTokenSeconds * 1000 <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
				OAuthError(context, 401, "10401", "Invalid Refresh Token");
			else
			{
				lock (RefreshTokens)
					grant.Count++;
				ReplyToken(context, grant);
			}
		}

		/// <summary>A new access token for the grant, with the refresh token's state as of now.</summary>
		private static void ReplyToken(HttpListenerContext context, Grant grant)
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			long refreshLeft = RefreshTokenSeconds - (now - grant.IssuedAt) / 1000;
			Reply(context, 200, "application/json", Json(
				"issued_at", now.ToString(),
				"access_token", NewKey() + NewKey(),
				"expires_in", AccessTokenSeconds.ToString(),
				"status", "approved",
				"refresh_token", grant.Token,
				"refresh_token_issued_at", grant.IssuedAt.ToString(),
				"refresh_token_expires_in", refreshLeft.ToString(),
				"refresh_token_status", "approved",
				"refresh_count", grant.Count.ToString()));
		}

		private static void OAuthError(HttpListenerContext context, int status, string code, string message)
		{
			Reply(context, status, "application/json", "{\"response\":{\"errors\":[" + Json("code", code, "message", message) + "]}}");
		}

		private static void Redirect(HttpListenerContext context, string location)
		{
			context.Response.RedirectLocation = location;
			Reply(context, 302, "text/plain", "Found: " + location);
		}

		private static bool HasClientCredentials(HttpListenerContext context)
		{
			string header = context.Request.Headers["Authorization"] ?? "";
			string expected = Convert.ToBase64String(Encoding.ASCII.GetBytes(OAuthClientId + ":" + OAuthClientSecret));
			return header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) && header.Substring(6).Trim() == expected;
		}

		private static Dictionary<string, string> ReadForm(HttpListenerContext context)
		{
			using (var reader = new System.IO.StreamReader(context.Request.InputStream, Encoding.UTF8))
			{
				return reader.ReadToEnd().Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(pair => pair.Split(new[] { '=' }, 2))
					.GroupBy(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')))
					.ToDictionary(g => g.Key, g => g.First().Length > 1 ? Uri.UnescapeDataString(g.First()[1].Replace('+', ' ')) : "");
			}
		}

		private static string Value(Dictionary<string, string> form, string name)
		{
			return form.TryGetValue(name, out string value) ? value : "";
		}

		/// <summary>Removes and returns the grant under key (null when there is none): codes and sign-ins are single-use.</summary>
		private static Grant Take(Dictionary<string, Grant> grants, string key)
		{
			lock (grants)
			{
				if (key == null || !grants.TryGetValue(key, out Grant grant))
					return null;
				grants.Remove(key);
				return grant;
			}
		}

		private static string NewKey()
		{
			return Guid.NewGuid().ToString("N").ToUpperInvariant();
		}

		/// <summary>A JSON object of text fields, from name, value pairs.</summary>
		private static string Json(params string[] pairs)
		{
			var fields = new List<string>();
			for (int i = 0; i < pairs.Length; i += 2)
				fields.Add(JsonText(pairs[i]) + ":" + JsonText(pairs[i + 1]));
			return "{" + string.Join(",", fields) + "}";
		}

		private static string JsonText(string text)
		{
			return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}
	}
}
