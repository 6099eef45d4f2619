/*
 * Holds a directory's path, read and write probe results and file list.
 */
namespace VELTETRA.Utils.FileSystem.DataObjects;

public class DirectoryInfo
{
    public string? AbsolutePath;
    public bool CanReadFrom;
    public bool CanWriteTo;
    public string[]? Files;
}
