/*
 * Groups the wireless and wired connection states of one host; both start null until assigned.
 */
namespace VELTETRA.Networking.State.DTOs
{
    public class HostNetworkState
    {
        public WLANState WLANState { get; set; }

        public LANState LANState { get; set; }
    }
}
