/*
 * Selects the kind of random integer wanted: Default or PortNumber.
 */
namespace VELTETRA.Utils.Random;

public enum RandomIntegerType
{
    Default,
    PortNumber
}
