namespace VELTETRA.Capabilities.AI.Sandbox.Sandbox;

// Renders an Apple Seatbelt profile that confines bash subprocesses spawned by
// /exec. Writes are fenced to the agent workspace (and a few system tmp/runtime
// dirs the shell itself needs); sensitive reads (credentials, keychains, VELTETRA's
// own state) are denied. Network egress stays open.
//
// Blacklist philosophy: `(allow default)` then explicit denies. Whitelist
// `(deny default) + (allow ...)` would have to enumerate every path bash +
// dyld + libsystem touch on any process spawn — fragile across OS versions.
// The blacklist is small, easy to audit, and matches our threat model: the
// agent is trusted but anchored to its role; the specific things we never
// want it to do are exfiltrate creds or modify other people's code.
//
// Apple has marked sandbox-exec as deprecated since 10.15, but it's still
// functional on macOS 14 / 15. If it is missing, or on other OSes, no
// profile is rendered and exec runs unsandboxed.

public sealed class SandboxProfile
{
    /// <summary>
    /// Null whenever exec runs unsandboxed. IsActive reads this field, so the two always agree.
    /// </summary>
    private readonly string? _renderedProfile;
    /// <summary>
    /// Always "none" or "sandbox-exec".
    /// </summary>
    private readonly string _kind;
    private readonly ILogger<SandboxProfile>? _logger;

    // Profile template.
    //
    // SBPL (Seatbelt Policy Language) basics:
    //   (version 1)         — required header
    //   (deny <op> <filter>) — block matching ops
    //   (allow <op> <filter>) — re-allow (last matching rule wins)
    //   (subpath "/path")    — matches /path + everything under it
    //   (literal "/path")    — matches /path only
    //   (regex #"...")       — POSIX-regex match (quoted with #""#)
    //
    // Operations we deny on:
    //   file-write*   any FS write — split for granular control but we just want it all
    //   file-read*    any FS read  — used to deny secrets dirs
    //   network*      no — net is the point of the agent
    //
    // The rendered profile substitutes WORKSPACE_PLACEHOLDER and HOME_PLACEHOLDER.
    private const string ProfileTemplate = """

        ;;; VELTETRA ai-sandbox Seatbelt profile
        ;;;
        ;;; Confines bash subprocesses spawned by /exec. Blacklist-based:
        ;;; (allow default) catch-all, then explicit denies for writes outside the
        ;;; workspace and reads of credentials / keychains / VELTETRA state. See
        ;;; SandboxProfile.cs for the rationale and threat model.
        ;;;
        ;;; Placeholders substituted at runtime:
        ;;;   WORKSPACE_PLACEHOLDER → /Users/<user>/.veltetra/agents/personal/workspace
        ;;;   HOME_PLACEHOLDER      → /Users/<user>

        (version 1)

        ;; Permit by default; restrict via explicit denies below.
        (allow default)

        ;; ── Writes ──────────────────────────────────────────────────────────────
        ;; Block writes outside the workspace and scratch dirs. The agent can write
        ;; freely inside its own workspace, use system tmp for shell scratch
        ;; (mktemp etc.) and redirect to the null device, the terminal and its
        ;; own descriptors, but cannot modify any other file on the system.

        (deny file-write*)
        (allow file-write*
            (subpath "WORKSPACE_PLACEHOLDER")
            (subpath "/private/tmp")
            (subpath "/private/var/folders")
            (literal "/dev/null")
            (literal "/dev/tty")
            (subpath "/dev/fd"))

        ;; ── Sensitive reads ────────────────────────────────────────────────────
        ;; Deny reads of credentials, secrets, and private state. The rest of the
        ;; filesystem stays readable so bash + standard utilities work without
        ;; per-path allow rules.

        (deny file-read*
            ;; VELTETRA's own state — config.db, identity files, master DB
            (subpath "HOME_PLACEHOLDER/.veltetra")
            ;; SSH keys + known_hosts
            (subpath "HOME_PLACEHOLDER/.ssh")
            ;; PGP and netrc
            (subpath "HOME_PLACEHOLDER/.gnupg")
            (literal "HOME_PLACEHOLDER/.netrc")
            ;; Cloud credentials
            (subpath "HOME_PLACEHOLDER/.aws")
            (subpath "HOME_PLACEHOLDER/.config/gh")
            (subpath "HOME_PLACEHOLDER/.docker")
            (subpath "HOME_PLACEHOLDER/.kube")
            ;; macOS keychains and TCC database
            (subpath "HOME_PLACEHOLDER/Library/Keychains")
            (subpath "HOME_PLACEHOLDER/Library/Application Support/com.apple.TCC")
            ;; Browser cookies + state — high-leverage exfil targets
            (subpath "HOME_PLACEHOLDER/Library/Cookies")
            (subpath "HOME_PLACEHOLDER/Library/Application Support/Google/Chrome")
            (subpath "HOME_PLACEHOLDER/Library/Application Support/Firefox")
            (subpath "HOME_PLACEHOLDER/Library/Application Support/Slack")
            ;; Mail and Messages stores
            (subpath "HOME_PLACEHOLDER/Library/Mail")
            (subpath "HOME_PLACEHOLDER/Library/Messages"))

        ;; The workspace itself lies under ~/.veltetra; keep it readable.
        (allow file-read* (subpath "WORKSPACE_PLACEHOLDER"))

        ;; ── Network ─────────────────────────────────────────────────────────────
        ;; Network egress is permitted — http_request is the explicit use case.
        ;; Per-call user confirmation in the chat UI is the gate; the sandbox
        ;; doesn't second-guess approved calls.

        (allow network*)

        """;

    public string Kind => _kind;
    public string? RenderedProfile => _renderedProfile;
    /// <summary>True when a real sandbox profile is loaded and will be applied to bash subprocesses.</summary>
    public bool IsActive => _renderedProfile is not null;

    /// <summary>
    /// Both placeholders are filled once, here. A relative workspaceDir resolves against the
    /// current directory at construction time.
    /// </summary>
    public SandboxProfile(string workspaceDir, ILogger<SandboxProfile>? logger = null)
    {
        _logger = logger;

        // Off macOS this is expected, so it logs at Information. Both fields are still assigned
        // before returning.
        if (!OperatingSystem.IsMacOS())
        {
            _kind = "none";
            _renderedProfile = null;
            _logger?.LogInformation("[SandboxProfile] Not on macOS — sandbox-exec unavailable, exec falls back to unsandboxed subprocess.");
            return;
        }

        // On macOS the binary is expected, so its absence logs at Warning. Exec then runs
        // unconfined.
        if (!File.Exists("/usr/bin/sandbox-exec"))
        {
            _kind = "none";
            _renderedProfile = null;
            _logger?.LogWarning("[SandboxProfile] /usr/bin/sandbox-exec missing — exec falls back to unsandboxed subprocess.");
            return;
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // GetFullPath makes the workspace absolute and applies "." and "..", since a (subpath ...)
        // rule is written with an absolute path.
        var workspaceAbs = Path.GetFullPath(workspaceDir);
        // Every occurrence is replaced, including those in the ;;; header comments. With home
        // /Users/a, "HOME_PLACEHOLDER/.ssh" becomes "/Users/a/.ssh". The workspace read allow must
        // stay after the ~/.veltetra deny in the template, because the last matching rule wins.
        _renderedProfile = ProfileTemplate
            .Replace("WORKSPACE_PLACEHOLDER", workspaceAbs)
            .Replace("HOME_PLACEHOLDER", home);
        // Set only once rendering has finished, so Kind is "sandbox-exec" only when
        // RenderedProfile is non-null.
        _kind = "sandbox-exec";
        _logger?.LogInformation("[SandboxProfile] sandbox-exec confinement active. workspace={Workspace} home={Home}",
            workspaceAbs, home);
    }
}
