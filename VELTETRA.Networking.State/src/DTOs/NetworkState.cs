/*
 * Shared connection fields for wired and wireless states. Derived types pass the connected flag to
 * the base constructor, which sets every string field to an empty string instead of leaving it
 * null.
 */
namespace VELTETRA.Networking.State.DTOs
{
    public abstract class NetworkState
    {
        public bool IsConnected { get; set; }
        public bool IsDHCPAvailabe { get; set; }
        public string IPAddress { get; set; }
        public string SubnetMask { get; set; }
        public string Gateway { get; set; }
        public string NameServer { get; set; }
        public string IPVersion { get; set; }
        public bool GatewayLink { get; set; }
        public bool InternetAvailable { get; set; }

        /// <summary>
        /// The boolean fields other than IsConnected stay false until a caller sets them.
        /// </summary>
        public NetworkState(bool isConnected)
        {
            IsConnected = isConnected;
            IPAddress = string.Empty;
            SubnetMask = string.Empty;
            Gateway = string.Empty;
            NameServer = string.Empty;
            IPVersion = string.Empty;
        }
    }
}
