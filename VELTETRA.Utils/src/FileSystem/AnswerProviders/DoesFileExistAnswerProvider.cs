/*
 * Answers whether a path exists and, when a second parameter names a FileType, whether it is of
 * that kind. The kind is parsed case-insensitively, and unparseable or absent text means Any. The
 * check runs synchronously, and the cancellation token is not observed.
 */
using VELTETRA.Meta;
using VELTETRA.Utils.FileSystem.DataObjects;
using System.Web;

namespace VELTETRA.Utils.FileSystem.AnswerProviders;

public class DoesFileExistAnswerProvider : IIsTrueAnswerProvider
{
    public Task<bool> IsTrueAsync() => throw new ArgumentOutOfRangeException("Supplied parameters array does not contain at least one argument. Without it there is nothing to check for existence.");


    public Task<bool> IsTrueAsync(CancellationToken ct = default) => throw new ArgumentOutOfRangeException("Supplied parameters array does not contain at least one argument. Without it there is nothing to check for existence.");


    public Task<bool> IsTrueAsync(string[]? parameters = null, CancellationToken ct = default)
    {
        if (parameters == null || parameters.Length < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters), "Supplied parameters array does not contain at least one argument. Without it there is nothing to check for existence.");
        }

        var type = FileType.Any;
        var path = parameters[0];

        if (parameters.Length > 1)
        {
            // Example: "directory" parses to FileType.Directory, while "folder" does not parse and
            // silently becomes Any.
            type = Enum.TryParse<FileType>(parameters[1], true, out var parsedType) ? parsedType : FileType.Any;
        }

        return Task.FromResult(CheckIfFileExists(path, type));
    }


    /// <summary>
    /// A null parameter passes the length check, and Path.Exists returns false for null, so the
    /// answer is false.
    /// </summary>
    public Task<bool> IsTrueAsync(string parameter = null, CancellationToken ct = default) => this.IsTrueAsync(new string[] { parameter }, ct);



    private bool CheckIfFileExists(string pathToTheFileToCheck, FileType fileType = FileType.RegularFile)
    {
        // Path.Exists is true for files and directories alike, so only the switch below tells them
        // apart.
        if (!Path.Exists(pathToTheFileToCheck))
        {
            return false;
        }
        else
        {
            if (fileType == FileType.Any)
            {
                // File.Exists is false for directories, so Any means a file of any kind, not any
                // path.
                return File.Exists(pathToTheFileToCheck);
            }

            // Read once; every case below tests flags on this same snapshot.
            FileAttributes attributes = File.GetAttributes(pathToTheFileToCheck);
            switch (fileType)
            {
                case FileType.Archive:

                    if (!attributes.HasFlag(FileAttributes.Archive))
                    {
                        return false;
                    }
                    break;
                case FileType.RegularFile:
                    // Not Normal: that flag is missing whenever another one, such as ReadOnly or Hidden, is set.
                    if (attributes.HasFlag(FileAttributes.Directory))
                    {
                        return false;
                    }
                    break;
                case FileType.Directory:
                    if (!attributes.HasFlag(FileAttributes.Directory))
                    {
                        return false;
                    }
                    break;
                case FileType.SymbolicLink:
                    // Any reparse point passes this test, not only symbolic links.
                    if (!attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        return false;
                    }
                    break;
                default:
                    // Any FileType value without a case here throws instead of answering.
                    throw new NotImplementedException($"A check for {fileType} was requested while checking if the file exists, but the platform currently doesn't support such checks.");
            }
        }

        // Reached only when the requested kind's flag test did not reject the path.
        return true;
    }
}
