/*
 * Drives LoginManager against PrismServer.Program instances started in this process. It covers
 * form validation, the probe that decides the Prism mode, and sign-in with and without the ADFS
 * form. StartPrism gives each test its own server and a base URL with no trailing slash. Every
 * server accepts only alice with the password secret. Servers sit in using blocks, so a failing
 * assertion still closes their HttpListener.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using IxdeRo.Mobile.Core.Model;
using Xunit;
using AppContext = IxdeRo.Mobile.Core.Environment.AppContext;

namespace IxdeRo.Mobile.Core.Tests
{
    // Each test starts the stand-in Prism server on a free loopback port, under the base path /prism/.
    public class SignInTests
    {
        private static (HttpListener Server, string Url) StartPrism(params string[] options)
        {
            // Binding to port 0 makes the OS choose a free loopback port. The probe is stopped
            // straight away so the HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // The port, user and password go first because the server reads args[0], args[1] and
            // args[2] by position. Flags such as "--span" can follow in any order, as it only
            // tests whether the array contains them.
            var server = PrismServer.Program.Start(new[] { port.ToString(), "alice", "secret" }.Concat(options).ToArray());
            // The base path /prism is never checked by the server, which matches routes on the end
            // of the path; it is there so built URLs look like real ones.
            return (server, $"http://127.0.0.1:{port}/prism");
        }

        // What the app's login screen does between the library's calls.
        private static async Task<LoginResponseModel> SignIn(string url, string password)
        {
            var request = new LoginRequestModel { PrismUrl = url, Username = "alice", Password = password };
            var validation = await LoginManager.ValidateForm(request);
            // The error is passed as the assertion message, so a failing validation shows the
            // library's reason.
            Assert.True(validation.Valid, validation.Error);

            // Uses the URL that ValidateForm normalised to end in "/". AppContext.PrismUrl feeds
            // the returnUrl that SignsInWithoutSpan expects.
            AppContext.PrismUrl = request.PrismUrl;
            AppContext.PrismMode = (int)validation.PrismSettings.PrismMode;
            // AuthenticateUser picks the span or non-span flow from this field. SignsInWithSpan
            // shows it does not probe again.
            request.PrismMode = validation.PrismSettings.PrismMode;
            return await LoginManager.AuthenticateUser(request);
        }

        [Fact]
        public async Task ValidatesTheLoginForm()
        {
            var (server, url) = StartPrism();
            using (server)
            {
                var request = new LoginRequestModel { PrismUrl = url, Username = "alice", Password = "secret" };
                var result = await LoginManager.ValidateForm(request);

                Assert.True(result.Valid, result.Error);
                Assert.Equal(url + "/", request.PrismUrl);
            }
        }

        [Fact]
        public async Task RefusesAnEmptyUrlABadUrlAndAUrlWhereNothingListens()
        {
            var (server, url) = StartPrism();
            // The listener is closed before any call, so url points at a port where nothing
            // answers.
            server.Close();

            var empty = await LoginManager.ValidateForm(new LoginRequestModel { PrismUrl = "", Username = "alice", Password = "secret" });
            var notHttp = await LoginManager.ValidateForm(new LoginRequestModel { PrismUrl = "ftp://127.0.0.1/prism", Username = "alice", Password = "secret" });
            var nothingThere = await LoginManager.ValidateForm(new LoginRequestModel { PrismUrl = url, Username = "alice", Password = "secret" });

            Assert.Equal((false, "Please enter Prism Url"), (empty.Valid, empty.Error));
            Assert.Equal((false, "Please enter a valid Prism url"), (notHttp.Valid, notHttp.Error));
            // A server that does not answer gives the same message as a non-HTTP scheme, and the
            // mode stays NotApplicable.
            Assert.Equal((false, "Please enter a valid Prism url"), (nothingThere.Valid, nothingThere.Error));
            Assert.Equal(Enumerations.PrismMode.NotApplicable, nothingThere.PrismSettings.PrismMode);
        }

        [Fact]
        public async Task AsksForThePasswordUnlessAutoLoginIsTurnedOffByTheServer()
        {
            var (server, url) = StartPrism();
            var (serverWithoutAutoLogin, urlWithoutAutoLogin) = StartPrism("--no-autologin");
            using (server)
            using (serverWithoutAutoLogin)
            {
                // No password while AutoLogin is false is refused.
                var missingPassword = await LoginManager.ValidateForm(new LoginRequestModel { PrismUrl = url, Username = "alice" });
                // AutoLogin alone is not enough when the server's v1.1 settings report autoLogin
                // true: username and password are still required.
                var autoLoginOn = await LoginManager.ValidateForm(new LoginRequestModel { PrismUrl = url, AutoLogin = true });
                var autoLoginOff = await LoginManager.ValidateForm(new LoginRequestModel { PrismUrl = urlWithoutAutoLogin, AutoLogin = true });

                Assert.Equal((false, "Please enter username and password"), (missingPassword.Valid, missingPassword.Error));
                Assert.Equal((false, "Please enter username and password"), (autoLoginOn.Valid, autoLoginOn.Error));
                // Only when the server reports autoLogin false does an empty form pass, and the
                // probed settings carry AutoLogin false.
                Assert.True(autoLoginOff.Valid);
                Assert.Null(autoLoginOff.Error);
                Assert.False(autoLoginOff.PrismSettings.AutoLogin);
            }
        }

        [Fact]
        public async Task FindsThePrismModeOfEachServer()
        {
            var (server, url) = StartPrism();
            var (olderServer, olderUrl) = StartPrism("--old");
            var (spanServer, spanUrl) = StartPrism("--span");
            using (server)
            using (olderServer)
            using (spanServer)
            {
                var current = await LoginManager.ValidatePrismUrl(url);
                var older = await LoginManager.ValidatePrismUrl(olderUrl);
                var withSpan = await LoginManager.ValidatePrismUrl(spanUrl);

                // The current server answers /mobileapi/v1.1/settings/about, giving "1.1". The
                // older one returns 404 there and answers only the plain about route, which yields
                // "1.0". The span server's page is the hidden ADFS form, which gives
                // PrismWithSpan.
                Assert.Equal(("1.1", Enumerations.PrismMode.PrismWithoutSpan), (current.PrismSettings.APIVersion, current.PrismSettings.PrismMode));
                Assert.Equal(("1.0", Enumerations.PrismMode.PrismWithoutSpan), (older.PrismSettings.APIVersion, older.PrismSettings.PrismMode));
                Assert.Equal(Enumerations.PrismMode.PrismWithSpan, withSpan.PrismSettings.PrismMode);
                Assert.True(current.Valid && older.Valid && withSpan.Valid);
            }
        }

        [Fact]
        public async Task SignsInWithoutSpan()
        {
            var (server, url) = StartPrism();
            using (server)
            {
                // The layout is fixed here because it ends up in the returnUrl checked below.
                AppContext.ViewLayout = (int)Enumerations.ViewLayout.Vertical;
                var result = await SignIn(url, "secret");

                Assert.True(result.Valid, result.Error);
                Assert.False(string.IsNullOrEmpty(result.AuthenticationToken));
                // The non-span URL is the server's token URL plus a URL-encoded returnUrl. That
                // returnUrl is the web-view URL built from AppContext.PrismUrl (set by SignIn with
                // its trailing slash) and the vertical layout, e.g. url +
                // "/mobile/?LoadFromApp=true&layout=vertical".
                Assert.Equal(url + "/login/validate?authToken=" + result.AuthenticationToken + "&returnUrl=" + WebUtility.UrlEncode(url + "/mobile/?LoadFromApp=true&layout=vertical"), result.AuthenticationUrl);
                // A successful sign-in also stores the URL in AppContext.AuthenticationUrl.
                Assert.Equal(result.AuthenticationUrl, AppContext.AuthenticationUrl);
            }
        }

        [Fact]
        public async Task SignsInWithSpan()
        {
            var (server, url) = StartPrism("--span");
            var (serverWithoutForm, urlWithoutForm) = StartPrism();
            using (server)
            using (serverWithoutForm)
            {
                var result = await SignIn(url, "secret");
                // ValidateForm is skipped here, so the URL is given its trailing slash by hand and
                // the mode is forced to PrismWithSpan. The target server's page has no ADFS form.
                var withoutForm = await LoginManager.AuthenticateUser(new LoginRequestModel { PrismUrl = urlWithoutForm + "/", PrismMode = Enumerations.PrismMode.PrismWithSpan, Username = "alice", Password = "secret" });

                Assert.True(result.Valid, result.Error);
                // With span, the server's relative AuthenticationUrl is joined to the base URL and
                // no returnUrl is added.
                Assert.Equal(url + "/login/validate?authToken=" + result.AuthenticationToken, result.AuthenticationUrl);
                Assert.True(LoginManager.IsLoginRedirect(result.AuthenticationUrl));
                // Forcing the span flow against a page with no hidden form gives "Service not
                // available" instead of a sign-in.
                Assert.Equal((false, "Service not available"), (withoutForm.Valid, withoutForm.Error));
            }
        }

        [Fact]
        public async Task RefusesAWrongPasswordInEachMode()
        {
            var (server, url) = StartPrism();
            var (spanServer, spanUrl) = StartPrism("--span");
            using (server)
            using (spanServer)
            {
                var withoutSpan = await SignIn(url, "wrong");
                var withSpan = await SignIn(spanUrl, "wrong");

                // The non-span server returns only Valid false, so LoginManager supplies its own
                // message.
                Assert.Equal((false, "Failed to authenticate user"), (withoutSpan.Valid, withoutSpan.Error));
                // The span server's Error text is passed through as the result's error.
                Assert.Equal((false, "Invalid username or password"), (withSpan.Valid, withSpan.Error));
            }
        }
    }
}
