using VELTETRA.Knowledge.Common;
using VELTETRA.Knowledge.Networking.Common.DTOs;

namespace VELTETRA.Knowledge.Networking.Common;

/// <summary>
/// A way of listing the visible Wi-Fi networks.
/// </summary>
public interface IWifiNetworkScanStrategy : IRetrievalStrategy<IEnumerable<WifiNetworkInformation>>
{
}
