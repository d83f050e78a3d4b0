/*
 * Checks, with no server, how LoginManager sorts sign-in URLs, what Logout clears, what
 * NetworkManager reports, and how AppContext stores settings and builds Prism URLs from them.
 * Because AppContext state is shared across tests, each test that builds URLs first sets the
 * PrismUrl and ViewLayout it depends on.
 */
using System.Net.NetworkInformation;
using System.Reflection;
using IxdeRo.Mobile.Core;
using IxdeRo.Mobile.Core.Environment;
using Xunit;
using AppContext = IxdeRo.Mobile.Core.Environment.AppContext;

// AppContext is static and kept in one process-wide settings store.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdeRo.Mobile.Core.Tests
{
    public class AppContextTests
    {
        /// <summary>
        /// Each row gives a URL, whether it counts as a login page and whether it counts as a login
        /// redirect. No row expects both. For example, ".../prism/login" is a page, but
        /// ".../prism/login/validate?authToken=t" is a redirect. The empty string and a plain
        /// mobile page are neither.
        /// </summary>
        [Theory]
        [InlineData("https://prism.test/prism/login", true, false)]
        [InlineData("https://sts.test/adfs/ls/?SAMLRequest=x", true, false)]
        [InlineData("https://prism.test/prism/login/validate?authToken=t", false, true)]
        [InlineData("https://prism.test/prism//mobileapi/loginspan", false, true)]
        [InlineData("https://prism.test/Shibboleth.sso/Login", false, true)]
        [InlineData("https://prism.test/prism/mobile/", false, false)]
        [InlineData("", false, false)]
        public void TellsLoginPageFromLoginRedirect(string url, bool loginPage, bool loginRedirect)
        {
            Assert.Equal(loginPage, LoginManager.IsLoginPage(url));
            Assert.Equal(loginRedirect, LoginManager.IsLoginRedirect(url));
        }

        [Fact]
        public void LogoutForgetsUserAndAuthentication()
        {
            AppContext.PrismUrl = "https://prism.test/prism/";
            AppContext.CurrentUser = new User("alice");
            AppContext.AuthenticationUrl = "https://prism.test/prism/login/validate?authToken=t";

            LoginManager.Logout();

            Assert.Null(AppContext.CurrentUser);
            Assert.Equal(string.Empty, AppContext.AuthenticationUrl);
            Assert.Equal("https://prism.test/prism/Logout", AppContext.PrismLogoutUrl);
        }

        [Fact]
        public void CheckConnectionFollowsTheMachinesNetwork()
        {
            var status = NetworkManager.CheckConnection();

            Assert.Equal(NetworkInterface.GetIsNetworkAvailable(), status.Connected);
            // Error is null exactly when the machine is connected, and set whenever it is not.
            Assert.Equal(status.Connected, status.Error == null);
        }

        [Fact]
        public void KeepsSettingsAndBuildsUrls()
        {
            AppContext.PrismUrl = "https://prism.test/prism";
            AppContext.PrismMode = (int)Enumerations.PrismMode.PrismWithSpan;
            AppContext.ViewLayout = (int)Enumerations.ViewLayout.Horizontal;

            Assert.Equal("https://prism.test/prism", AppContext.PrismUrl);
            Assert.Equal((int)Enumerations.PrismMode.PrismWithSpan, AppContext.PrismMode);
            // PrismUrl is stored without a trailing slash, yet the built URL is
            // ".../prism/mobile/", so a separating slash is inserted. The web-view URL then adds
            // the LoadFromApp flag and the layout name taken from ViewLayout. DemoUrl takes the
            // same layout query.
            Assert.Equal("https://prism.test/prism/mobile/", AppContext.PrismUrlForMobile());
            Assert.Equal("https://prism.test/prism/mobile/?LoadFromApp=true&layout=horizontal", AppContext.PrismUrlForWebView());
            Assert.Equal("https://demo.prism.example/PrismMobile/mobile/?LoadFromApp=true&layout=horizontal", AppContext.DemoUrl);
        }

        [Fact]
        public void StoredLayoutOfMinusOneReadsAsVertical()
        {
            // Storing -1 does not read back as -1: ViewLayout maps it to Vertical.
            AppContext.ViewLayout = -1;

            Assert.Equal((int)Enumerations.ViewLayout.Vertical, AppContext.ViewLayout);
        }

        [Fact]
        public void WebViewUrlKeepsAnExistingMobilePathAndSkipsAnEmptyUrl()
        {
            AppContext.ViewLayout = (int)Enumerations.ViewLayout.Vertical;

            // A URL passed in that already ends in "/mobile" is kept as given; only the query is
            // appended, with no second "/mobile/".
            Assert.Equal("https://prism.test/prism/mobile?LoadFromApp=true&layout=vertical", AppContext.PrismUrlForWebView("https://prism.test/prism/mobile"));

            AppContext.PrismUrl = string.Empty;
            // An empty PrismUrl yields an empty string rather than a bare query.
            Assert.Equal(string.Empty, AppContext.PrismUrlForWebView());
        }

        [Fact]
        public void TellsAppNameAndVersion()
        {
            Assert.Equal("HaloApp", AppContext.AppName);
            // VersionNumber is the entry assembly's version, which the Version plug-in stub reads.
            Assert.Equal(Assembly.GetEntryAssembly().GetName().Version.ToString(), AppContext.VersionNumber);
        }
    }
}
