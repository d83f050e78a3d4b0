/*
 * Reports network reachability from the connectivity plugin's device state, without contacting any
 * server. The result starts as connected and is flipped, with a user-facing message, only when the
 * plugin reports no connection.
 */
using IxdeRo.Mobile.Core.Model;
using Plugin.Connectivity;

namespace IxdeRo.Mobile.Core
{
    public class NetworkManager
    {
        public static NetworkStatusModel CheckConnection()
        {
            NetworkStatusModel result = new NetworkStatusModel()
            {
                Connected = true
            };

            if(!CrossConnectivity.Current.IsConnected)
            {
                result.Connected = false;
                result.Error = "Unable to connect to the server. Please check your network connection.";
            }

            return result;
        }
    }
}
