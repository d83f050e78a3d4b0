/*
 * Holds app-wide static state: the server URL, view layout and mode persist in the cross-platform
 * settings store, while token, user and authentication URL live only in memory. PrismUrlForWebView
 * runs a URL through PrismUrlForMobile and then appends query parameters built from ViewLayout,
 * and both PrismAuthenticationUrl and DemoUrl build on it. The authentication URL reads
 * AuthenticatedToken and PrismUrl on each access, so both should be set before it is read.
 */
using Plugin.Settings.Abstractions;
using Plugin.Settings;
using System;
using System.Collections.Generic;
using System.Net;

namespace IxdeRo.Mobile.Core.Environment
{
    public class AppContext
    {        
        private static ISettings AppSettings { get { return CrossSettings.Current; } }

        public static string PrismUrl
        {
            get
            {
                return AppSettings.GetValueOrDefault("PrismUrl", string.Empty);
            }
            set
            {
                AppSettings.AddOrUpdateValue("PrismUrl", value);
            }
        }

        public static  int ViewLayout
        {
            get
            {
                var viewLayout = AppSettings.GetValueOrDefault("ViewLayout", (int)Enumerations.ViewLayout.Vertical);
                // A stored -1 is mapped back to Vertical; any other stored value is returned as it
                // is.
                if (viewLayout == -1)
                {
                    viewLayout = (int)Enumerations.ViewLayout.Vertical;
                }

                return viewLayout;
            }

            set
            {
                AppSettings.AddOrUpdateValue("ViewLayout", value);
            }
        }

        public static int PrismMode
        {
            get
            {
                // Stored under the key "PrismVersion"; returns 3 (NotApplicable) when nothing has
                // been saved.
                return AppSettings.GetValueOrDefault("PrismVersion", (int)Enumerations.PrismMode.NotApplicable);
            }
            set
            {
                AppSettings.AddOrUpdateValue("PrismVersion", value);
            }
        }

        public static string PrismUrlForWebView(string url = "")
        {
            url = PrismUrlForMobile(url);

            if (!string.IsNullOrEmpty(url))
            {
                url += url.IndexOf('?') == -1 ? "?" : "&";
				url += string.Format("LoadFromApp=true&layout={0}", ((Enumerations.ViewLayout)ViewLayout).ToString().ToLower());
            }

            return url;
        }

		public static string PrismUrlForMobile(string url = "")
        {
            if (string.IsNullOrEmpty(url))
            {
                url = PrismUrl;
            }

            if (!string.IsNullOrEmpty(url))
            {
				if (!url.EndsWith("/mobile", StringComparison.OrdinalIgnoreCase) && !url.EndsWith("/mobile/", StringComparison.OrdinalIgnoreCase))
                {
                    url = url.TrimEnd('/') + "/mobile/";
                }                
            }

            return url;
        }

        public static string PrismAuthenticationUrl
        {
			get
            {
				string retVal = PrismUrl.TrimEnd('/') + "/login/validate?";
                retVal += "authToken=" + AuthenticatedToken;
				// Encoding keeps the return URL's own ? and & from splitting the outer query
				// string.
				retVal += "&returnUrl=" + WebUtility.UrlEncode(PrismUrlForWebView());
			    return retVal;
            }
        }

		public static string PrismLogoutUrl
		{
			get
			{
				return PrismUrl.TrimEnd('/') + "/Logout";
			}
		}

		public static string AuthenticationUrl { get; set; }

        /// <summary>
        /// Readable only inside this assembly; it is placed into the authentication URL without
        /// encoding.
        /// </summary>
        internal static string AuthenticatedToken { get; set; }

		public static User CurrentUser { get; set; }

        public static string AppName
        {
            get
            {
                return "HaloApp";
            }
        }

        public static string VersionNumber
        {
            get
            {
                return Version.Plugin.CrossVersion.Current.Version;
            }
        }

        public static string DemoUrl
        {
            get
            {
				return PrismUrlForWebView("https://demo.prism.example/PrismMobile/");
            }
        }
    }

	public class User
	{
		public User() { }

		public User(string username)
		{
			this.Username = username;
		}

		public string Username { get; set; }
	}
}
