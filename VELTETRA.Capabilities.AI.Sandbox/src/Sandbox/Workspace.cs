namespace VELTETRA.Capabilities.AI.Sandbox.Sandbox;

/// <summary>
/// Default sandbox workspace for the personal agent — a single shared folder
/// the agent can read/write files into. Anchored under ~/.veltetra so the chat UI
/// and any other VELTETRA consumer can find it. Does not create the folder on
/// read; call <see cref="EnsureExists"/> at startup to create it with user-only
/// permissions.
/// </summary>
public static class Workspace
{
    /// <summary>~/.veltetra/agents/personal/workspace — absolute path.</summary>
    public static string ResolveDefaultPath()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, ".veltetra", "agents", "personal", "workspace");
    }

    /// <summary>
    /// Creates the workspace directory if missing and applies user-only
    /// permissions on POSIX hosts. Windows inherits ACLs from the parent
    /// directory.
    /// </summary>
    public static void EnsureExists(string path)
    {
        // Creates missing parent folders too and does nothing if the path already exists, so it
        // can run on every startup.
        Directory.CreateDirectory(path);
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                // Mode 0700 is set on the leaf folder only; any parent folders created above keep
                // their default modes. The execute bit is needed to enter or list a directory.
                File.SetUnixFileMode(path,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            catch (PlatformNotSupportedException)
            {
                // Some filesystems (FAT32, exFAT) don't support unix modes — fine, no-op.
            }
        }
    }
}
