/*
 * Wired connection state that adds nothing beyond the shared fields of its base.
 */
namespace VELTETRA.Networking.State.DTOs
{
    public class LANState : NetworkState
    {
        public LANState(bool isConnected) : base(isConnected)
        {
        }
    }
}
