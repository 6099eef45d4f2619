namespace VELTETRA.Networking.WireGuard;

/// <summary>
///     WireGuard sidecar, registered by WireGuardModule.
/// </summary>
public interface IWireGuardSidecar
{
}
