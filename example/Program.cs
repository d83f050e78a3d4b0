// The sign-in flow of the app's login screen, from the command line.
// Usage: Example <Prism URL> <username> <password>
using System;
using IxdeRo.Mobile.Core;
using IxdeRo.Mobile.Core.Environment;
using IxdeRo.Mobile.Core.Model;
using AppContext = IxdeRo.Mobile.Core.Environment.AppContext;

Console.WriteLine($"{AppContext.AppName} {AppContext.VersionNumber}");

var network = NetworkManager.CheckConnection();
Console.WriteLine($"Connected: {network.Connected}");
if (!network.Connected)
{
    return Fail(network.Error);
}

// The three arguments are read by position with no count check, so fewer than three stops the run
// with an IndexOutOfRangeException before any request is sent.
var request = new LoginRequestModel { PrismUrl = args[0], Username = args[1], Password = args[2] };
var validation = await LoginManager.ValidateForm(request);
Console.WriteLine($"Form valid: {validation.Valid}");
if (!validation.Valid)
{
    return Fail(validation.Error);
}

Console.WriteLine($"Prism {validation.PrismUrl}: API version {validation.PrismSettings.APIVersion}, mode {validation.PrismSettings.PrismMode}");
// ValidateForm has already normalised request.PrismUrl (the tests show it adds a trailing slash).
// AuthenticateUser picks its flow from request.PrismMode. So these three copies must come after
// validation and before sign-in.
AppContext.PrismUrl = request.PrismUrl;
AppContext.PrismMode = (int)validation.PrismSettings.PrismMode;
request.PrismMode = validation.PrismSettings.PrismMode;

var login = await LoginManager.AuthenticateUser(request);
Console.WriteLine($"Signed in: {login.Valid}");
if (!login.Valid)
{
    return Fail(login.Error);
}

Console.WriteLine($"Authentication URL: {login.AuthenticationUrl}");
Console.WriteLine($"Login redirect: {LoginManager.IsLoginRedirect(login.AuthenticationUrl)}, login page: {LoginManager.IsLoginPage(login.AuthenticationUrl)}");
Console.WriteLine($"Logout URL: {AppContext.PrismLogoutUrl}");

// A user is set only so that Logout has one to clear; the next line prints True once Logout has
// set CurrentUser back to null.
AppContext.CurrentUser = new User(request.Username);
LoginManager.Logout();
Console.WriteLine($"Logged out: {AppContext.CurrentUser == null}");
return 0;

// Prints the library's error text and returns exit code 1; the success path returns 0.
static int Fail(string error)
{
    Console.WriteLine($"Error: {error}");
    return 1;
}
