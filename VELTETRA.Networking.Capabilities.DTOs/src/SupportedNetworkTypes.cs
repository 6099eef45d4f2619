/*
 * Carries two capability flags, for wireless LAN and Ethernet, and a three-value network mode
 * enumeration.
 */
namespace VELTETRA.Networking.Capabilities.DTOs
{
    public class SupportedNetworkTypes
    {
        public bool IsWLANCapable { get; set; }
        public bool IsEthernetCapable { get; set; }
    }
    public enum NetworkMode
    {
        /// <summary>
        /// Explicit values keep each member's integer fixed even if members are reordered.
        /// </summary>
        Wifi = 0,
        Ethernet = 1,
        WPAN = 2
    }
}
