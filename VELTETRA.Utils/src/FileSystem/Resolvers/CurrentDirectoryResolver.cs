/*
 * Describes the directory the application runs from: its path, its top-level files, and whether it
 * can be read from and written to. Reading is probed by opening the first listed file, and writing
 * by creating, then deleting, a new file named by the random strings generator. Every ResolveAsync
 * overload ignores its arguments and does the work synchronously.
 */
using VELTETRA.Meta;
using VELTETRA.Utils.FileSystem.DataObjects;
using System.Linq;

namespace VELTETRA.Utils.FileSystem.Resolvers;

using System.Threading.Tasks;
using VELTETRA.Utils.Random;
using Path = System.IO.Path;
using DirectoryInfo = VELTETRA.Utils.FileSystem.DataObjects.DirectoryInfo;


public class CurrentDirectoryResolver : IArtifactResolver<DirectoryInfo>
{
    private readonly IRandomStringsGenerator randomStringsGenerator;

    public CurrentDirectoryResolver(IRandomStringsGenerator randomStringsGenerator)
    {
        this.randomStringsGenerator = randomStringsGenerator;
    }

    public Task<DirectoryInfo> ResolveAsync() => Task.FromResult<DirectoryInfo>(AcquireDirectoryInfo());
    

    public Task<DirectoryInfo> ResolveAsync(CancellationToken ct) => Task.FromResult<DirectoryInfo>(AcquireDirectoryInfo());


    public Task<DirectoryInfo> ResolveAsync(string[]? parameters, CancellationToken ct = default) => Task.FromResult<DirectoryInfo>(AcquireDirectoryInfo());


    public Task<DirectoryInfo> ResolveAsync(string? parameter, CancellationToken ct = default) => Task.FromResult<DirectoryInfo>(AcquireDirectoryInfo());

    private DirectoryInfo AcquireDirectoryInfo()
    {
        var dirInfo = new DirectoryInfo()
        {
            CanReadFrom = false,
            CanWriteTo = false
        };
        // This is the application's base directory, not the process working directory; when
        // BaseDirectory ends with a separator, GetDirectoryName drops only that empty last
        // segment.
        var currentDirectory = Path.GetDirectoryName(Path.GetFullPath(AppContext.BaseDirectory));
        dirInfo.AbsolutePath = currentDirectory;

        // The enumeration is lazy, so ToArray, Any and First below each walk the directory again.
        var files = Directory.EnumerateFiles(currentDirectory, "*", SearchOption.TopDirectoryOnly);
        dirInfo.Files = files.ToArray();
        
        // With no files, the read probe is skipped and CanReadFrom stays false.
        if (files.Any())
        {
            try
            {
                using var fs = new FileStream(files.First(), FileMode.Open, FileAccess.Read);
                if (fs.CanRead)
                    dirInfo.CanReadFrom = true;

                fs.Close();
            }
            catch
            {

            }
        }

        try
        {
            // The existing names are given to the generator. FileMode.CreateNew throws if the path
            // already exists, so no existing file is opened or later deleted.
            var testFilePath = randomStringsGenerator.NewFileName(files);
            using var fs = new FileStream(testFilePath, FileMode.CreateNew, FileAccess.Write);
            if (fs.CanWrite)
                dirInfo.CanWriteTo = true;

            fs.Close();
            // CanWriteTo is already set, so a failed delete still reports the directory as
            // writable.
            File.Delete(testFilePath);
        }
        catch
        {

        }
        return dirInfo;
    }

    
}
