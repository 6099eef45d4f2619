/*
 * Adds extended OS attributes to PlatformInfo's OS and GUI facts; the copying constructor keeps
 * those two facts and starts with empty attributes.
 */
namespace VELTETRA.Utils.Platform.DataObjects;

public class ExtendedPlatformInfo : PlatformInfo
{
    public PlatformExtendedAttributes ExtendedAttributes { get; }

    public ExtendedPlatformInfo(OS operatingSystem, bool hasGUI, PlatformExtendedAttributes extendedAttributes) : base(operatingSystem, hasGUI)
    {
        ExtendedAttributes = extendedAttributes;
    }


    public ExtendedPlatformInfo(PlatformInfo platformInfo) : base(platformInfo.OperatingSystem, platformInfo.HasGUI)
    {
        // Every attribute starts null and must be filled in by the caller.
        ExtendedAttributes = new PlatformExtendedAttributes();
    }
}
