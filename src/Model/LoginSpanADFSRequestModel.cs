/*
 * Plain property bag grouping relay state, a SAML request value, credentials and a target post
 * URL.
 */
namespace IxdeRo.Mobile.Core.Model
{
    public class LoginSpanADFSRequestModel
    {
        public string RelayState { get; set; }

        public string SAMLRequest { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string PostUrl { get; set; }
    }
}
