/*
 * Connectivity result; NetworkManager sets Error only when Connected is false.
 */
namespace IxdeRo.Mobile.Core.Model
{
    public class NetworkStatusModel
    {
        public bool Connected { get; set; }

        public string Error { get; set; }
    }
}
