/*
 * Validation result that also carries the server URL and its settings.
 */
namespace IxdeRo.Mobile.Core.Model
{
    public class LoginValidationModel : ValidationModel
    {
        public string PrismUrl { get; set; }

        public PrismSettingsModel PrismSettings { get; set; }
    }
}
