/*
 * Holds a file's path, read and write flags and kind.
 */
namespace VELTETRA.Utils.FileSystem.DataObjects;

public class FileInfo
{
    public string? AbsolutePath;
    public bool CanReadFrom;
    public bool CanWriteTo;
    public FileType Type;
}
