// Sandboxed file I/O for the agent. Confines every read and write to the
// agent's workspace directory using Path.GetFullPath + StartsWith checks on the
// path with its symbolic links followed. This is read/write file I/O — distinct
// from raw shell exec. See ExecRunner.cs for the containment model, which
// applies specifically to raw `bash` (sudo, etc.).

using System.Text;

namespace VELTETRA.Capabilities.AI.Sandbox.Sandbox;

/// <summary>
/// Every public operation goes through Resolve first. An invalid path is reported as "invalid_path"
/// or as false, never as an exception.
/// </summary>
public sealed class WorkspaceRunner
{
    private readonly string _workspaceDir;
    private readonly ILogger<WorkspaceRunner> _logger;

    public const long MaxFileBytes = 4 * 1024 * 1024; // 4 MB
    public const int MaxListEntries = 5000;

    public WorkspaceRunner(string workspaceDir, ILogger<WorkspaceRunner> logger)
    {
        // Normalised once, so every containment check and relative listing path uses the same
        // absolute root.
        _workspaceDir = Path.GetFullPath(workspaceDir);
        _logger = logger;
    }

    public string WorkspaceDir => _workspaceDir;

    /// <summary>
    /// Resolves a workspace-relative path to an absolute path inside the
    /// workspace. Returns null if the path escapes the workspace (e.g. via
    /// ".." segments, an absolute path or a symbolic link).
    /// </summary>
    public string? Resolve(string relative)
    {
        // Blank input counts as an escape, and callers report it as "invalid_path".
        if (string.IsNullOrWhiteSpace(relative)) return null;

        // Reject obvious absolute / drive-root paths up front.
        if (Path.IsPathRooted(relative)) return null;

        var combined = Path.GetFullPath(Path.Combine(_workspaceDir, relative));
        // GetFullPath normalises, RealPath follows links; comparing with
        // separator-suffix avoids matching "/workspace-evil" against "/workspace".
        var real = RealPath(combined);
        // The root is also link-resolved, so a workspace reached through a symbolic link, such as
        // /tmp to /private/tmp, still contains its own files.
        var root = RealPath(_workspaceDir);
        // A null from either call, meaning a link loop, is treated as an escape.
        if (real is null || root is null
            || (!real.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && real != root))
        {
            return null;
        }
        // Returns the unresolved path. The link-resolved one is used only for the check.
        return combined;
    }

    /// <summary>
    /// The path as the system resolves it: each symbolic link along it is
    /// followed and the "." / ".." segments of its target are applied after
    /// it. Parts that do not exist yet are kept as they are. Null when the
    /// links go round in a loop.
    /// </summary>
    private static string? RealPath(string path)
    {
        var real = Path.GetPathRoot(path)!;
        // Reversed so that Pop yields components from left to right.
        var rest = new Stack<string>(path.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Reverse());
        for (var links = 0; rest.TryPop(out var name);)
        {
            if (name == ".") continue;
            // ".." at the root stays at the root, because GetDirectoryName returns null there.
            if (name == "..") { real = Path.GetDirectoryName(real) ?? real; continue; }
            // LinkTarget is null for ordinary entries and for paths that do not exist, so a
            // not-yet-created tail is appended as written.
            var target = new FileInfo(Path.Combine(real, name)).LinkTarget;
            if (target is null) { real = Path.Combine(real, name); continue; }
            // More than 40 link hops in total is treated as a loop.
            if (++links > 40) return null;
            // A relative target continues from the link's parent, since name has not been appended
            // to real yet. An absolute target restarts from its root.
            if (Path.IsPathRooted(target)) real = Path.GetPathRoot(target)!;
            // Target parts are pushed in reverse so they are processed before the remaining
            // original parts. With a/b where a links to x/y, the order is x, y, b.
            foreach (var part in target.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Reverse()) rest.Push(part);
        }
        return real;
    }

    public async Task<WorkspaceReadResult> ReadAsync(string relative)
    {
        var abs = Resolve(relative);
        if (abs is null) return new WorkspaceReadResult(null, 0, "invalid_path");
        if (!File.Exists(abs)) return new WorkspaceReadResult(null, 0, "not_found");

        var info = new FileInfo(abs);
        // The size is checked before any bytes are read. Over 4 MB, the length is returned without
        // content.
        if (info.Length > MaxFileBytes) return new WorkspaceReadResult(null, info.Length, "too_large");

        var bytes = await File.ReadAllBytesAsync(abs);
        // Always decoded as UTF-8, so invalid byte sequences become U+FFFD.
        return new WorkspaceReadResult(Encoding.UTF8.GetString(bytes), info.Length, null);
    }

    public async Task<WorkspaceWriteResult> WriteAsync(string relative, string content, bool append)
    {
        var abs = Resolve(relative);
        if (abs is null) return new WorkspaceWriteResult(0, "invalid_path");

        // Only the new content's bytes are counted. With append, the file can grow past
        // MaxFileBytes, and ReadAsync then answers "too_large".
        if (Encoding.UTF8.GetByteCount(content) > MaxFileBytes) return new WorkspaceWriteResult(0, "too_large");

        var parent = Path.GetDirectoryName(abs);
        // Resolve has already placed abs inside the workspace, so missing directories are created
        // only there.
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

        if (append) await File.AppendAllTextAsync(abs, content);
        else        await File.WriteAllTextAsync(abs, content);

        if (!OperatingSystem.IsWindows())
        {
            // Owner read/write is applied after every write, including appends to an existing
            // file.
            try { File.SetUnixFileMode(abs, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
            catch (PlatformNotSupportedException) { /* FAT32 etc. — fine no-op */ }
        }

        var info = new FileInfo(abs);
        return new WorkspaceWriteResult(info.Length, null);
    }

    public Task<bool> DeleteAsync(string relative)
    {
        var abs = Resolve(relative);
        if (abs is null) return Task.FromResult(false);
        // Invalid path, directory and missing file all return false, so callers cannot tell them
        // apart.
        if (Directory.Exists(abs)) return Task.FromResult(false); // refuse directory delete
        if (!File.Exists(abs))    return Task.FromResult(false);
        File.Delete(abs);
        return Task.FromResult(true);
    }

    public WorkspaceListResult List()
    {
        var entries = new List<WorkspaceEntry>();
        if (!Directory.Exists(_workspaceDir))
            return new WorkspaceListResult(entries, _workspaceDir);

        try
        {
            foreach (var p in Directory.EnumerateFileSystemEntries(
                _workspaceDir, "*", SearchOption.AllDirectories))
            {
                // The 5000 cap applies in enumeration order before sorting, so which entries
                // survive does not follow the final order.
                if (entries.Count >= MaxListEntries) break;
                var rel = Path.GetRelativePath(_workspaceDir, p);
                var info = new FileInfo(p); // FileInfo works for dirs too (returns 0 length)
                var isDir = (info.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
                entries.Add(new WorkspaceEntry(
                    rel,
                    isDir,
                    isDir ? 0 : info.Length,
                    new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds()));
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access denied ends the whole enumeration, not just that subtree. Entries gathered so
            // far are still returned.
            _logger.LogDebug(ex, "[WorkspaceRunner] List partial — permission denied on subtree");
        }

        // Ordinal sort is case-sensitive, so "B.txt" comes before "a.txt".
        return new WorkspaceListResult(entries.OrderBy(e => e.Path, StringComparer.Ordinal).ToList(), _workspaceDir);
    }
}
