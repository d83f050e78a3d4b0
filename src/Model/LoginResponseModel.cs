/*
 * Result types extending ValidationModel, adding either a JWT token or an authentication token and
 * URL.
 */
namespace IxdeRo.Mobile.Core.Model
{
    public class JwtTokenModel : ValidationModel
    {
        public string Token { get; set; }
    }

    public class LoginResponseModel : ValidationModel
    {
        public string AuthenticationToken { get; set; }

        public string AuthenticationUrl { get; set; }
    }
}
