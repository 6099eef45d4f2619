/*
 * Wireless connection state that adds the network name to the shared fields.
 */
namespace VELTETRA.Networking.State.DTOs
{
    public class WLANState : NetworkState
    {
        public string SSID { get; set; }

        public WLANState(bool isConnected) : base(isConnected)
        {
            SSID = string.Empty;
        }

        /// <summary>
        /// Stores ssid as given, so a null argument leaves SSID null, unlike the one-argument
        /// constructor.
        /// </summary>
        public WLANState(bool isConnected, string ssid) : base(isConnected)
        {
            SSID = ssid;
        }
    }
}
