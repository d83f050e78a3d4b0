// Stand-in for the Prism web server and its ADFS ("SPAN") sign-in: answers, on 127.0.0.1, the requests that
// IxdeRo.Mobile.Core's LoginManager sends. Routes are matched on the end of the path, so any base path works.
// Usage: PrismServer <port> <username> <password> [--span] [--old] [--no-autologin]
//   --span          the Prism page is an ADFS sign-in form
//   --old           an older server: only /mobileapi/settings/about answers
//   --no-autologin  the settings probe turns auto-login off
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace PrismServer
{
    public class Program
    {
        private readonly string username;
        private readonly string password;
        private readonly bool span;
        private readonly bool older;
        private readonly bool autoLogin;
        private readonly Dictionary<string, string> relayStateBySamlRequest = new Dictionary<string, string>();

        private Program(string[] args)
        {
            username = args[1];
            password = args[2];
            span = args.Contains("--span");
            older = args.Contains("--old");
            autoLogin = !args.Contains("--no-autologin");
        }

        public static void Main(string[] args)
        {
            Start(args);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string[] args)
        {
            var server = new Program(args);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
            listener.Start();
            Console.WriteLine($"Prism stand-in on {listener.Prefixes.First()} (span: {server.span}, older server: {server.older}, auto-login: {server.autoLogin})");
            Task.Run(() => server.Serve(listener));
            return listener;
        }

        private async Task Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                var request = context.Request;
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                var (status, contentType, body) = Answer(request.HttpMethod, request.Url, form);
                Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status}");

                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private (int, string, string) Answer(string method, Uri url, System.Collections.Specialized.NameValueCollection form)
        {
            var path = url.AbsolutePath;

            if (method == "POST" && path.EndsWith("/login/validate"))
            {
                return Json(IsUser(form["Username"], form["Password"])
                    ? new { Valid = true, Token = NewToken() }
                    : (object)new { Valid = false });
            }

            if (method == "POST" && path.EndsWith("/mobileapi/loginspan"))
            {
                if (form["SAMLRequest"] == null || !relayStateBySamlRequest.TryGetValue(form["SAMLRequest"], out var relayState) || relayState != form["RelayState"])
                {
                    return Json(new { Valid = false, Error = "The sign-in request was not handed out by this server" });
                }

                if (!IsUser(form["UserName"], form["Password"]))
                {
                    return Json(new { Valid = false, Error = "Invalid username or password" });
                }

                var token = NewToken();
                return Json(new { Valid = true, AuthenticationToken = token, AuthenticationUrl = "/login/validate?authToken=" + token });
            }

            if (method != "GET")
            {
                return (404, "text/plain", "Not found");
            }

            if (path.EndsWith("/mobileapi/v1.1/settings/about"))
            {
                return older ? (404, "text/plain", "Not found") : Json(new { version = "1.1", autoLogin });
            }

            if (path.EndsWith("/mobileapi/settings/about"))
            {
                return (200, "text/plain", "prism");
            }

            if (!span)
            {
                return (200, "text/html", "<html><body><h1>Prism</h1></body></html>");
            }

            // Here SAMLRequest and RelayState are random hex tokens, kept in memory so the later
            // POST can be checked. A real SAML HTTP-POST sign-in form carries a base64-encoded
            // AuthnRequest in SAMLRequest.
            var samlRequest = NewToken();
            var newRelayState = NewToken();
            relayStateBySamlRequest[samlRequest] = newRelayState;
            return (200, "text/html",
                "<html><body>\n" +
                $"<form method=\"POST\" name=\"hiddenform\" action=\"{url.GetLeftPart(UriPartial.Authority)}/adfs/ls/\" >\n" +
                $"<input type=\"hidden\" name=\"SAMLRequest\" value=\"{samlRequest}\" />\n" +
                $"<input type=\"hidden\" name=\"RelayState\" value=\"{newRelayState}\" />\n" +
                "</form>\n</body></html>");
        }

        private bool IsUser(string name, string secret) => name == username && secret == password;

        private static string NewToken() => Guid.NewGuid().ToString("N");

        private static (int, string, string) Json(object value) => (200, "application/json", JsonSerializer.Serialize(value));
    }
}
