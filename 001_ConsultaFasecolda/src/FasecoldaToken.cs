/*
 * Gets an authorization token by posting form-encoded credentials and caches it in static fields
 * until shortly before it expires. The static constructor reads the endpoint, grant type and
 * credentials from configuration once. GetToken either returns the cached value or calls LoadJSON,
 * which turns both successful and JSON error responses into a JObject. Every failure is logged
 * with the password masked and yields an empty string, leaving the previous cache as it was.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Galterex.Process.Data;
using Newtonsoft.Json.Linq;

namespace ConsultaFasecolda
{
	public static class FasecoldaToken
	{
		private const string MODULE_NAME = "FasecoldaScheduler";

		private static string Urltoken { get; set; }

		private static string GrantType { get; set; }

		private static string Username { get; set; }

		private static string Password { get; set; }

		/// <summary>
		/// These fields are written only when a token is obtained. Starting expires at MinValue
		/// makes the first call fetch a token.
		/// </summary>
		private static string token = string.Empty;
		private static DateTime expires = DateTime.MinValue;


        /// <summary>
        /// Runs once, before the first use of the class. A missing URL or grant type falls back to
        /// an empty string.
        /// </summary>
        static FasecoldaToken()
        {
            Urltoken = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_urltoken", string.Empty);
            GrantType = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_grantype", string.Empty);
            Username = TAppConfiguration.GetSecureConfiguration(MODULE_NAME, "fasecolda_sched_username");
            Password = TAppConfiguration.GetSecureConfiguration(MODULE_NAME, "fasecolda_sched_password");
		}

		private static JObject LoadJSON()
		{
			using (var wc = new WebClient())
			{
				string json;
				NameValueCollection col = new NameValueCollection();
				col.Add("grant_type", GrantType);
				col.Add("username", Username);
				col.Add("password", Password);
				wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
				try
				{
					byte[] rs = wc.UploadValues(Urltoken, col);
					json = Encoding.UTF8.GetString(rs);
				}
				catch (WebException e)
				{
					// An error status still carries a body; when it is JSON it is parsed like a
					// success so GetToken can log its error fields. Without a response or with
					// another content type the original exception is rethrown, its response
					// still open for GetToken to read the status.
					var response = (HttpWebResponse)e.Response;
					var contentType = response?.Headers[HttpResponseHeader.ContentType];
					if (contentType == null || !contentType.Contains("application/json"))
						throw;
					using (response)
					{
						using (var reader = new StreamReader(response.GetResponseStream()))
						{
							json = reader.ReadToEnd();
						}
					}
				}
				// A body that is not a JSON object throws here, and GetToken's general catch logs
				// it.
				return JObject.Parse(json);
			}
		}

		public static string GetToken(bool force = false)
		{
			// Passing force skips the cache even when the stored token is still valid.
			if (!force && DateTime.Now < expires && !string.IsNullOrEmpty(token))
				return token;

			try
			{
				MainController.WriteLog("Fasecolda::GetToken", "Obteniendo nuevo Token");
				var tokenData = LoadJSON();
				// The "error" field is checked before "access_token", so a response that carries
				// both is treated as a failure.
				if (tokenData["error"] != null)
				{
					MainController.WriteLog("Fasecolda::GetToken", "Error al obtener token de autenticación", true, new Dictionary<string, string>
					{
						["error"] = (string)tokenData["error"],
						["description"] = (string)tokenData["error_description"],
						["granttype"] = GrantType,
						["username"] = Username,
						["password"] = "*******",
					});
					return string.Empty;
				}
				else if (tokenData["access_token"] != null)
				{
					// Joins the two values with a space, for example "Bearer" and "abc" become
					// "Bearer abc".
					token = string.Join(" ", tokenData["token_type"], tokenData["access_token"]);
					// Keeps a 120-second margin: expires_in 3600 gives an expiry 3480 seconds from
					// now. A value of 120 or less makes the token stale at once, so the next call
					// fetches again.
					expires = DateTime.Now.AddSeconds((int)tokenData["expires_in"] - 120);
					MainController.WriteLog("Fasecolda::GetToken", "Token generado con éxito");
					return token;
				}

				// Reached when the response has neither "error" nor "access_token". The whole
				// response is logged.
				MainController.WriteLog("Fasecolda::GetToken", "Respuesta inesperada del tokenizador", true, new Dictionary<string, string>
				{
					["granttype"] = GrantType,
					["username"] = Username,
					["password"] = "*******",
					["response"] = tokenData.ToString(),
				});
				return string.Empty;
			}
			catch (WebException exc)
			{
				// Reached for exceptions LoadJSON rethrows, where there was no response or it was
				// not JSON. The response may be null, hence the null-conditional status fields.
				var response = (HttpWebResponse)exc.Response;
				MainController.WriteLog(
					"Fasecolda::GetToken",
					"Error al obtener token de autenticación",
					true,
					new Dictionary<string, string>
					{
						["error"] = exc.Message,
						["code"] = response?.StatusCode.ToString(),
						["description"] = response?.StatusDescription,
						["granttype"] = GrantType,
						["username"] = Username,
						["password"] = "*******",
					}
				);
			}
			catch (Exception exc)
			{
				MainController.WriteLog(
					"Fasecolda::GetToken",
					"Error al obtener token de autenticación", true,
					new Dictionary<string, string>
					{
						["error"] = exc.Message,
						["granttype"] = GrantType,
						["username"] = Username,
						["password"] = "*******",
					}
				);
			}
			// Both catch branches end here with an empty string.
			return string.Empty;
		}

	}
}
