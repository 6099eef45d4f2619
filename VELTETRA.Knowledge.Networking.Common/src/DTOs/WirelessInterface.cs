/*
 * Holds a wireless network interface's name, set at construction and settable afterwards.
 */
namespace VELTETRA.Knowledge.Networking.Common.DTOs;

public class WirelessInterface
{
    public string Name { get; set; }

    public WirelessInterface(string name)
    {
        Name = name;
    }
}
