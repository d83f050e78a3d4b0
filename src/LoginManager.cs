/*
 * Checks a login form, finds out which kind of Prism server a URL points to, and signs the user in
 * against that server, keeping the resulting token and URL in the shared AppContext state.
 * ValidateForm calls ValidatePrismUrl, which calls GetPrismSettings to probe the server and pick a
 * PrismMode. AuthenticateUser then uses that mode either to post credentials directly or to relay
 * scraped SAML form fields to a mobile API. IsLoginPage and IsLoginRedirect classify web view
 * URLs, and Logout clears what AuthenticateUser stored.
 */
using IxdeRo.Mobile.Core.Environment;
using AppContext = IxdeRo.Mobile.Core.Environment.AppContext;
using IxdeRo.Mobile.Core.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IxdeRo.Mobile.Core
{
    public class LoginManager
    {
        /// <summary>
        /// Checks in a fixed order: the URL is present, the URL reaches a Prism server, then
        /// credentials are filled in. The normalized URL is written back into the model, so the
        /// caller's model changes.
        /// </summary>
        public static async Task<LoginValidationModel> ValidateForm(LoginRequestModel model)
        {
            LoginValidationModel result = new LoginValidationModel() { Valid = true };

            if (string.IsNullOrEmpty(model.PrismUrl))
            {
                result.Error = "Please enter Prism Url";
                result.Valid = false;                
            }

            if (result.Valid)
            {
                // The result is replaced here, so the earlier error state only matters when the
                // URL was empty.
                result = await ValidatePrismUrl(model.PrismUrl);
                model.PrismUrl = result.PrismUrl;
            }

			// When an auto login is attempted but the server's settings turn it off, this returns
			// at once and skips the credential check. Valid then keeps whatever the URL check gave
			// it.
			if (model.AutoLogin && result.PrismSettings != null && !result.PrismSettings.AutoLogin)
			{
				return result;
			}

            if (result.Valid)
            {
                if (string.IsNullOrEmpty(model.Username) || string.IsNullOrEmpty(model.Password))
                {
                    result.Error = "Please enter username and password";
                    result.Valid = false;
                }
            }

            return result;
        }

		/// <summary>
		/// The caller must pass a non-null URL, because ToLower is called on it directly.
		/// ValidateForm makes sure of this.
		/// </summary>
		public static async Task<LoginValidationModel> ValidatePrismUrl(string url)
		{
			LoginValidationModel result = new LoginValidationModel() { Valid = true };

			if (!url.ToLower().StartsWith("http://") && !url.ToLower().StartsWith("https://"))
			{
				result.Error = "Please enter a valid Prism url";
				result.Valid = false;
			}

			if (result.Valid)
			{
				if (!url.EndsWith("/"))
				{
					url += "/";
				}

				var prismSettings = await GetPrismSettings(url);

				result.PrismSettings = prismSettings;
				result.PrismUrl = url;

				// GetPrismSettings leaves the mode NotApplicable when neither probe recognised a
				// Prism server.
				if (result.PrismSettings.PrismMode == Enumerations.PrismMode.NotApplicable)
				{
					result.Valid = false;
					result.Error = "Please enter a valid Prism url";
				}
			}

			return result;
		}

        /// <summary>
        /// Handles only the two Prism modes. Any other mode leaves the result at its defaults, and
        /// those defaults are still copied into AppContext at the end.
        /// </summary>
        public static async Task<LoginResponseModel> AuthenticateUser(LoginRequestModel model)
        {
            LoginResponseModel result = new LoginResponseModel();

            switch (model.PrismMode)
            {
                case Enumerations.PrismMode.PrismWithoutSpan:
                   
                    // Posts the credentials as form fields to "login/validate", relative to the
                    // base URL. That base ends in a slash after ValidatePrismUrl.
                    using (HttpClient client = new HttpClient())
                    {
                        client.BaseAddress = new Uri(model.PrismUrl);

                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                        var nvc = new List<KeyValuePair<string, string>>();
                        nvc.Add(new KeyValuePair<string, string>("Username", model.Username));
                        nvc.Add(new KeyValuePair<string, string>("Password", model.Password));

                        HttpContent content = new FormUrlEncodedContent(nvc);

                        var response = await client.PostAsync("login/validate", content);

                        if (response.IsSuccessStatusCode)
                        {
                            var responseStr = await response.Content.ReadAsStringAsync();
                            var jwt = JsonConvert.DeserializeObject<JwtTokenModel>(responseStr);

                            if (null != jwt && jwt.Valid)
                            {
                                result.Valid = true;
                                // Stores the token in AppContext right away. The shared assignment
                                // after the switch writes the same value again.
                                AppContext.AuthenticatedToken = result.AuthenticationToken = jwt.Token;
                                result.AuthenticationUrl = AppContext.PrismAuthenticationUrl;
                            }
                            else
                            {
                                result.Error = "Failed to authenticate user";
                            }
                        }
                        else
                        {
                            result.Error = "Service not available";
                        }
                    }

                    break;

                // Fetches the web view login page, then scrapes its hidden SAML inputs and its
                // form action. These are sent together with the credentials to the server's
                // loginspan endpoint, which signs in for the app.
                case Enumerations.PrismMode.PrismWithSpan:
                    string responseHtml = string.Empty;

                    using (HttpClient client = new HttpClient())
                    {
                        client.Timeout = new TimeSpan(0, 0, 60);
                        var response = await client.GetAsync(AppContext.PrismUrlForWebView(model.PrismUrl));

                        if (response.IsSuccessStatusCode)
                        {
                            // If the request fails, responseHtml stays empty. No inputs are
                            // parsed, so the key check below reports "Service not available".
                            responseHtml = response.Content.ReadAsStringAsync().Result;
                        }

                        var parsedInputs = ParseInputs(responseHtml);
                        var postUrl = ParseFormAction(responseHtml);

                        if (!parsedInputs.ContainsKey("RelayState") || !parsedInputs.ContainsKey("SAMLRequest"))
                        {
                            result.Error = "Service not available";
                            // This break leaves the switch from inside the using block. The client
                            // is disposed and the AppContext assignments below still run.
                            break;
                        }

                        var nvc = new List<KeyValuePair<string, string>>();
                        nvc.Add(new KeyValuePair<string, string>("RelayState", parsedInputs["RelayState"]));
                        nvc.Add(new KeyValuePair<string, string>("SAMLRequest", parsedInputs["SAMLRequest"]));
                        nvc.Add(new KeyValuePair<string, string>("UserName", model.Username));
                        nvc.Add(new KeyValuePair<string, string>("Password", model.Password));
                        nvc.Add(new KeyValuePair<string, string>("PostUrl", postUrl));

                        HttpContent content = new FormUrlEncodedContent(nvc);

                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                        // Trims the trailing slash so that the joined URL has exactly one slash
                        // before "mobileapi".
                        response = await client.PostAsync(string.Format("{0}/mobileapi/loginspan", model.PrismUrl.TrimEnd('/')), content);

                        if (response.IsSuccessStatusCode)
                        {
                            var responseData = response.Content.ReadAsStringAsync().Result;
                            result = JsonConvert.DeserializeObject<LoginResponseModel>(responseData);
                            // The server returns a relative AuthenticationUrl. It is prefixed with
                            // AppContext.PrismUrl, not with model.PrismUrl.
                            result.AuthenticationUrl = AppContext.PrismUrl.TrimEnd('/') + result.AuthenticationUrl;
                        }
                        else
                        {
                            result.Error = "Service not available";
                        }
                    }
                    break;
            }

            // Both modes end here, so AppContext always reflects the latest attempt, whether it
            // failed or succeeded.
            AppContext.AuthenticatedToken = result.AuthenticationToken;
            AppContext.AuthenticationUrl = result.AuthenticationUrl;

            return result;
        }        

        /// <summary>
        /// This is the complement of IsLoginRedirect within login-looking URLs. For example,
        /// ".../adfs/ls/..." is a login page, while ".../Login/Validate" matches "/login" but is
        /// left to IsLoginRedirect. All matching ignores case.
        /// </summary>
        public static bool IsLoginPage(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                if (url.IndexOf("/login", StringComparison.OrdinalIgnoreCase) > -1 || url.IndexOf("/adfs/ls/", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    if (url.IndexOf("/login/validate", StringComparison.OrdinalIgnoreCase) == -1 && 
                        url.IndexOf("/loginspan", StringComparison.OrdinalIgnoreCase) == -1 && 
                        url.IndexOf("Shibboleth.sso", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true for URLs that carry any of the three markers IsLoginPage excludes. An empty
        /// or null URL gives false.
        /// </summary>
        public static bool IsLoginRedirect(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                if (url.IndexOf("/login/validate", StringComparison.OrdinalIgnoreCase) > -1 || url.IndexOf("/loginspan", StringComparison.OrdinalIgnoreCase) > -1 || url.IndexOf("Shibboleth.sso", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    return true;
                }
            }

            return false;
        }

		public static void Logout()
		{
			AppContext.CurrentUser = null;

			AppContext.AuthenticationUrl = string.Empty;
			AppContext.AuthenticatedToken = string.Empty;
		}

        #region private methods

        /// <summary>
        /// Starts from a default of NotApplicable with AutoLogin on, and changes the mode only if
        /// one of two probes shows a Prism server. Each request has a 30-second timeout. Any
        /// exception from a probe is swallowed, so network failures show up as NotApplicable, not
        /// as errors.
        /// </summary>
        private static async Task<PrismSettingsModel> GetPrismSettings(string url)
        {
            PrismSettingsModel model = new PrismSettingsModel() 
            {
                APIVersion = "1.0",
                PrismMode = Enumerations.PrismMode.NotApplicable,
				AutoLogin = true
            };

            string responseHtml = string.Empty;
            bool isPrism = false;

            using (HttpClient client = new HttpClient())
            {

                try
                {
                    client.BaseAddress = new Uri(url);
					client.Timeout = new TimeSpan(0, 0, 30);
                    responseHtml = await client.GetStringAsync("mobileapi/v1.1/settings/about");

                    if (!string.IsNullOrEmpty(responseHtml))
                    {
                        // The JSON from the server replaces the whole default model, including
                        // AutoLogin. A reply with an empty APIVersion does not count as Prism.
                        model = JsonConvert.DeserializeObject<PrismSettingsModel>(responseHtml);
                        if (!string.IsNullOrEmpty(model.APIVersion))
                        {
                            isPrism = true;
                        }
                    }
                }
                catch (Exception)
                {
                }

                if (!isPrism)
                {
                    try
                    {
                        // This is the fallback endpoint. It counts as Prism only when its body is
                        // exactly "prism", in any case.
                        responseHtml = await client.GetStringAsync("mobileapi/settings/about");
                        if (responseHtml.Equals("prism", StringComparison.OrdinalIgnoreCase))
                        {
                            isPrism = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                
            }

            if (isPrism)
            {
                // A new client with no base address fetches the root page itself. This lets the
                // code see whether the page redirects into an ADFS SAML form.
                using (HttpClient client = new HttpClient())
                {
                    try
                    {
                        client.Timeout = new TimeSpan(0, 0, 30);
                        responseHtml = await client.GetStringAsync(url);
                    }
                    catch (Exception)
                    {
                    }
                }

                // All three markers must appear. Without them, for example when the page fetch
                // failed and responseHtml still holds the probe reply, the mode falls back to
                // PrismWithoutSpan.
                if (!string.IsNullOrEmpty(responseHtml) && responseHtml.IndexOf("/adfs/ls/", StringComparison.OrdinalIgnoreCase) > -1 && responseHtml.IndexOf("RelayState") > -1 && responseHtml.IndexOf("SAMLRequest") > -1)
                {
                    model.PrismMode = Enumerations.PrismMode.PrismWithSpan;
                }
                else
                {
                    model.PrismMode = Enumerations.PrismMode.PrismWithoutSpan;
                }
            }

            return model;
        }

        /// <summary>
        /// Reads hidden inputs only when their attributes appear in exactly the order type, name,
        /// value with double quotes. The value may not contain whitespace and is HTML-decoded. For
        /// example, name="RelayState" value="a&amp;amp;b" gives RelayState mapped to "a&amp;b". A
        /// repeated name makes Dictionary.Add throw.
        /// </summary>
        private static Dictionary<string, string> ParseInputs(string html)
        {
            //remove \n since .Net regex doesn't allow to specify all including multi line
            html = html.Replace("\n", string.Empty);

            var htmlMatchRegex = @"input type=""hidden"" name=""([\w]*)"" value=""([^\s]*)""";
            var matchedGroups = new Dictionary<string, string>();

            foreach (Match formInfo in Regex.Matches(html, htmlMatchRegex))
            {
                matchedGroups.Add(formInfo.Groups[1].Value, WebUtility.HtmlDecode(formInfo.Groups[2].Value));
            }

            return matchedGroups;
        }

        private static string ParseFormAction(string html)
        {
            // The first group lets other attributes made of word characters, whitespace, "=" and
            // quotes sit between method and action. For example, form method="POST" id="f"
            // action="/adfs/ls/?a=1&amp;b=2" gives "/adfs/ls/?a=1&b=2".
            var htmlMatchRegex = @"form method=""POST""([\s\w\=""]*)action=""([^\s]*)""";
            var match = Regex.Match(html, htmlMatchRegex);
            if (match.Success)
            {
                return WebUtility.HtmlDecode(match.Groups[2].Value);
            }

            // With no matching form, an empty PostUrl is sent on to the loginspan endpoint.
            return string.Empty;
        }
        #endregion
    }
}
