/*
 * Carries what a login attempt needs: server URL, credentials, the chosen PrismMode and an
 * auto-login flag.
 */
namespace IxdeRo.Mobile.Core.Model
{
    public class LoginRequestModel
    {
        public string PrismUrl { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public Enumerations.PrismMode PrismMode { get; set; }

        public bool AutoLogin { get; set; }
    }
}
