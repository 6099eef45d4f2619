/*
 * Lists file-system entry kinds, with Archive and Any as further members.
 */
namespace VELTETRA.Utils.FileSystem.DataObjects;

public enum FileType
{
    RegularFile,
    Directory,
    CharacterDeviceFile,
    BlockDeviceFile,
    LocalSocketFile,
    NamedPipe,
    SymbolicLink,
    Archive,
    Any
}
