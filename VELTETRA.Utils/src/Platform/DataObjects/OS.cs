/*
 * Names the operating systems Windows, Linux and macOS, plus an Undefined member.
 */
namespace VELTETRA.Utils.Platform.DataObjects;

public enum OS
{
    Windows,
    Linux,
    macOS,
    Undefined
}
