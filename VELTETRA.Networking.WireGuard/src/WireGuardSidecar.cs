/*
 * WireGuardSidecar implements IWireGuardSidecar and declares no members of its own.
 */
namespace VELTETRA.Networking.WireGuard;

public class WireGuardSidecar : IWireGuardSidecar
{
}
